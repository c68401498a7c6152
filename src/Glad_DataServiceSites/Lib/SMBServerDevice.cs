/*
 * Runs an in-process SMB server with SMBLibrary that exposes one file-system share protected by
 * one password. Initialize stores the share name and password, builds the share list and an
 * NTLM-based security provider, and attaches a log writer; Start then binds the server to the
 * first host address over direct TCP, and Stop and UnInitialize shut it down and drop the
 * references. All state lives in static fields, so there is one server per process, and Initialize
 * must run before Start or Stop.
 */
using System;
using System.Net;
using Utilities;
using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;
using SMBLibrary.Server;

namespace PelleNex
{
    /// <summary>
    ///  SMB服务端处理。
    /// </summary>
    public struct SMBServerDevice
    {
        private static SMBServer mServer;
        private static string mShareName = "macclientshare";
        /// <summary>
        /// Default password from the current tick count, in effect only until Initialize replaces
        /// it.
        /// </summary>
        private static string mSharePwd = DateTime.Now.Ticks.ToString();
        private static LogWriter mLogWriter;
        /// <summary>
        /// Smb服务端Ip地址
        /// </summary>
        public static IPAddress SMBServerAddress { get; set; }

        /// <summary>
        ///  Smb服务端初始化。
        /// </summary>
        /// <param name="ShareName">共享目录名。</param>
        /// <param name="SharePwd">共享目录密码。</param>
        public static void Initialize(string ShareName, string SharePwd)
        {
            // Stored before GetShares and GetSecurityProvider run, because both read these fields.
            mShareName = ShareName;
            mSharePwd = SharePwd;
            mLogWriter = new LogWriter();
            mServer = new SMBServer(GetShares(), GetSecurityProvider());
            mServer.LogEntryAdded += mLogWriter.OnLogEntryAdded;
        }

        /// <summary>
        ///  启动Smb服务端。
        /// </summary>
        public static void Start()
        {
            try
            {
                SMBServerAddress = GetSvrIP();
                // Any failure, including a null mServer when Initialize was skipped, is logged and
                // rethrown to the caller.
                mServer.Start(SMBServerAddress, SMBTransportType.DirectTCPTransport, false, true);
            }
            catch (Exception err)
            {
                GTrace.TraceE("[SMB]start excep:" + err.ToString());
                throw;
            }
        }

        /// <summary>
        /// Smb服务端停止。
        /// </summary>
        public static void Stop()
        {
            try
            {
                GTrace.TraceI("[SMB]stop");
                mServer.Stop();
            }
            catch (Exception err)
            {
                // Stop swallows errors after logging, unlike Start.
                GTrace.TraceE("[SMB]stop excep:" + err.ToString());
            }
        }

        /// <summary>
        /// 资源反初始化。
        /// </summary>
        public static void UnInitialize()
        {
            mServer = null;
            mLogWriter = null;
            GTrace.TraceI("[SMB]Unitialize");
        }

        /// <summary>
        /// 获取SMB共享目录密码。
        /// </summary>
        /// <param name="accountName">账号名</param>
        /// <returns>密码。</returns>
        public static string GetUserPassword(string accountName)
        {
            // accountName is ignored: every account name is checked against the same single
            // password.
            return mSharePwd;
        }


        /// <summary>
        /// 获取SMB共享目录信息。
        /// </summary>
        /// <returns>共享目录信息。</returns>
        public static FileSystemShare GetDefaultShare()
        {
            FileSystemShare share = new FileSystemShare(mShareName, new NTDirectoryFileSystem());
            // Every access request is granted, so NTLM authentication is the only check on the
            // share.
            share.AccessRequested += delegate(object sender, AccessRequestArgs args)
            {
                args.Allow = true;
            };

            return share;
        }

        #region Private

        /// <summary>
        /// 共享目录集合
        /// </summary>
        /// <returns>获取共享目录集合</returns>
        private static SMBShareCollection GetShares()
        {
            SMBShareCollection shares = new SMBShareCollection();
            shares.Add(GetDefaultShare());
            return shares;
        }

        /// <summary>
        /// 获取SMB服务端权限管理器对象。
        /// </summary>
        /// <returns>安全管理器对象。</returns>
        private static GSSProvider GetSecurityProvider()
        {
            // NTLM looks up passwords through GetUserPassword, so changing mSharePwd changes what
            // clients must present.
            NTLMAuthenticationProviderBase NTLMAuthenticationProvider = new IndependentNTLMAuthenticationProvider(GetUserPassword);
            GSSProvider securityProvider = new GSSProvider(NTLMAuthenticationProvider);
            return securityProvider;
        }

        /// <summary>
        /// 获取SMB服务端Ip地址
        /// </summary>
        /// <returns>SMB服务端Ip地址</returns>
        private static IPAddress GetSvrIP()
        {
            var ipAddressList = NetworkInterfaceHelper.GetHostIPAddresses();
            // Whichever address the helper lists first is used; nothing here chooses among several
            // addresses.
            IPAddress retIP = ipAddressList[0];
            GTrace.TraceI("[SMB]ip address is " + retIP);
            return retIP;
        }
        #endregion
    }
}
