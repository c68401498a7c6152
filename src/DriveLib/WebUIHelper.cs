/*
 * Keeps a static, lock-guarded queue of UI commands that other code adds and a polling UI process
 * fetches. AddWebUICmd and SysTrayNotify enqueue commands. Start registers HandleGetCmd on
 * /mmc/uicmd, which returns one command per request, while GetPendingCmd drains the whole queue at
 * once. Only HTTP polls refresh the last-poll time; once that time is 15 or more minutes old, each
 * entry point first empties the queue, and Restart backdates the time to force this.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Security.Cryptography;

using user;
using PelleNex;

namespace PelleNex
{
    [DataContract(Namespace = "")]
    public class WebUICmd
    {
        public WebUICmd(string cmd, string p1, string p2, string p3)
        {
            mCmd = cmd; mPara1 = p1; mPara2 = p2; mPara3 = p3;
        }

        [DataMember, JsonProperty("Command")]
        public string Command { get { return mCmd; } set { mCmd = value; } }

        [DataMember, JsonProperty("Para1")]
        public string Para1 { get { return mPara1; } set { mPara1 = value; } }

        [DataMember, JsonProperty("Para2")]
        public string Para2 { get { return mPara2; } set { mPara2 = value; } }

        [DataMember, JsonProperty("Para3")]
        public string Para3 { get { return mPara3; } set { mPara3 = value; } }

        public string GetString()
        {
            // Writes indented JSON with all four properties present even when null, so a command
            // built without parameters still carries Para1 through Para3.
            string data = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });
            return data;
        }

        string mCmd = null;
        string mPara1 = null;
        string mPara2 = null;
        string mPara3 = null;
    }


    public class WebUICmdCenter
    {
        protected static Queue<WebUICmd> mQueue = new Queue<WebUICmd>();
        /// <summary>
        /// Capacity limit: once 20 entries are queued, AddWebUICmd drops the oldest before adding.
        /// </summary>
        protected static int mMaxQueue = 20;

        public static void Start()
        {
            LocalWebServer.AddRequestHandler("/mmc/uicmd", new HttpRequestHandler(HandleGetCmd));
        }

        protected static DateTime mLastPollTime = DateTime.Now;

        /// <summary>
        /// Returns every queued command in FIFO order and leaves the queue empty; unlike
        /// HandleGetCmd it does not update the last-poll time.
        /// </summary>
        public static List<WebUICmd> GetPendingCmd()
        {
            List<WebUICmd> cids = new List<WebUICmd>();
            CleanupStaleCmd();

            lock (mQueue)
            {
                try
                {
                    while (mQueue.Count > 0)
                    {
                        cids.Add(mQueue.Dequeue());
                    }
                }
                catch (Exception) { }
            }
            return cids;
        }

        // private http handling method
        private static void HandleGetCmd(HttpListenerContext context)
        {
            WebUICmd cmd = null;

            CleanupStaleCmd();
            lock (mQueue)
            {
                try
                {
                    if (mQueue.Count > 0)
                    {
                        cmd = mQueue.Dequeue();
                    }
                }
                catch (Exception) { }
            }

            // This is set after the stale check, so the first poll after a 15-minute gap still
            // discards the old queue and gets nop; later polls see a fresh time.
            mLastPollTime = DateTime.Now;

            // A nop reply means nothing is pending, so every poll gets a Success response.
            if (cmd == null) cmd = new WebUICmd("nop", "nop", "nop", "nop");
            else
            {
                GTrace.TraceI("[UICmd][get]" + cmd.Command + "," + cmd.Para1 + "," + cmd.Para2);
            }
            LocalWebServer.SendResponse(context, WebResultCode.Success, cmd.GetString());
        }

        static private bool CleanupStaleCmd()
        {
            lock (mQueue)
            {
                // (uispy) either uispy died or lost sleep wake up. when uispy come back, drop all pending command since they are stale.
                TimeSpan ts = DateTime.Now - mLastPollTime;
                // Example: last poll at 10:00 and a call at 10:20 gives 20 minutes, so the queue
                // is cleared and true is returned. The time is not reset here, so every call keeps
                // clearing until a poll arrives.
                if (ts.TotalMinutes < 15) return false;

                if (mQueue.Count > 0)
                {
                    GTrace.TraceW("[UICmd][ClearStaled]" + mQueue.Count + "," + mLastPollTime.ToLocalTime().ToString() + "," + ts.TotalMinutes);
                    mQueue.Clear();
                }
                else
                {
                    GTrace.TraceW("[UICmd][Staled]" + mLastPollTime.ToLocalTime().ToString() + "," + ts.TotalMinutes);
                }

                return true;
            }
        }

        public static void AddWebUICmd(string cmd, string p1, string p2, string p3)
        {
            WebUICmd webcmd = new WebUICmd(cmd, p1, p2, p3);

            // When stale, the queue has just been emptied; the new command is still enqueued
            // below, so after a Restart each add leaves only itself queued until the next poll.
            if (CleanupStaleCmd())
            {
                GTrace.TraceI("[UICmd][add]" + cmd + "," + p1 + "," + p2 + ", staled, ignore");
            }

            GTrace.TraceI("[UICmd][add]" + cmd + "," + p1 + "," + p2);

            lock (mQueue)
            {
                if (mQueue.Count >= mMaxQueue)
                    mQueue.Dequeue();
                mQueue.Enqueue(webcmd);
            }
        }


        public static void SysTrayNotify(string Title, string Body, bool silent = true)
        {
            // Para3 carries "1" for a silent notification and "0" otherwise.
            if (silent) AddWebUICmd("systray_notify", Title, Body, "1");
            else AddWebUICmd("systray_notify", Title, Body, "0");
        }

        // (uispy) when user log off and back in, uispy restarted, need to reset queue
        public static void Restart()
        {
            // Backdating by two days makes the next cleanup treat the queue as stale and empty it.
            mLastPollTime = DateTime.Now.AddDays(-2);
        }

    }
}
