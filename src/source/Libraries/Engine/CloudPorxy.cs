/*
 * Static holder for one NodeRequestWorker: Start creates and starts it, Stop stops and drops it,
 * and NotifyCommandChannelOpen forwards to it only while it exists.
 */
using user;

namespace PelleNex
{
    public class CloudPorxy
    {
        static NodeRequestWorker mNodeRequestWorker = null;

        public static void Start()
        {
            System.Diagnostics.Trace.WriteLine("[cshell][CloudPorxy]Start");

            mNodeRequestWorker = new NodeRequestWorker();

            mNodeRequestWorker.Start();

        }

        public static void Stop()
        {
            System.Diagnostics.Trace.WriteLine("[cshell][CloudPorxy]Stop");

            if (mNodeRequestWorker != null)
            {

                mNodeRequestWorker.Stop();

                // Clearing the field turns a repeated Stop and later notifications into no-ops.
                mNodeRequestWorker = null;

            }

        }

        //this used to sync up
        public static void NotifyCommandChannelOpen()
        {
            // Notifications sent before Start or after Stop are dropped.
            if (mNodeRequestWorker != null)
            {
                mNodeRequestWorker.NotifyCommandChannelOpen();
            }
        }

    }


}
