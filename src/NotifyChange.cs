using System;
using SMBLibrary;
using PelleNex;
using Utilities;

namespace MiriTix
{
    public class PathCache
    {
        private PathCache()
        {
        }
        public static PathCache Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested
        {
            internal static readonly PathCache instance = new PathCache();
        }

        public String GetFolderContent(String PhysicalPath)
        {
            return null;
        }

        public string GetFileUri(String windowsPath)
        {
            String key = StringFormater.Format01Path(windowsPath);
            if (String.IsNullOrEmpty(key))
            {
                return null;
            }
            return key;
        }

        //Window storage client always runs in sync mode, so this function should not block user access
        //Otherwise, the machine has to wait a long time before finished
        public bool EnsureFolder(String windowsPath)
        {
            return true;
        }
    }
}
