using System;

namespace PelleNex
{
    /*
     * Product branding and the drive's place on the desktop, from settings with defaults.
     */
    public static class BrandingMgrBase
    {
        public static string ProductName { get { return Setting("BrandingProductName", "PelleNex Drive"); } }
        public static string ProductColodCode { get { return Setting("BrandingColorCode", "0063b1"); } }
        public static string DriveLabel { get { return Setting("BrandingDriveLabel", "CloudDrive"); } }
        // where the desktop sees the drive's files (the Finder extension and the open-file monitor)
        public static string DriveMountPoint { get { return Setting("DriveMountPoint", "/Users/Shared/CloudDrive"); } }

        private static string Setting(string Name, string Default)
        {
            string v = WOSSettings.GetString(Name);
            return string.IsNullOrEmpty(v) ? Default : v;
        }
    }
}
