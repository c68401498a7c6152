using System;

namespace PelleNex
{
    public static class FileFilters
    {
        public static bool IsTempFile(string FilePath, bool IsFolder) { throw new NotImplementedException(); }
        public static bool IsDisabledFile(string FilePath) { throw new NotImplementedException(); }
    }
}
