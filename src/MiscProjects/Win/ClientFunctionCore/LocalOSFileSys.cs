using System;
using System.Collections.Generic;
using System.IO;

namespace PelleNex
{
    /*
     * The local OS's file system as the client needs it: the path separator, making local folders,
     * and the files under the drive's mount point that processes hold open (read from /proc).
     */
    public static class LocalOSFileSys
    {
        public static string PathSeperator { get { return Path.DirectorySeparatorChar.ToString(); } }

        // makes the folder LocalPath, or the folder that holds it when LocalPath is a file
        public static void EnsureLocalDirExists(string LocalPath, bool IsFile)
        {
            try
            {
                string dir = IsFile ? Path.GetDirectoryName(LocalPath) : LocalPath;
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    GTrace.TraceI("[LocalFS][mkdir]" + dir);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalFS][mkdir]" + LocalPath + "," + IsFile + ", ex:" + ex.ToString());
            }
        }

        // the files under the drive's mount point that processes hold open, one entry per process and file
        public static List<DriveOpenFile> GetAllOpenFiles()
        {
            List<DriveOpenFile> result = new List<DriveOpenFile>();
            HashSet<string> seen = new HashSet<string>();
            string[] procs;
            try
            {
                procs = Directory.GetDirectories("/proc");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalFS][openfiles]no /proc:" + ex.Message);
                return result;
            }

            string mount = BrandingMgrBase.DriveMountPoint.TrimEnd('/') + "/";
            foreach (string proc in procs)
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid))
                    continue;

                string[] fds;
                try
                {
                    fds = Directory.GetFileSystemEntries(proc + "/fd");
                }
                catch (Exception)
                {
                    continue; // gone, or not ours to read
                }

                string procName = null;
                foreach (string fd in fds)
                {
                    try
                    {
                        string target = new FileInfo(fd).LinkTarget;
                        if (target == null || !target.StartsWith(mount, StringComparison.OrdinalIgnoreCase))
                            continue;
                        string cloudPath = StringFormater.Format01Path(target);
                        if (cloudPath == null || !seen.Add(pid + ":" + cloudPath))
                            continue;
                        FileInfo fi = new FileInfo(target);
                        if (!fi.Exists)
                            continue; // a folder, or deleted
                        if (procName == null)
                            procName = File.ReadAllText(proc + "/comm").Trim();

                        result.Add(new DriveOpenFile()
                        {
                            ProcessId = pid,
                            ProcessName = procName,
                            FilePath = cloudPath,
                            FileId = ReadInode(proc + "/fdinfo/" + Path.GetFileName(fd)),
                            FileSerialNumber = new DateTimeOffset(fi.LastAccessTimeUtc).ToUnixTimeSeconds()
                        });
                    }
                    catch (Exception)
                    {
                        // the process closed it or ended meanwhile
                    }
                }
            }
            return result;
        }

        // the "ino:" line of /proc/<pid>/fdinfo/<fd>
        private static long ReadInode(string FdInfoPath)
        {
            foreach (string line in File.ReadAllLines(FdInfoPath))
            {
                if (line.StartsWith("ino:"))
                {
                    long ino;
                    if (long.TryParse(line.Substring(4).Trim(), out ino))
                        return ino;
                }
            }
            return 0;
        }
    }
}
