using System;

namespace PelleNex
{
    public class LocalCachedFile
    {
        public static WOSRESULT OpenCacheFile(out LocalCachedFile f, string CloudPath) { throw new NotImplementedException(); }
        public static string GetFileCacheForUpload(string CloudPath) { throw new NotImplementedException(); }
        public static void RenameFileCahe(string OldPath, string NewPath) { throw new NotImplementedException(); }
        public static void removeCacheRemains(string CloudPath) { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
        public WOSRESULT WriteFile(out int Written, long Offset, byte[] Data, int Size) { throw new NotImplementedException(); }
        public WOSRESULT ReadFile(out byte[] Data, long Offset, int Count) { throw new NotImplementedException(); }
        public long SetAllocation(long Size) { throw new NotImplementedException(); }
    }
}
