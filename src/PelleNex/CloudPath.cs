using System;

namespace PelleNex
{
    /*
     * A cloud path "/folder/sub/name": its container ("/folder/sub", "/" at the top) and its name.
     */
    public class CloudPath
    {
        public string FullPath { get; private set; }
        public string Container { get; private set; }

        public CloudPath(string FullPath)
        {
            this.FullPath = FullPath;
            Container = GetContainer(FullPath);
        }

        public static string GetContainer(string FullPath)
        {
            if (String.IsNullOrEmpty(FullPath))
                return "/";
            string p = FullPath.TrimEnd('/');
            int i = p.LastIndexOf('/');
            if (i <= 0)
                return "/";
            return p.Substring(0, i);
        }

        public static string GetRelName(string FullPath)
        {
            if (String.IsNullOrEmpty(FullPath))
                return "";
            string p = FullPath.TrimEnd('/');
            return p.Substring(p.LastIndexOf('/') + 1);
        }
    }
}
