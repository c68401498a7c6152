using System;

namespace PelleNex
{
    /*
     * Client state flags and diagnostic counters (traced): offline is set by the cloud client when the cloud
     * cannot be reached and cleared when it answers; synced once the root has been listed.
     */
    public static class TraceCounter
    {
        public static bool WOS_IS_OFFLINE { get; set; }
        public static bool WOS_IS_SYNCED { get; set; }
        public static bool WOS_KEEP_CMD_CHANNLE
        {
            get { return WOSSettings.GetBoolean("KeepCommandChannel", false); }
        }

        public static void SetCounter(int Id, int Value)
        {
            GTrace.TraceV("[counter]" + Id + "," + Value);
        }
    }
}
