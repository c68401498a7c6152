using System;

namespace PelleNex
{
    public static class StringFormater
    {
        // the cloud path ("/a/b") of a path on the drive's mount point (or of a drive-letter path); null elsewhere
        public static string Format01Path(string DrivePath)
        {
            if (String.IsNullOrEmpty(DrivePath))
                return null;
            string p = DrivePath.Replace('\\', '/');
            string mount = BrandingMgrBase.DriveMountPoint.TrimEnd('/');
            if (p.Length >= 2 && p[1] == ':' && Char.IsLetter(p[0]))
                p = p.Substring(2);
            else if (p.Equals(mount, StringComparison.OrdinalIgnoreCase) || p.StartsWith(mount + "/", StringComparison.OrdinalIgnoreCase))
                p = p.Substring(mount.Length);
            else
                return null;
            p = "/" + p.Trim('/');
            return p;
        }
    }
}
