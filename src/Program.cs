using System;
using System.Threading;

namespace PelleNex
{
    /*
     * The start of the client:
     * --accesspoint URL --user NAME --token TOKEN --profile DIR [--env Windows|OSX|SynoIntegrated] [--share NAME --sharepwd PASSWORD]
     */
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                Start(args);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: PelleNex --accesspoint URL --user NAME --token TOKEN --profile DIR [--env Windows|OSX|SynoIntegrated] [--share NAME --sharepwd PASSWORD]");
                return 2;
            }

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(delegate ()
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();

            Stop();
            Console.WriteLine("stopped");
            // the local web server's listener has no stop of its own
            Environment.Exit(0);
            return 0;
        }

        public static void Start(string[] args)
        {
            string share = "macclientshare";
            string sharePwd = null;
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (i + 1 >= args.Length)
                    throw new ArgumentException("missing value of " + name);
                string value = args[++i];
                switch (name)
                {
                    case "--accesspoint": ClientOSEnv.AccessPoint = value.EndsWith("/") ? value : value + "/"; break;
                    case "--user": ClientOSEnv.SessionUserName = value; break;
                    case "--token": ClientOSEnv.SessionToken = value; break;
                    case "--profile": ClientOSEnv.ProfileUserPathRoot = System.IO.Path.GetFullPath(value); break;
                    case "--env": ClientOSEnv.ClientEnvType = (EnvOSType)Enum.Parse(typeof(EnvOSType), value, true); break;
                    case "--share": share = value; break;
                    case "--sharepwd": sharePwd = value; break;
                    default: throw new ArgumentException("unknown option " + name);
                }
            }
            if (string.IsNullOrEmpty(ClientOSEnv.AccessPoint) || string.IsNullOrEmpty(ClientOSEnv.SessionUserName)
                || string.IsNullOrEmpty(ClientOSEnv.SessionToken) || string.IsNullOrEmpty(ClientOSEnv.ProfileUserPathRoot))
                throw new ArgumentException("--accesspoint, --user, --token and --profile are required");

            ClientOSEnv.DotNetOnlyClient = true;
            ClientDB.Open(ClientOSEnv.ProfileUserPathRoot);
            GTrace.Initialize(ClientOSEnv.ProfileUserPathRoot);

            ClientOSEnv.InstanceId = CSSettings.GetSingleUserSetting("InstanceId", "device");
            if (string.IsNullOrEmpty(ClientOSEnv.InstanceId))
            {
                ClientOSEnv.InstanceId = Guid.NewGuid().ToString();
                CSSettings.AddOrUpdateUserSetting("InstanceId", ClientOSEnv.InstanceId, "device");
            }
            if (string.IsNullOrEmpty(sharePwd))
            {
                sharePwd = Guid.NewGuid().ToString("N").Substring(0, 12);
                Console.WriteLine("share password: " + sharePwd);
            }
            GTrace.AuditI("[start]" + ClientOSEnv.AccessPoint + "," + ClientOSEnv.SessionUserName + "," + ClientOSEnv.ClientEnvType + ", instance:" + ClientOSEnv.InstanceId);
            Console.WriteLine("instance id: " + ClientOSEnv.InstanceId);

            ClientDevicesMgr.Initialize();
            ClientDevicesMgr.Start();
            SMBServerDevice.Initialize(share, sharePwd);
            SMBServerDevice.Start();
            Console.WriteLine("started: http://localhost:7654/, SMB share " + share + " on " + SMBServerDevice.SMBServerAddress);
        }

        public static void Stop()
        {
            SMBServerDevice.Stop();
            SMBServerDevice.UnInitialize();
            ClientDevicesMgr.Stop();
            ClientDevicesMgr.Uninitialize();
        }
    }
}
