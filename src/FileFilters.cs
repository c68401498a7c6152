using System;
using System.Text.RegularExpressions;

namespace PelleNex
{
    /*
     * Which names the drive keeps local: temporary files of editors, Office and the desktop (lock,
     * swap and safe-save files, resource forks, folder metadata) stay local and never reach the cloud,
     * and a few system names the drive refuses to create. A path may be a cloud path, a local path or a name.
     */
    public static class FileFilters
    {
        private static readonly Regex mTempName = new Regex(
            @"^(\._.*"                      // AppleDouble resource forks
            + @"|\.ds_store"                // Finder folder settings
            + @"|\.temporaryitems"          // macOS safe-save folder on network volumes
            + @"|~\$.*"                     // Office owner (lock) files
            + @"|.*\.tmp"                   // Office and generic temporary files (~WRD0000.tmp, ppt12.tmp)
            + @"|.*\.swp|.*\.swx|\..*\.sw[a-o]" // vim swap files (.name.swp, .name.swo, ...)
            + @"|\.~lock\..*#"              // LibreOffice lock files
            + @"|\.#.*|#.*#"                // emacs lock and auto-save files
            + @"|.*\.sb-[0-9a-f]{8}-\w{6}"  // TextEdit/Pages safe-save folders
            + @")$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex mDisabledName = new Regex(
            @"^(desktop\.ini|thumbs\.db|ehthumbs\.db|\.fseventsd|\.spotlight-v100|\.trashes|\.documentrevisions-v100|\.apdisk)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // a temporary item, or one inside a temporary folder
        public static bool IsTempFile(string FilePath, bool IsFolder)
        {
            if (string.IsNullOrEmpty(FilePath))
                return false;
            foreach (string name in FilePath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (mTempName.IsMatch(name))
                    return true;
            }
            return false;
        }

        // a name that the drive refuses to create
        public static bool IsDisabledFile(string FilePath)
        {
            if (string.IsNullOrEmpty(FilePath))
                return false;
            string name = FilePath.Substring(FilePath.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            return mDisabledName.IsMatch(name);
        }
    }
}
