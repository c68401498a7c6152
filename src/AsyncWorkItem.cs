/*
 * Each class holds the arguments for one background job, taken in its constructor, and runs that
 * job when DoWork is called. The jobs are: passing an HTTP request to a handler delegate or
 * sending a fallback page, passing a proxy command to a delegate, syncing the listing of one cloud
 * container, and checking a file out or in through PendingCheckInMgr. The check-out and check-in
 * jobs report their result both to the trace log and as a tray notification. The instances share
 * no state; each one uses only its own fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Diagnostics;

namespace PelleNex
{
    public class AsyncHttpHandlerWorker : AsyncWorkItem
    {
        private HttpListenerContext mContext = null;
        private HttpRequestHandler mHandler = null;

        public AsyncHttpHandlerWorker(HttpRequestHandler handler, HttpListenerContext context)
        {
            mContext = context;
            mHandler = handler;
        }

        /// <summary>
        /// Without a handler, the worker answers with a small HTML page that names the unknown
        /// path. ContentLength64 must be set before the first write to OutputStream. Closing the
        /// stream completes the response.
        /// </summary>
        public void DoWork()
        {
            if (mHandler != null)
            {
                mHandler(mContext);
            }
            else
            {
                HttpListenerRequest request = mContext.Request;
                HttpListenerResponse response = mContext.Response;
                Trace.WriteLine("[cshell][websvr]receive request");
                // For a request to /foo, the body is <HTML><BODY>Unknown path:/foo</BODY></HTML>,
                // encoded as UTF-8.
                string responseString = "<HTML><BODY>Unknown path:" + request.Url.AbsolutePath + "</BODY></HTML>";
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                System.IO.Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
            }
        }
    }
    public class AsyncHandleCloudProxyCmd : AsyncWorkItem
    {
        private string mCmdId;
        private string mCmd;
        private string mPara;
        private ProxyCommandHandler mHandler;

        public AsyncHandleCloudProxyCmd(ProxyCommandHandler handler, string CmdId, string Cmd, string Para)
        {
            mCmdId = CmdId;
            mCmd = Cmd;
            mPara = Para;
            mHandler = handler;
        }

        /// <summary>
        /// This class does no null check, unlike the HTTP worker, so the handler given to the
        /// constructor must not be null.
        /// </summary>
        public void DoWork()
        {
            mHandler.Invoke(mCmdId, mCmd, mPara);
        }
    }
    public class AsyncDirWorker : AsyncWorkItem
    {
        private readonly string mContainer;


        public AsyncDirWorker(string Container)
        {
            mContainer = Container;
        }

        public void DoWork()
        {
            // Failures are logged as a warning together with rslt.Reason. Exceptions are caught
            // and logged, so nothing leaves DoWork.
            try
            {
                // really no point to call one by one, better to handle container-level call, as server send full container data
               
                List<CloudFileInfo> children = null;
                WOSRESULT rslt = CloudFileSystem.SyncFolderList(out children, mContainer, true);
                if (rslt.Success)
                    GTrace.TraceI("[AsynDir]" + mContainer);
                else
                    GTrace.TraceW("[AsynDir]" + mContainer  + "," + rslt.Reason);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AsynDir]" + mContainer + "," + ex.ToString());
            }
        }
    }

    public class AsyncCheckout : AsyncWorkItem
    {
        private String mUri = null;

        public AsyncCheckout(String Uri)
        {
            mUri = Uri;
        }

        /// <summary>
        /// On failure, the tray notification shows result.Reason. AsyncCheckin shows the URI in the
        /// same case.
        /// </summary>
        public void DoWork()
        {
            WOSRESULT result = PendingCheckInMgr.CheckoutFile(mUri);
            if (result.Success)
            {
                GTrace.TraceI("[AsyncCheckout]" + mUri);
                WebUICmdCenter.SysTrayNotify("File Checked Out", mUri, false);
            }
            else
            {
                GTrace.TraceW("[AsyncCheckout] FAILED " + mUri);
                WebUICmdCenter.SysTrayNotify("Check Out Failed", result.Reason, false);
            }
        }
    }
    public class AsyncCheckin : AsyncWorkItem
    {
        private String mUri = null;

        public AsyncCheckin(String Uri)
        {
            mUri = Uri;
        }

        /// <summary>
        /// This mirrors AsyncCheckout, but its failure notification carries mUri rather than the
        /// failure reason.
        /// </summary>
        public void DoWork()
        {
            WOSRESULT result = PendingCheckInMgr.CheckinFile(mUri);
            if (result.Success)
            {
                GTrace.TraceI("[AsyncCheckin]" + mUri);
                WebUICmdCenter.SysTrayNotify("File Checked In", mUri, false);
            }
            else
            {
                GTrace.TraceW("[AsyncCheckin] FAILED " + mUri);
                WebUICmdCenter.SysTrayNotify("Check In Failed", mUri, false);
            }
        }
    }
}
