using System;
using System.IO;

namespace PelleNex
{
    /*
     * The local cache file of a cloud path, at <profile>/cache/<cloud path>: what the drive reads
     * and writes while a file is open, and what the upload task sends to the cloud. It is opened
     * shared (read, write, delete) so that the drive and the upload task can use it at once.
     */
    public class LocalCachedFile
    {
        private string mCloudPath;
        private string mLocalPath;
        private FileStream mStream;

        private LocalCachedFile(string CloudPath, string LocalPath, FileStream Stream)
        {
            mCloudPath = CloudPath;
            mLocalPath = LocalPath;
            mStream = Stream;
        }

        public static WOSRESULT OpenCacheFile(out LocalCachedFile f, string CloudPath)
        {
            f = null;
            string localPath = GetCachePath(CloudPath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                FileStream fs = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.ReadWrite | FileShare.Delete, 1);
                f = new LocalCachedFile(CloudPath, localPath, fs);
                GTrace.TraceI("[cache][open]" + CloudPath + "," + localPath + ", length:" + fs.Length);
                return WOSRESULT.WR_SUCCESS;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[cache][open]" + CloudPath + "," + localPath + ", ex:" + ex.Message);
                return new WOSRESULT(ex);
            }
        }

        public static string GetFileCacheForUpload(string CloudPath)
        {
            string localPath = GetCachePath(CloudPath);
            if (File.Exists(localPath))
                return localPath;
            GTrace.TraceE("[cache][upload]" + CloudPath + "," + localPath + ", no cache file");
            return null;
        }

        // moves the cache file (or the cache folder) of OldPath to that of NewPath
        public static void RenameFileCahe(string OldPath, string NewPath)
        {
            string oldLocal = GetCachePath(OldPath);
            string newLocal = GetCachePath(NewPath);
            try
            {
                if (!File.Exists(oldLocal) && !Directory.Exists(oldLocal))
                {
                    GTrace.TraceI("[cache][rename]" + OldPath + "===>" + NewPath + ", no cache");
                    return;
                }
                // a rename by letter case alone on a file system that ignores case: the target is the cache itself
                if (string.Compare(oldLocal, newLocal, true) != 0)
                    RemoveLocal(newLocal);
                Directory.CreateDirectory(Path.GetDirectoryName(newLocal));
                if (Directory.Exists(oldLocal))
                    Directory.Move(oldLocal, newLocal);
                else
                    File.Move(oldLocal, newLocal);
                GTrace.TraceI("[cache][rename]" + OldPath + "===>" + NewPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[cache][rename]" + OldPath + "===>" + NewPath + ", ex:" + ex.Message);
            }
        }

        // removes what the cache holds for a cloud path: its cache file, or its cache folder with its content
        public static void removeCacheRemains(string CloudPath)
        {
            string localPath = GetCachePath(CloudPath);
            try
            {
                RemoveLocal(localPath);
                GTrace.TraceI("[cache][remove]" + CloudPath + "," + localPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[cache][remove]" + CloudPath + "," + localPath + ", ex:" + ex.Message);
            }
        }

        public void Close()
        {
            lock (this)
            {
                if (mStream != null)
                {
                    mStream.Dispose();
                    mStream = null;
                }
            }
        }

        public void Delete()
        {
            Close();
            try
            {
                File.Delete(mLocalPath);
                GTrace.TraceI("[cache][delete]" + mCloudPath + "," + mLocalPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[cache][delete]" + mCloudPath + "," + mLocalPath + ", ex:" + ex.Message);
            }
        }

        // writes Size bytes of Data at Offset (Size -1: all of Data)
        public WOSRESULT WriteFile(out int Written, long Offset, byte[] Data, int Size)
        {
            Written = 0;
            int count = (Size < 0 || Size > Data.Length) ? Data.Length : Size;
            lock (this)
            {
                if (mStream == null)
                    return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "cache file closed:" + mCloudPath);
                try
                {
                    mStream.Seek(Offset, SeekOrigin.Begin);
                    mStream.Write(Data, 0, count);
                    Written = count;
                    return WOSRESULT.WR_SUCCESS;
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[cache][write]" + mCloudPath + "," + Offset + "," + count + ", ex:" + ex.Message);
                    return new WOSRESULT(ex);
                }
            }
        }

        // reads up to Count bytes at Offset: fewer at the end of the file, none at or after it
        public WOSRESULT ReadFile(out byte[] Data, long Offset, int Count)
        {
            Data = new byte[0];
            lock (this)
            {
                if (mStream == null)
                    return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "cache file closed:" + mCloudPath);
                try
                {
                    long length = mStream.Length;
                    if (Offset >= length)
                        return WOSRESULT.WR_END_OF_FILE;
                    int count = (int)Math.Min((long)Math.Max(Count, 0), length - Offset);
                    byte[] buffer = new byte[count];
                    mStream.Seek(Offset, SeekOrigin.Begin);
                    int read = 0;
                    while (read < count)
                    {
                        int n = mStream.Read(buffer, read, count - read);
                        if (n <= 0)
                            break;
                        read += n;
                    }
                    if (read < count)
                        Array.Resize(ref buffer, read);
                    Data = buffer;
                    return WOSRESULT.WR_SUCCESS;
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[cache][read]" + mCloudPath + "," + Offset + "," + Count + ", ex:" + ex.Message);
                    return new WOSRESULT(ex);
                }
            }
        }

        // sets the length of the cache file; the new length, -1 on failure
        public long SetAllocation(long Size)
        {
            lock (this)
            {
                if (mStream == null)
                    return -1;
                try
                {
                    mStream.SetLength(Size);
                    return mStream.Length;
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[cache][setlength]" + mCloudPath + "," + Size + ", ex:" + ex.Message);
                    return -1;
                }
            }
        }

        private static string GetCachePath(string CloudPath)
        {
            string relative = (CloudPath ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar);
            return ClientOSEnv.ProfileUserPathRoot + LocalOSFileSys.PathSeperator + "cache" + LocalOSFileSys.PathSeperator + relative;
        }

        private static void RemoveLocal(string LocalPath)
        {
            if (Directory.Exists(LocalPath))
                Directory.Delete(LocalPath, true);
            else if (File.Exists(LocalPath))
                File.Delete(LocalPath);
        }
    }
}
