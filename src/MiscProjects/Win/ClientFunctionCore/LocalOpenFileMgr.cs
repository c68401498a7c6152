using System;

namespace PelleNex
{
    public static class LocalOpenFileMgr
    {
        public static void Start() { throw new NotImplementedException(); }
        public static void Stop() { throw new NotImplementedException(); }
        public static void OnFileCreated() { throw new NotImplementedException(); }
    }
}
