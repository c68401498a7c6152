/*
 * Synchronizes a cloud container listing into the local file database and queues uploads from a
 * local cache folder. SyncFolderList pages through the remote listing and collects the entries by
 * key. UpdateLocalFileSysDB then reconciles them with the records FileSysDB already holds, marking
 * deletions, updates and new items, and applies them in one call. UploadLocalTempFolder walks a
 * folder under the profile cache directory recursively and turns its folders and files into MKDIR
 * and PUT sync tasks. Two helpers render byte arrays as hex and re-decode a string's
 * default-encoding bytes as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace PelleNex
{
    public class CloudFileSystem
    {
        public static WOSRESULT SyncFolderList(out List<CloudFileInfo> contents, string Container, bool Background)
        {
            contents = null;

            contents = new List<CloudFileInfo>();
            Dictionary<string, CloudFileInfo> CloudFiles = new Dictionary<string, CloudFileInfo>(StringComparer.OrdinalIgnoreCase);
            // A null marker requests the first page. Each reply's Marker continues the listing
            // until it comes back empty.
            string Marker = null;
            do
            {
                user.DirResult res = NamespaceAPI.XADir(Container, false, Marker, 0/*0:7days,1:30days*/, false);
                WOSRESULT wr = new WOSRESULT(res);

                if (!wr.Success)
                {
                    GTrace.TraceE("[CFS][Dir]Failed:" + Container + "," + wr.Reason);
                    // A failed page returns before the database is touched, leaving contents
                    // holding whatever earlier pages added.
                    return new WOSRESULT(res);
                }

                if (String.IsNullOrEmpty(res.Marker))
                {
                    GTrace.TraceI("[CFS][Dir][succ]:" + Container + ", marker:" + "none");
                }
                else
                {
                    GTrace.TraceI("[CFS][Dir][succ]:" + Container + ", marker:" + res.Marker);
                }


                foreach (user.FileNode a in res.Contents)
                {
                    // For entries that carry this fixed key and a non-empty Context, the Context
                    // becomes the key used for the record and for the dictionary.
                    if (String.Compare(a.Key, "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8", true) == 0 &&
                        !String.IsNullOrEmpty(a.Context))
                    {
                        a.Key = a.Context;
                    }
                    CloudFileInfo info = new CloudFileInfo(a);
                    GTrace.TraceI("[CFS][Dir][item]:" + Container + "," + a.Key + "," + info.RecordName + "," + a.Perm);

                    try
                    {
                        info.Operation = CloudInfoOps.Normal;
                        // The dictionary ignores case, so a second key that differs only in case
                        // makes Add throw. That entry is skipped in the dictionary, which keeps
                        // the first one, but it still goes into contents.
                        CloudFiles.Add(a.Key, info);
                    }
                    catch (Exception)
                    {

                    }


                    contents.Add(info);
                }
                Marker = res.Marker;
            } while (!String.IsNullOrEmpty(Marker));

            UpdateLocalFileSysDB(Container, CloudFiles);

            // The returned list is re-read from FileSysDB after reconciliation and replaces the
            // entries collected from the cloud.
            contents = FileSysDB.ListDir(Container);

            return WOSRESULT.WR_SUCCESS;
        }

        private static void UpdateLocalFileSysDB(string Container, Dictionary<string, CloudFileInfo> Dict)
        {
            List<CloudFileInfo> modifiedInfos = new List<CloudFileInfo>();
            // Reconciles by elimination: each local record either marks a deletion, removes its
            // matching cloud entry, or flags that entry for update. Whatever is left in Dict
            // afterwards is therefore new or changed.
            List<CloudFileInfo> localFileInfos = FileSysDB.ListDir(Container);
            if (localFileInfos != null && localFileInfos.Count > 0)
            {
                foreach (CloudFileInfo cfi in localFileInfos)
                {
                    CloudFileInfo cloudInfo = null;
                    try
                    {
                        if (!Dict.ContainsKey(cfi.RecordName))
                        {
                            cloudInfo = null;
                        }
                        else
                        {
                            cloudInfo = Dict[cfi.RecordName];
                        }

                    }
                    catch (Exception)
                    {
                        // Multi-Thread Issue
                    }

                    if (cloudInfo == null)
                    {
                        // A record missing from the cloud is deleted locally only when it is not
                        // uploading; a record that is still uploading is left as it is.
                        if (cfi.Uploading == 0)
                        {
                            cfi.Operation = CloudInfoOps.Delete;
                            modifiedInfos.Add(cfi);
                        }
                    }
                    else if (cfi.Deleting != 0)
                    {
                        // While the local record is pending deletion, its cloud entry is dropped,
                        // so it is neither re-added nor updated.
                        try
                        {
                            Dict.Remove(cfi.RecordName);
                        }
                        catch (Exception)
                        {
                            // Multi-Thread Issue
                        }
                    }
                    else if ((cloudInfo.CreationTime == cfi.LastModifyTime
                        && cloudInfo.Size == cfi.Size && cfi.Perms == cloudInfo.Perms && cfi.dwFileAttributes == cloudInfo.dwFileAttributes)
                        && (cfi.ETag == cloudInfo.ETag)
                        )
                    {
                        //attributes or least modify time unchanged, cloud and local have the same data version
                        try
                        {
                            Dict.Remove(cfi.RecordName);
                        }
                        catch (Exception)
                        {
                            // Multi-Thread Issue
                        }
                    }
                    else
                    {
                        // the existing record  differs from the cloud one
                        // Update the existing record to the cloud one
                        cloudInfo.Operation = CloudInfoOps.Update;
                    }
                }
            }
            // left in the dictionary is the item that just found from cloud sync
            foreach (CloudFileInfo info in Dict.Values)
            {
                // Entries reaching this point carry Normal (new, as set in SyncFolderList) or
                // Update (set above).
                if (info != null)
                {
                    modifiedInfos.Add(info);
                }
            }
            if (modifiedInfos.Count > 0)
            {
                // Nothing is written when the cloud listing matches the database.
                FileSysDB.ApplyDirChanges(Container, modifiedInfos);
            }
        }

        public static void UploadLocalTempFolder(String CloudFilePath, String LocalFilePath)
        {
            // The source folder is the profile root, then "cache", then LocalFilePath, joined with
            // the local separator, while cloud paths are built with "/".
            string TempPath = ClientOSEnv.ProfileUserPathRoot + LocalOSFileSys.PathSeperator + "cache" + LocalOSFileSys.PathSeperator + LocalFilePath;
            user.DirResult res = ClientOSEnv.LocalListDir(TempPath, null);

            if (null == res)
            {
                GTrace.TraceE("[CFS][UploadLocalTempFolder][Dir] Failed:" + LocalFilePath + "," + CloudFilePath);
                return;
            }
            if (!res.Success)
            {
                GTrace.TraceE("[CFS][UploadLocalTempFolder][Dir] Failed:" + LocalFilePath + "," + CloudFilePath + ". Reason: " + res.Reason);
                return;
            }
            if (null == res.Contents || res.Contents.Count == 0)
            {
                GTrace.TraceE("[CFS][UploadLocalTempFolder] Empty folder:" + LocalFilePath + "," + CloudFilePath);
                // An empty folder still produces a MKDIR with no timestamp. A non-empty folder
                // gets no MKDIR of its own here; only its subfolders do.
                SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath
                        , "", "", 0
                        );
                return;
            }
            // Skips names starting with "$$" and names whose last seven characters are a dot
            // followed by six more. For example, "a.abcdef" is skipped, while "report.docx"
            // passes.
            String reg = "(^\\$\\$.*)|(.*\\..{6}$)";//$${}及非补丁文件,differential 中用$${}, xxx.XXX
            Regex rx = new Regex(reg);
            foreach (user.FileNode a in res.Contents)
            {
                //filter XPackDiff internal files
                if (rx.IsMatch(a.Key))
                {
                    continue;
                }

                string CloudSubPath = CloudFilePath + "/" + a.Key;
                if (a.IsFolder)
                {
                    // The folder's MKDIR is queued before recursing, so the tasks for its contents
                    // come after it.
                    SyncTaskMgr.AddSyncTask("MKDIR", CloudSubPath
                        , "", a.LastModifiedTime.ToUniversalTime().ToString("u"), 0
                        );
                    string LocalSubPath = LocalFilePath + LocalOSFileSys.PathSeperator + a.Key;
                    UploadLocalTempFolder(CloudSubPath, LocalSubPath);
                    continue;
                }
                else
                {
                    String localpath = TempPath + LocalOSFileSys.PathSeperator + a.Key;
                    // Timestamps are converted to UTC and written in the "u" universal sortable
                    // format.
                    SyncTaskMgr.AddSyncTask("PUT", CloudSubPath
                        , localpath, a.LastModifiedTime.ToUniversalTime().ToString("u"), a.Size
                        );

                }
            }
        }

        public static string ByteArrayToString(byte[] ba)
        {
            // Produces uppercase hex without separators: {0x0A, 0xFF} gives "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        private static string ToUTF8String(string s)
        {
            // Encodes with the system default code page and decodes those bytes as UTF-8, logging
            // the hex of both encodings. For plain ASCII text the result matches the input.
            byte[] chars = System.Text.Encoding.Default.GetBytes(s);
            GTrace.TraceI("[UTF8][default]" + ByteArrayToString(chars));
            GTrace.TraceI("[UTF8][utf8]" + ByteArrayToString(System.Text.Encoding.UTF8.GetBytes(s)));
            return System.Text.Encoding.UTF8.GetString(chars);
        }
    }
}
