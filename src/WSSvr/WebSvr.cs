/*
 * Runs an HTTP server on localhost that routes each request by URL path to a registered handler
 * delegate and runs it on a worker pool. Start creates a five-worker pool, registers handlers
 * including /status, then starts a background thread that binds the listener, retrying on failure,
 * and accepts requests forever. Each request is queued as an AsyncHttpHandlerWorker with the
 * handler matched by absolute path, or with null when no path matches. The listener thread and
 * callers of AddRequestHandler and RemoveRequestHandler share the path map, so each access to it
 * takes a lock on it.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;


namespace PelleNex
{
    public class LocalWebServer
    {
        /// <summary>
        /// The single instance whose StartListen is called by Start; its ListentPort decides where
        /// the listener binds.
        /// </summary>
        private static LocalWebServer mWebServer = new LocalWebServer();
        /// <summary>
        /// Keys ignore case, so a request for "/STATUS" reaches the handler registered as
        /// "/status".
        /// </summary>
        private static Dictionary<string, HttpRequestHandler> mRequestMap = new Dictionary<string, HttpRequestHandler>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created in Start before listening begins, because the listener loop queues every request
        /// on it.
        /// </summary>
        private static AsynTaskPool mTaskProcessWorkers;
        public int ListentPort { get; set; }
        public string ListentPrefix { get; set; }
        Thread mListenThread = null;
        public LocalWebServer()
        {
            // Default port 7654; ListenFunc reads it when it builds the prefix, so a change only
            // takes effect if made before StartListen.
            ListentPort = 7654;
            // Stays empty until the listener has started.
            ListentPrefix = "";
        }

        public void StartListen()
        {
            ThreadStart threadDelegate = new ThreadStart(ListenFunc);
            mListenThread = new Thread(threadDelegate);
            mListenThread.Start();
        }

        private void ListenFunc()
        {
            HttpListener listener = null;
            string prefix = "";

            // Up to ten bind attempts; only a failed attempt reaches the 15-second sleep, so ten
            // failures take about 150 seconds before the thread gives up.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    listener = new HttpListener();
                    prefix = "http://localhost:" + ListentPort + "/";
                    listener.Prefixes.Add(prefix);
                    listener.Start(); //start listening
                    ListentPrefix = prefix;
                    break;
                }
                catch (Exception e)
                {
                    GTrace.TraceException("[websvr]Start accept:" + prefix, e);
                    // Resetting here keeps listener null after a failed attempt, which the check
                    // after the loop relies on.
                    prefix = "";
                    listener = null;
                }

                try
                {
                    Thread.Sleep(15000); //waiting for port released
                }
                catch (Exception)
                {
                }
            }

            // Null means every attempt failed; the thread then ends and no requests are served.
            if (listener == null)
            {
                GTrace.TraceE("[websvr]Start accep failed");
                return;
            }
            GTrace.TraceI("[websvr]Start accept:" + ListentPrefix);
             
            // Loops forever; no condition ends the listener thread.
            while (true)
            {
                HttpListenerContext context = listener.GetContext(); //Block wait
                HttpListenerRequest request = context.Request;
                try
                {
                    lock (mRequestMap)
                    {
                        // Matching uses only the absolute path, so "/status?x=1" has AbsolutePath
                        // "/status" and finds the same handler.
                        if (mRequestMap.ContainsKey(request.Url.AbsolutePath))
                        {
                            HttpRequestHandler f = mRequestMap[request.Url.AbsolutePath];
                            // The handler runs on a pool worker, so a slow handler does not hold
                            // up accepting the next request.
                            mTaskProcessWorkers.AddTaskItem(new AsyncHttpHandlerWorker(f, context));
                            // Skips the null-handler enqueue below once a handler is queued.
                            continue;
                        }
                    }
                }
                catch (Exception e)
                {

                }

                // Reached when no path matched or the lookup threw; the request is still queued,
                // with a null handler.
                mTaskProcessWorkers.AddTaskItem(new AsyncHttpHandlerWorker(null, context));
            }


        }

        public static void Start()
        {
            System.Diagnostics.Trace.WriteLine("[cshell][websvr]Start");
            // The pool is created before handlers are added and before the listener thread starts.
            mTaskProcessWorkers = new AsynTaskPool(5);
            MMCHandlers.Start();
            AddRequestHandler("/status", new HttpRequestHandler(HandleStatus));
            WebUICmdCenter.Start();
            mWebServer.StartListen();

        }

        /// <summary>
        /// Ignores the request and always answers with a fixed HTML page, sent without a content
        /// type.
        /// </summary>
        static void HandleStatus(System.Net.HttpListenerContext context)
        {
            //Capture the request
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            System.Diagnostics.Trace.WriteLine("[cshell][websvr]receive request");

            string responseString = "<HTML><BODY>Status</BODY></HTML>";
            // The length is taken from the UTF-8 bytes, not the string, so it matches what is
            // written.
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);

            // This writes the response information to the buffered stream, getting it ready to be sent.
            response.ContentLength64 = buffer.Length;
            // You must close the output stream.
            using (Stream output = response.OutputStream)
            {
                output.Write(buffer, 0, buffer.Length);
            }

        }

        /// <summary>
        /// Add http reuqest handler. 
        /// </summary>
        /// <param name="AbPath">the http request's abolute path, (e.g /users/add). It's not case sensitive</param>
        /// <param name="h"></param>
        public static void AddRequestHandler(string AbPath, HttpRequestHandler h)
        {
            GTrace.TraceI("[WebSvr]Add request handler:" + AbPath);

            lock (mRequestMap)
            {
                try
                {
                    // A second registration for the same path is ignored and the first handler
                    // stays; to replace one, remove it first.
                    if (mRequestMap.ContainsKey(AbPath))
                        //Already exists
                        return;

                    mRequestMap.Add(AbPath, h);
                }
                catch (Exception e)
                {

                }
            }
        }

        public static void RemoveRequestHandler(string AbPath)
        {
            GTrace.TraceI("[WebSvr]Remove request handler:" + AbPath);
            lock (mRequestMap)
            {
                try
                {
                    // Removing a path that is not registered does nothing.
                    if (!mRequestMap.ContainsKey(AbPath))
                        // doesn't exists
                        return;

                    mRequestMap.Remove(AbPath);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Writes a WebResult as compact JSON; any exception is only traced.
        /// </summary>
        public static void SendResponse(System.Net.HttpListenerContext context, WebResultCode code, string Reason)
        {
            try
            {
                HttpListenerResponse response = context.Response;
                WebResult result = new WebResult();
                result.Reason = Reason;
                result.ResultCode = code;
                // DefaultValueHandling.Include keeps properties with default values, such as a
                // null Reason, in the JSON.
                string responseString = Newtonsoft.Json.JsonConvert.SerializeObject(
                                                result, Newtonsoft.Json.Formatting.None,
                                                new JsonSerializerSettings
                                                {
                                                    DefaultValueHandling = DefaultValueHandling.Include,
                                                });

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                using (System.IO.Stream output = response.OutputStream)
                {
                    output.Write(buffer, 0, buffer.Length);
                    output.Close();
                }

            }
            catch (Exception e)
            {
                GTrace.TraceI("[WR][ex]" + e.ToString());
            }

        }

        /// <summary>
        /// Unlike the other writers, sets the content type from mimeType before writing the UTF-8
        /// body and its length.
        /// </summary>
        public static void OutputToResponse(System.Net.HttpListenerContext context, string mimeType, string str)
        {
            HttpListenerResponse response = context.Response;

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(str);
            response.ContentType = mimeType;
            response.ContentLength64 = buffer.Length;
            // You must close the output stream.
            using (Stream output = response.OutputStream)
            {
                output.Write(buffer, 0, buffer.Length);
            }
        }
    }
}
