using System;
using System.Collections.Generic;
using System.IO;

namespace PelleNex
{
    public static class LocalOSFileSys
    {
        public static string PathSeperator { get { return Path.DirectorySeparatorChar.ToString(); } }
        public static void EnsureLocalDirExists(string LocalPath, bool IsFile) { throw new NotImplementedException(); }
        public static List<DriveOpenFile> GetAllOpenFiles() { throw new NotImplementedException(); }
    }
}
