/*
 * Maps share paths to shared per-file control blocks (FCBs) and runs each file operation through
 * them. All FCBs live in one static, case-insensitive dictionary keyed by normalized path and
 * guarded by locking that dictionary. CreateFile checks rights through GetGrantedAccessRight, then
 * either joins an existing FCB by adding a reference or builds one from the file-system database.
 * It then registers a new CloudFileHandle on that FCB. Later calls go through that handle, and
 * CloudFileHandleMgr.CloseFileHandle drops the reference, removing the FCB from the dictionary
 * when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using SMBLibrary;
using SMBLibrary.Server;


namespace PelleNex
{
    /// <summary>
    /// Static-only manager, so every caller shares the single FCB table below and must take its
    /// lock before reading or changing it.
    /// </summary>
    public class CloudFileHandleMgr
    {
        /// <summary>
        /// Status code for a successful WOSRESULT; the other codes below are returned as the error
        /// code of failed results.
        /// </summary>
        private const uint STATUS_SUCCESS = 0;
        private const uint STATUS_NAME_COLLISION = 142;
        private const uint STATUS_NOT_FOUND = 0xDEAD0048;
        private const uint STATUS_FILE_DISABLED = 0xDEAD0044;
        private const uint STATUS_INVALID_HANDLE = 0xDEAD0081;
        /// <summary>
        /// Permission bits written to the database record of every file or folder that CreateFile
        /// creates.
        /// </summary>
        private const uint FULL_PERMS = 120;

        /// <summary>
        /// Resolves the rights a caller has on a path by trying sources in order. It checks for the
        /// root, then temp files, then an open FCB for the path, then (for files) the open FCB of
        /// the container, then the database record. Each lookup returns at the first hit, so an
        /// open FCB's Permission overrides whatever the database holds.
        /// </summary>
        public static AccessRight GetGrantedAccessRight(string FilePath, bool IsFolder)
        {
            // Null, empty and "/" all count as the root, which gets the fixed root rights without
            // any lookup.
            if (String.IsNullOrEmpty(FilePath) || FilePath == "/")
                return mRootPermission;

            // Temp files, as judged by FileFilters, get full rights and are never looked up in the
            // FCB table or the database.
            if (FileFilters.IsTempFile(FilePath, IsFolder))
            {
                GTrace.TraceW("[h][grant]" + FilePath + ", temp, full");
                return mFullPermission;
            }

            // Any exception inside the lookup is swallowed, so a failed lookup falls through to
            // the container and database checks instead of failing the call.
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(FilePath))
                    {
                        CloudFileFCB fcb = mFCBDict[FilePath];
                        if (fcb != null)
                        {
                            GTrace.TraceI("[h][grant]" + FilePath + ", fcb:" + fcb.Permission);
                            return fcb.Permission;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // For a folder the database is queried with the folder's own path; for a file this is
            // replaced by the container path.
            string cloudfilepath=FilePath;
            // A file's rights come from its container. For example, a file whose container is not
            // open as an FCB is judged by the database record of that container, not its own
            // record.
            if (!IsFolder)
            {
                // A file whose container resolves to empty or "/" gets the root rights, so files
                // directly under the root never reach the database.
                cloudfilepath = CloudPath.GetContainer(FilePath);
                if (String.IsNullOrEmpty(cloudfilepath) || cloudfilepath == "/")
                    return mRootPermission;

                lock (mFCBDict)
                {
                    try
                    {
                        if (mFCBDict.ContainsKey(cloudfilepath))
                        {
                            CloudFileFCB fcb = mFCBDict[cloudfilepath];
                            if (fcb != null)
                            {
                                GTrace.TraceI("[h][grant]" + FilePath + ", container fcb:" + fcb.Permission);
                                return fcb.Permission;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // The false argument is passed through unchanged to the database layer; CreateFile
            // passes true for its own lookup.
            CloudFileInfo fi = FileSysDB.GetCloudFileInfo(cloudfilepath, false);
            // A path with no database record is granted full rights, which lets CreateFile go on
            // to create new items.
            if (fi == null)
            {
                GTrace.TraceW("[h][grant]" + FilePath + ", not found:" + mFullPermission);
                return mFullPermission;
            }
            // The stored Perms integer is cast bit for bit into AccessRight, so database values
            // must use the same bit layout as the enum.
            AccessRight perm = (AccessRight)fi.Perms;
            GTrace.TraceW("[h][grant]" + FilePath + ", db:" + perm + "," + fi.Perms);
            return perm;
        }

        /// <summary>
        /// Root and full rights currently hold the same four flags; they are kept separate so each
        /// can be changed on its own.
        /// </summary>
        private static AccessRight mRootPermission = AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE | AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST;
        private static AccessRight mFullPermission = AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE | AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST;

        /// <summary>
        /// Keys are normalized paths compared with OrdinalIgnoreCase, so "/A/b" and "/a/B" share
        /// one FCB. Both static field initializers run before the static constructor, which relies
        /// on this dictionary already existing.
        /// </summary>
        private static Dictionary<String, CloudFileFCB> mFCBDict = new Dictionary<String, CloudFileFCB>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seeds the table with an FCB for "/" that has no file info, so the root is treated as
        /// open before any handle exists.
        /// </summary>
        static CloudFileHandleMgr()
        {
            CloudFileFCB rootfcb = new CloudFileFCB("/", SMBLibrary.FileAttributes.Directory, null);
            mFCBDict.Add("/", rootfcb);
        }

        /// <summary>
        /// Resets the table to just the root FCB and then syncs the root folder listing. Any FCB
        /// still referenced by an open handle is dropped from the table by this reset.
        /// </summary>
        public static void Initialize()
        {
            lock (mFCBDict)
            {
                mFCBDict.Clear();
                CloudFileFCB rootfcb = new CloudFileFCB("/", SMBLibrary.FileAttributes.Directory, null);
                mFCBDict.Add("/", rootfcb);
            }

            // sync root folder
            List<CloudFileInfo> Contents = null;
            // The listing returned in Contents is not used here; only the sync side effect is
            // wanted.
            CloudFileSystem.SyncFolderList(out Contents,"/",false);
        }

        /// <summary>
        /// Opens or creates a path for an SMB request and returns a new CloudFileHandle in handle.
        /// A caller joins an existing FCB or gets a new one, and the write lock from
        /// CloudFileLockMgr is taken only when write access is requested. Each early return that
        /// has already added an FCB reference releases it first, so the reference count stays equal
        /// to the number of live handles.
        /// </summary>
        public static WOSRESULT CreateFile(out object handle, out SMBLibrary.FileStatus fileStatus, string path, AccessMask desiredAccess, SMBLibrary.FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            // Normalization must come first, because the FCB keys and the database lookups all use
            // the normalized form.
            path = NormalizePath(path);
            handle = null;
            fileStatus = FileStatus.FILE_OPENED;
            string ProcName = GetProcessName(securityContext.ProcessId);
            bool NewFile = false;

            // Both rights values start empty; permission is filled in by GetGrantedAccessRight
            // below.
            AccessRight requesiteaccess = AccessRight.GLAD_PERM_NONE;
            AccessRight permission = AccessRight.GLAD_PERM_NONE;
            // Append or write-data access counts as write. For example, FILE_APPEND_DATA alone
            // yields GLAD_PERM_WRITE.
            if (desiredAccess.HasFlag(AccessMask.GENERIC_WRITE) || desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_APPEND_DATA) || desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_WRITE_DATA))
            {
                requesiteaccess |= AccessRight.GLAD_PERM_WRITE;
            }
            if (desiredAccess.HasFlag(AccessMask.DELETE))
            {
                requesiteaccess |= AccessRight.GLAD_PERM_DELETE;
            }
            // Reading attributes alone also demands read rights, not just reading data.
            if (desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_READ_DATA) || desiredAccess.HasFlag(AccessMask.GENERIC_READ) || desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES))
            {
                requesiteaccess |= AccessRight.GLAD_PERM_READ;
            }
            // The folder decision comes from the Directory attribute bit only, not from
            // CreateOptions.FILE_DIRECTORY_FILE.
            permission = GetGrantedAccessRight(path, fileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory));
            // HasFlag needs every requested bit to be granted. For example, a READ|WRITE request
            // against READ|LIST rights is denied.
            if (!(permission.HasFlag(requesiteaccess)))
            {
                GTrace.TraceW("[h][create]" + path + "[denied]" + "[" + desiredAccess + "],[" + permission + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + securityContext.ProcessId + "],[" + ProcName + createOptions + "]");
                // A denial is also shown to the local user through a tray notification before the
                // result is returned.
                WebUICmdCenter.SysTrayNotify("Access Denied", path, true);
                return WOSRESULT.WR_ACCESS_DENINED;
            }
             

            // The table is checked and the reference added inside one lock, so the FCB cannot be
            // removed between finding it and taking the reference.
            CloudFileFCB fcb = null;
            // check if fcb already created
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(path))
                    {
                        fcb = mFCBDict[path];
                        if (fcb != null)
                            fcb.AddRef();
                    }
                }
                catch (Exception ex)
                {
                }
            }
            // The existing-FCB path: the reference taken above must be released on every failure
            // return below.
            if (fcb != null)
            {
                GTrace.TraceI("[h][create][fcbexits]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                // FILE_CREATE fails on an open FCB even if the database has no record yet. The
                // reference is released, and the entry is removed if that was the last reference.
                if (createDisposition == CreateDisposition.FILE_CREATE)
                {
                    GTrace.TraceE("[h][create][fcbexits]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                    fileStatus = FileStatus.FILE_EXISTS;
                    // Release and removal are done together under the lock so a concurrent
                    // CreateFile cannot pick up an FCB whose count has just reached zero.
                    lock (mFCBDict)
                        if (fcb.Release() == 0)
                            mFCBDict.Remove(path);
                    return new WOSRESULT(STATUS_NAME_COLLISION, "FCB already exists");
                }

                // Only write requests may need the file lock; read-only opens of an open FCB skip
                // it.
                if (requesiteaccess.HasFlag(AccessRight.GLAD_PERM_WRITE))
                {
                    // find reg to see if lock is required for write
                    GTrace.TraceI("[h][create]" + path + "[requestwrite][" + desiredAccess + "],[" + permission + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + securityContext.ProcessId + "],[" + ProcName + createOptions + "]");
                    // No lock is needed while the FCB is uploading or marked new, or for
                    // directories. Otherwise GrabFileLock runs last because of short-circuiting,
                    // and only its failure denies access.
                    if ((fcb.Uploading == 0) && (fcb.NewFile == 0) && (!fileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory)) && (!CloudFileLockMgr.GrabFileLock(path)))
                    {
                        GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess + "],[" + permission + "],[],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" + securityContext.ProcessId + "],[" + ProcName + "], lock failed");
                        // The lock failure undoes this call's reference before returning access
                        // denied.
                        lock (mFCBDict)
                            if (fcb.Release() == 0)
                                mFCBDict.Remove(path);
                        return WOSRESULT.WR_ACCESS_DENINED;
                    }
                }
                else
                    GTrace.TraceI("[h][create]" + path + "[requestread][" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + securityContext.ProcessId + "],[" + ProcName + createOptions + "]");

                // Open or create dispositions report FILE_OPENED here because the FCB proves the
                // item exists; only the overwrite dispositions report FILE_OVERWRITTEN.
                if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                    fileStatus = FileStatus.FILE_OVERWRITTEN;
                else
                    fileStatus = FileStatus.FILE_OPENED;
            }
            else
            {
                // no fcb, get file info
                GTrace.TraceI("[h][create][nofcb]" + path + "," + desiredAccess + "," + fileAttributes + "," + shareAccess + "," + createDisposition + "," + createOptions);
                // No FCB is open, so the database record decides whether the item exists.
                CloudFileInfo fi = FileSysDB.GetCloudFileInfo(path, true);
                if (fi != null)
                {
                    // A record marked as deleting is treated as absent in every case.
                    if (fi.Deleting != 0)
                    {
                        // Dispositions that may create drop the stale record so a new one can be
                        // written below. FILE_OPEN and FILE_OVERWRITE leave it and then fail as
                        // not found.
                        if (createDisposition == CreateDisposition.FILE_CREATE || createDisposition == CreateDisposition.FILE_OPEN_IF || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                            FileSysDB.DeleteFileItem(path);
                        fi = null;
                    }
                }

                if (fi == null)
                {
                    // Dispositions that need an existing item fail as not found, with
                    // FILE_DOES_NOT_EXIST reported.
                    if (createDisposition == CreateDisposition.FILE_OPEN || createDisposition == CreateDisposition.FILE_OVERWRITE)
                    {
                        GTrace.TraceI("[h][create][failed][nofcb][notfound]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                        fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
                        return new WOSRESULT(STATUS_NOT_FOUND, "File not found: failed to get file cloud info");   
                    }

                    // Disabled names, as judged by FileFilters, can never be created; this check
                    // is reached only for absent items.
                    if (FileFilters.IsDisabledFile(path))
                    {
                        GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" + securityContext.ProcessId + "],[" + ProcName + "], Disabled");
                        return new WOSRESULT(STATUS_FILE_DISABLED, "File disabled");
                    }
                }

                // An existing database record blocks FILE_CREATE in the same way an open FCB does.
                if (fi != null && createDisposition == CreateDisposition.FILE_CREATE)
                {
                    fileStatus = FileStatus.FILE_EXISTS;
                    return new WOSRESULT(STATUS_NAME_COLLISION, "File already exists");
                }

                // No FCB reference has been taken yet on this path, so these failure returns have
                // nothing to release.
                if (fi != null)
                {
                    if (requesiteaccess.HasFlag(AccessRight.GLAD_PERM_WRITE))
                    {
                        GTrace.TraceI("[h][create]" + path + "[requestwrite][" + desiredAccess + "],[" + permission + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + securityContext.ProcessId + "],[" + ProcName + createOptions + "][" + fi.Size + "," + fi.NewFile + "," + fi.Uploading + "]");
                        // Here the lock is skipped only when the record's Uploading equals exactly
                        // 1, or for directories; unlike the FCB branch, NewFile is not consulted.
                        if ((fi.Uploading != 1) && (!fileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory)) && (!CloudFileLockMgr.GrabFileLock(path)))
                        {
                            GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess + "],[" + permission + "],[],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" + securityContext.ProcessId + "],[" + ProcName + "], lock failed");
                            return WOSRESULT.WR_ACCESS_DENINED;
                        }
                    }
                    else
                        GTrace.TraceI("[h][create]" + path + "[requestread][" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + securityContext.ProcessId + "],[" + ProcName + createOptions + "]");
                }
                else
                    GTrace.TraceI("[h][create]" + path + "[newfile][" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + securityContext.ProcessId + "],[" + ProcName + createOptions + "]");

                // create FCB and add to map
                lock (mFCBDict)
                {
                    // The dictionary is checked again under a new lock because another thread may
                    // have added an FCB for this path since the first lookup.
                    try
                    {
                        if (mFCBDict.ContainsKey(path))
                        {
                            fcb = mFCBDict[path];
                            if (fcb != null)
                            {
                                // If another thread created the FCB in the meantime, FILE_CREATE
                                // loses the race and fails. No reference was added, so nothing is
                                // released.
                                if (createDisposition == CreateDisposition.FILE_CREATE)
                                {
                                    // race condition
                                    GTrace.TraceE("[h][create][failed][fcbexits][race]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                                    fileStatus = FileStatus.FILE_EXISTS;
                                    return new WOSRESULT(STATUS_NAME_COLLISION, "FCB already exists");
                                }
                                else
                                    fcb.AddRef();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // Only when no FCB exists is a new one built from the database record, which
                    // is null for new items, and tagged with the rights computed above.
                    if (fcb == null)
                    {
                        GTrace.TraceE("[h][create][nofcb][create]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                        // The FCB is built from the caller's attributes before the directory flag
                        // below is added from CreateOptions.
                        fcb = new CloudFileFCB(path, fileAttributes, fi);
                        fcb.Permission = permission;
                        mFCBDict[path] = fcb;
                    }
                }
                
                // A null record here means the item is new, so a database entry must be written
                // for it.
                if (fi == null)
                {
                    fileStatus = FileStatus.FILE_CREATED;
                    // FILE_DIRECTORY_FILE in the options makes the stored record a directory even
                    // when the Directory attribute was not passed.
                    if (createOptions.HasFlag(CreateOptions.FILE_DIRECTORY_FILE))
                        fileAttributes |= SMBLibrary.FileAttributes.Directory;
                    GTrace.TraceI("[h][create][new]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                    // Both creation and modify times are set to the current local time as FILETIME
                    // values, with FULL_PERMS as the stored rights.
                    FileSysDB.AddOrUpdateFileItem(path, "", (UInt64)DateTime.Now.ToFileTime(), (UInt64)DateTime.Now.ToFileTime(), (uint)fileAttributes, 0, 0, "", FULL_PERMS, null,false,false,1);
                    NewFile = true;
                }
                else
                {
                    GTrace.TraceI("[h][create][nofcb][existingcloud]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                    if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                        fileStatus = FileStatus.FILE_OVERWRITTEN;
                    else
                        fileStatus = FileStatus.FILE_OPENED;
                }
            }

            // create handle and register to fcb
            CloudFileHandle h = new CloudFileHandle(fcb, desiredAccess, shareAccess, securityContext, ProcName);

            // NewFile becomes true for any non-folder, non-temp FCB, so opening an existing file
            // also triggers LocalOpenFileMgr.OnFileCreated.
            if (!fcb.IsFolder && !fcb.TempFile)
                NewFile = true;

            // Registration happens on the FCB, which can still refuse the handle; the failure
            // branch then gives back this call's reference.
            WOSRESULT r = fcb.RegisterFileHandle(h);
            if (!r.Success)
            {
                GTrace.TraceE("[h][create][failed][reghandle]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" +
                    securityContext.ProcessId + "],[" + ProcName + "]," + r.mErrorCode + ", " + r.Reason);
                // The release and removal happen under the table lock, matching the other failure
                // paths, so the count and the table stay in step.
                lock (mFCBDict)
                {
                    // release the unused fcb
                    if (fcb.Release() == 0)
                    {
                        try
                        {
                            if (mFCBDict.ContainsKey(path))
                            {
                                mFCBDict.Remove(path);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                return r;
            }
            GTrace.TraceI("[h][create][succ]" + path + "," + h.HandleId + "," + fileStatus + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" +
                    securityContext.ProcessId + "],[" + ProcName + "]");
            // The handle is published only after registration succeeded; on every failure handle
            // stays null.
            handle = h;
            // This notification is sent only on success, after the handle is set.
            if (NewFile)
                LocalOpenFileMgr.OnFileCreated();
            return r;
        }

        /// <summary>
        /// Same flow as the SecurityContext overload, but the process name is given directly and
        /// the handle is built with a null security context. Changes to either overload's rules
        /// must be made in both.
        /// </summary>
        public static WOSRESULT CreateFile(out object handle, out SMBLibrary.FileStatus fileStatus, string path, AccessMask desiredAccess, SMBLibrary.FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, string ProcName)
        {
            path = NormalizePath(path);
            handle = null;
            fileStatus = FileStatus.FILE_OPENED;
            bool NewFile = false;

            AccessRight requesiteaccess = AccessRight.GLAD_PERM_NONE;
            AccessRight permission = AccessRight.GLAD_PERM_NONE;
            if (desiredAccess.HasFlag(AccessMask.GENERIC_WRITE) || desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_APPEND_DATA) || desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_WRITE_DATA))
            {
                requesiteaccess |= AccessRight.GLAD_PERM_WRITE;
            }
            if (desiredAccess.HasFlag(AccessMask.DELETE))
            {
                requesiteaccess |= AccessRight.GLAD_PERM_DELETE;
            }
            if (desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_READ_DATA) || desiredAccess.HasFlag(AccessMask.GENERIC_READ) || desiredAccess.HasFlag((AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES))
            {
                requesiteaccess |= AccessRight.GLAD_PERM_READ;
            }
            permission = GetGrantedAccessRight(path, fileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory));
            if (!(permission.HasFlag(requesiteaccess)))
            {
                GTrace.TraceW("[h][create]" + path + "[denied]" + "[" + desiredAccess + "],[" + permission + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + ProcName + createOptions + "]");
                WebUICmdCenter.SysTrayNotify("Access Denied", path, true);
                return WOSRESULT.WR_ACCESS_DENINED;
            }
            

            CloudFileFCB fcb = null;
            // check if fcb already created
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(path))
                    {
                        fcb = mFCBDict[path];
                        if (fcb != null)
                            fcb.AddRef();
                    }
                }
                catch (Exception ex)
                {
                }
            }
            if (fcb != null)
            {
                GTrace.TraceI("[h][create][fcbexits]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                if (createDisposition == CreateDisposition.FILE_CREATE)
                {
                    GTrace.TraceE("[h][create][fcbexits]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                    fileStatus = FileStatus.FILE_EXISTS;
                    lock (mFCBDict)
                        if (fcb.Release() == 0)
                            mFCBDict.Remove(path);
                    return new WOSRESULT(STATUS_NAME_COLLISION, "FCB already exists");
                }

                if (requesiteaccess.HasFlag(AccessRight.GLAD_PERM_WRITE))
                {
                    // find reg to see if lock is required for write
                    GTrace.TraceI("[h][create]" + path + "[requestwrite][" + desiredAccess + "],[" + permission + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + ProcName + createOptions + "]");
                    if ((fcb.Uploading == 0) && (fcb.NewFile == 0) && (!fileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory)) && (!CloudFileLockMgr.GrabFileLock(path)))
                    {
                        GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess + "],[" + permission + "],[],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" + ProcName + "], lock failed");
                        lock (mFCBDict)
                            if (fcb.Release() == 0)
                                mFCBDict.Remove(path);
                        return WOSRESULT.WR_ACCESS_DENINED;
                    }
                }
                else
                    GTrace.TraceI("[h][create]" + path + "[requestread][" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + ProcName + createOptions + "]");

                if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                    fileStatus = FileStatus.FILE_OVERWRITTEN;
                else
                    fileStatus = FileStatus.FILE_OPENED;
            }
            else
            {
                // no fcb, get file info
                GTrace.TraceI("[h][create][nofcb]" + path + "," + desiredAccess + "," + fileAttributes + "," + shareAccess + "," + createDisposition + "," + createOptions);
                CloudFileInfo fi = FileSysDB.GetCloudFileInfo(path, true);
                if (fi != null)
                {
                    if (fi.Deleting != 0)
                    {
                        if (createDisposition == CreateDisposition.FILE_CREATE || createDisposition == CreateDisposition.FILE_OPEN_IF || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                            FileSysDB.DeleteFileItem(path);
                        fi = null;
                    }
                }

                if (fi == null)
                {
                    if (createDisposition == CreateDisposition.FILE_OPEN || createDisposition == CreateDisposition.FILE_OVERWRITE)
                    {
                        GTrace.TraceI("[h][create][failed][nofcb][notfound]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                        fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
                        return new WOSRESULT(STATUS_NOT_FOUND, "File not found: failed to get file cloud info");   
                    }

                    if (FileFilters.IsDisabledFile(path))
                    {
                        GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" + ProcName + "], Disabled");
                        return new WOSRESULT(STATUS_FILE_DISABLED, "File disabled");
                    }
                }

                if (fi != null && createDisposition == CreateDisposition.FILE_CREATE)
                {
                    fileStatus = FileStatus.FILE_EXISTS;
                    return new WOSRESULT(STATUS_NAME_COLLISION, "File already exists");
                }

                if (fi != null)
                {
                    if (requesiteaccess.HasFlag(AccessRight.GLAD_PERM_WRITE))
                    {
                        GTrace.TraceI("[h][create]" + path + "[requestwrite][" + desiredAccess + "],[" + permission + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + ProcName + createOptions + "][" + fi.Size + "," + fi.NewFile + "," + fi.Uploading + "]");
                        if ((fi.Uploading != 1) && (!fileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory)) && (!CloudFileLockMgr.GrabFileLock(path)))
                        {
                            GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess + "],[" + permission + "],[],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" + ProcName + "], lock failed");
                            return WOSRESULT.WR_ACCESS_DENINED;
                        }
                    }
                    else
                        GTrace.TraceI("[h][create]" + path + "[requestread][" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + ProcName + createOptions + "]");
                }
                else
                    GTrace.TraceI("[h][create]" + path + "[newfile][" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + ProcName + createOptions + "]");

                // create FCB and add to map
                lock (mFCBDict)
                {
                    try
                    {
                        if (mFCBDict.ContainsKey(path))
                        {
                            fcb = mFCBDict[path];
                            if (fcb != null)
                            {
                                if (createDisposition == CreateDisposition.FILE_CREATE)
                                {
                                    // race condition
                                    GTrace.TraceE("[h][create][failed][fcbexits][race]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                                    fileStatus = FileStatus.FILE_EXISTS;
                                    return new WOSRESULT(STATUS_NAME_COLLISION, "FCB already exists");
                                }
                                else
                                    fcb.AddRef();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    if (fcb == null)
                    {
                        GTrace.TraceE("[h][create][nofcb][create]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                        fcb = new CloudFileFCB(path, fileAttributes, fi);
                        fcb.Permission = permission;
                        mFCBDict[path] = fcb;
                    }
                }

                if (fi == null)
                {
                    fileStatus = FileStatus.FILE_CREATED;
                    if (createOptions.HasFlag(CreateOptions.FILE_DIRECTORY_FILE))
                        fileAttributes |= SMBLibrary.FileAttributes.Directory;
                    GTrace.TraceI("[h][create][new]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                    FileSysDB.AddOrUpdateFileItem(path, "", (UInt64)DateTime.Now.ToFileTime(), (UInt64)DateTime.Now.ToFileTime(), (uint)fileAttributes, 0, 0, "", FULL_PERMS, null, false, false, 1);
                    NewFile = true;
                }
                else
                {
                    GTrace.TraceI("[h][create][nofcb][existingcloud]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "]");
                    if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                        fileStatus = FileStatus.FILE_OVERWRITTEN;
                    else
                        fileStatus = FileStatus.FILE_OPENED;
                }
            }

            // create handle and register to fcb
            CloudFileHandle h = new CloudFileHandle(fcb, desiredAccess, shareAccess, null, ProcName);

            // As in the other overload, any plain file that is not a temp file counts as new for
            // the notification below.
            if (!fcb.IsFolder && !fcb.TempFile)
                NewFile = true;

            WOSRESULT r = fcb.RegisterFileHandle(h);
            if (!r.Success)
            {
                GTrace.TraceE("[h][create][failed][reghandle]" + path + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" +
                    ProcName + "]," + r.mErrorCode+", "+r.Reason);
                lock (mFCBDict)
                {
                    // release the unused fcb
                    if (fcb.Release() == 0)
                    {
                        try
                        {
                            if (mFCBDict.ContainsKey(path))
                            {
                                mFCBDict.Remove(path);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                return r;
            }
            GTrace.TraceI("[h][create][succ]" + path + "," + h.HandleId + "," + fileStatus + ",[" + desiredAccess + "],[" + fileAttributes + "],[" + shareAccess + "],[" + createDisposition + "],[" + createOptions + "],[" +
                    ProcName + "]");
            handle = h;
            if (NewFile)
                LocalOpenFileMgr.OnFileCreated();
            return r;
        }
        /// <summary>
        /// Convenience open of an existing path with full sharing and FILE_OPEN. A missing path
        /// fails as not found rather than being created.
        /// </summary>
        public static WOSRESULT OpenExistingFile(out object handle, string path, bool ReadOnly, string ProcName)
        {
            handle = null;
            SMBLibrary.FileStatus fstat;
            // ReadOnly requests only GENERIC_READ, so no write rights are demanded and no file
            // lock is taken.
            if (ReadOnly)
                return CreateFile(out handle, out fstat, path, AccessMask.GENERIC_READ, SMBLibrary.FileAttributes.Normal, ShareAccess.Read|ShareAccess.Delete|ShareAccess.Write,
                    CreateDisposition.FILE_OPEN, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
            // Read/write requests GENERIC_WRITE, so the open may fail if the file lock cannot be
            // taken.
            return CreateFile(out handle, out fstat, path, AccessMask.GENERIC_READ|AccessMask.GENERIC_WRITE, SMBLibrary.FileAttributes.Normal, ShareAccess.Read | ShareAccess.Delete | ShareAccess.Write,
                CreateDisposition.FILE_OPEN, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
        }

        /// <summary>
        /// Convenience create with FILE_CREATE, so an existing record or an open FCB makes it fail
        /// with a name collision.
        /// </summary>
        public static WOSRESULT CreateNew(out object handle, string path, bool IsDir, string ProcName)
        {
            handle = null;
            SMBLibrary.FileStatus fstat;
            // IsDir is expressed only through the Directory attribute; no FILE_DIRECTORY_FILE
            // option is set.
            if (IsDir)
                return CreateFile(out handle, out fstat, path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, SMBLibrary.FileAttributes.Directory, ShareAccess.Read | ShareAccess.Delete | ShareAccess.Write,
                    CreateDisposition.FILE_CREATE, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
            return CreateFile(out handle, out fstat, path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, SMBLibrary.FileAttributes.Normal, ShareAccess.Read | ShareAccess.Delete | ShareAccess.Write,
                CreateDisposition.FILE_CREATE, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
        }

        /// <summary>
        /// Passes process details to the FCB that is open for dof.FilePath, if there is one. The
        /// path is used as given, so it must already be in normalized form to match a key.
        /// </summary>
        public static void SetFileOpenProcessInfo(DriveOpenFile dof)
        {
            lock (mFCBDict)
            {
                // Paths with no open FCB are ignored without error.
                if (!mFCBDict.ContainsKey(dof.FilePath))
                    return;
                try
                {
                    CloudFileFCB fcb=mFCBDict[dof.FilePath];
                    fcb.SetFileOpenProcessInfo(dof);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Closes one handle: deregisters it, drops its FCB reference, and removes the FCB from the
        /// table when the last reference goes. The handle is closed before the FCB, and both closes
        /// run outside the table lock.
        /// </summary>
        public static WOSRESULT CloseFileHandle(CloudFileHandle h)
        {
            // Null handles, and handles with no FCB, get STATUS_INVALID_HANDLE instead of an
            // exception.
            if (h == null)
            {
                GTrace.TraceI("[h][close]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            if (h.FCB == null)
            {
                GTrace.TraceI("[h][close]null fcb:" + h.HandleId + h.ProcInfo);
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null fcb");
            }
            CloudFileFCB fcb = null;
            // Deregistering and releasing under the same lock keeps a concurrent CreateFile from
            // joining an FCB that is about to be removed.
            lock(mFCBDict)
            {
                h.FCB.DeRegisterHandle(h);
                Int64 refcnt = h.FCB.Release();
                GTrace.TraceI("[h][close]" + h.CloudFilePath + "," + h.HandleId + "," + refcnt + h.ProcInfo);
                // Only the final release removes the table entry. The entry is keyed by the FCB's
                // current path, so FCBs renamed through Rename are found under their new key.
                if (refcnt == 0)
                {
                    try
                    {
                        GTrace.TraceI("[h][finalclose]" + h.CloudFilePath + "," + h.HandleId + "," + refcnt + h.ProcInfo);
                        mFCBDict.Remove(h.FCB.CloudFilePath);
                    }
                    catch (Exception ex)
                    {
                    }
                    // The FCB is remembered so it can be closed after the lock is released.
                    fcb = h.FCB;
                }
            }
            // Closing the handle first means the FCB is closed only after its last handle is
            // already closed.
            h.Close();
            if (fcb != null)
                fcb.Close();
            return new WOSRESULT(STATUS_SUCCESS,"");
        }

        /// <summary>
        /// Returns the file info held by the handle, after the same null-handle and null-FCB checks
        /// used by CloseFileHandle.
        /// </summary>
        public static WOSRESULT GetCloudFileInfo(out CloudFileInfo result, CloudFileHandle h)
        {
            result = null;
            if (h == null)
            {
                GTrace.TraceI("[h][fileinfo]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            if (h.FCB == null)
            {
                GTrace.TraceI("[h][fileinfo]null fcb:"+h.HandleId);
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null fcb" + h.ProcInfo);
            }
            // The handle's FileInfo object itself is returned in result.
            result = h.FileInfo;
            GTrace.TraceI("[h][fileinfo]" + h.CloudFilePath + "," + h.HandleId+h.ProcInfo+","+result.LastModifyTime);
            return new WOSRESULT(STATUS_SUCCESS, "");
        }

        /// <summary>
        /// Lists a folder's contents through the handle's FCB, so the listing comes from the shared
        /// FCB rather than the handle.
        /// </summary>
        public static WOSRESULT ListDir(out List<CloudFileInfo> Contents, CloudFileHandle h)
        {
            Contents = null;
            if (h == null)
            {
                GTrace.TraceI("[h][list]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            if (h.FCB == null)
            {
                GTrace.TraceI("[h][list]null fcb:" + h.HandleId);
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null fcb" + h.ProcInfo);
            }
            GTrace.TraceI("[h][list]" + h.CloudFilePath + "," + h.HandleId+h.ProcInfo);
            return h.FCB.ListDir(out Contents);
        }

        /// <summary>
        /// Validates only that the handle is not null, then leaves reading, offset and count rules
        /// to the handle.
        /// </summary>
        public static WOSRESULT ReadFile(out byte[] data, CloudFileHandle h, long offset, int maxCount)
        {
            data = null;
            if (h == null)
            {
                GTrace.TraceI("[h][read]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            GTrace.TraceI("[h][read]" + h.CloudFilePath + "," + h.HandleId + "," + offset + "," + maxCount+h.ProcInfo);
            return h.ReadFile(out data, offset, maxCount);
        }

        /// <summary>
        /// Like ReadFile, only a null handle is rejected here; data must not be null, because its
        /// length is logged before the write.
        /// </summary>
        public static WOSRESULT WriteFile(out int numberOfBytesWritten, CloudFileHandle h, long offset, byte[] data)
        {
            numberOfBytesWritten = 0;
            if (h == null)
            {
                GTrace.TraceI("[h][write]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            GTrace.TraceI("[h][write]" + h.CloudFilePath + "," + h.HandleId + "," +offset+ "," + data.Length+h.ProcInfo);
            return h.WriteFile(out numberOfBytesWritten, offset, data);
        }

        /// <summary>
        /// Renames through the handle and, on success, moves the FCB's table entry from the old
        /// path to the new one so later lookups find it.
        /// </summary>
        public static WOSRESULT Rename(CloudFileHandle h, string newname, bool ReplaceIfExists)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][rename]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            // The old path is read before the rename, because h.CloudFilePath holds the new path
            // afterwards.
            string oldcloudname = h.CloudFilePath;
            WOSRESULT r=h.Rename(newname, ReplaceIfExists);
            if (r.Success)
            {
                GTrace.TraceI("[h][rename]"+oldcloudname + "," + h.CloudFilePath + "," + ReplaceIfExists+h.ProcInfo);
                // Removal and insertion happen under one lock so no other call sees the FCB
                // missing from both keys.
                lock (mFCBDict)
                {
                    try
                    {
                        // Dictionary.Remove returns false instead of throwing for a missing key,
                        // so an absent old entry is silently ignored.
                        mFCBDict.Remove(oldcloudname);
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        // Add throws if a key already exists for the new path; the catch then
                        // keeps the existing entry, and this FCB stays out of the table.
                        mFCBDict.Add(h.CloudFilePath, h.FCB);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            else
            {
                GTrace.TraceI("[h][rename]" + oldcloudname + "," + newname + "," + ReplaceIfExists + ", failed:" + r.mErrorCode + "," + r.Reason + h.ProcInfo);
            }
            return r;
        }

        /// <summary>
        /// Only checks for a null handle, then passes the attribute and four timestamps to the
        /// handle unchanged.
        /// </summary>
        public static WOSRESULT SetFileBasicInfo(CloudFileHandle h, SMBLibrary.FileAttributes attr, DateTime CreateTime, DateTime ModifyTime, DateTime ChangeTime, DateTime AccessTime)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setbasic]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            return h.SetFileBasicInfo(attr, CreateTime, ModifyTime, ChangeTime, AccessTime);
        }

        /// <summary>
        /// Only checks for a null handle; the handle applies the new end-of-file offset.
        /// </summary>
        public static WOSRESULT SetEndOfFile(CloudFileHandle h, long offset)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setend]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            GTrace.TraceI("[h][setend]" + h.CloudFilePath + "," + offset+h.ProcInfo);
            return h.SetEndOfFile(offset);
        }

        /// <summary>
        /// Only checks for a null handle; the handle applies the new allocation size.
        /// </summary>
        public static WOSRESULT SetAllocationOfFile(CloudFileHandle h, long offset)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setalloc]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            GTrace.TraceI("[h][setalloc]" + h.CloudFilePath + "," + offset + h.ProcInfo);
            return h.SetAllocationOfFile(offset);
        }
        /// <summary>
        /// Only checks for a null handle; the handle records whether the file should be deleted on
        /// close.
        /// </summary>
        public static WOSRESULT SetPendingDelete(CloudFileHandle h, bool PendingDelete)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setdel]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            GTrace.TraceI("[h][setdel]" + h.CloudFilePath + "," + PendingDelete+h.ProcInfo);
            return h.SetPendingDelete(PendingDelete);
        }

        /// <summary>
        /// Registers a change watch through the handle. ioRequest stays null when the handle is
        /// null, and otherwise gets whatever the handle returns.
        /// </summary>
        public static WOSRESULT NotifyChange(out object ioRequest, CloudFileHandle h, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            ioRequest = null;
            if (h == null)
            {
                GTrace.TraceI("[h][NotifyChange]null handle");
                return new WOSRESULT(STATUS_INVALID_HANDLE, "null handle");
            }
            GTrace.TraceI("[h][NotifyChange]" + h.CloudFilePath + ", filter:" + completionFilter + ", subtree:" + watchTree + ", buffersize:" + outputBufferSize+h.ProcInfo);
            return h.NotifyChange(out ioRequest, completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted, context);
        }

        /// <summary>
        /// Builds a fresh CloudFileInfo from an open FCB, so callers see the FCB's current state
        /// instead of the database. The path is used as given and matched case-insensitively.
        /// </summary>
        public static WOSRESULT GetFileInfoFromFCB(out CloudFileInfo result, string fullPath)
        {
            CloudFileFCB fcb = null;
            result = null;
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(fullPath))
                    {
                        fcb = mFCBDict[fullPath];
                        if (fcb != null)
                        {
                            // A new object is filled by GetFCBInfo, so the caller never holds the
                            // FCB's own info instance.
                            result=new CloudFileInfo();
                            fcb.GetFCBInfo(result);
                            return WOSRESULT.WR_SUCCESS;
                        }
                    }
                }
                catch(Exception ex)
                {
                }
            }
            // Also returned when the lookup throws, because the exception is swallowed.
            return WOSRESULT.WR_NOT_FOUND;
        }

        /// <summary>
        /// A path counts as opened whenever any FCB is in the table for it. Because the root FCB is
        /// seeded at startup and by Initialize, "/" reports true without any handle open.
        /// </summary>
        public static bool IsFileOpened(string fullPath)
        {
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(fullPath))
                        return true;
                }
                catch (Exception ex)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Passes a new cache time to the open FCB for the path; paths with no FCB are ignored.
        /// </summary>
        public static void UpdateFCBCacheTime(string FullPath, DateTime NewCacheTime)
        {
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(FullPath))
                    {
                        CloudFileFCB fcb = mFCBDict[FullPath];
                        if (fcb != null)
                            fcb.UpdateCacheTime(NewCacheTime);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Clears the uploading flag on an open FCB once its directory is created. That flag is one
        /// of the conditions CreateFile checks to decide whether a write must take the file lock.
        /// </summary>
        public static void OnDirectoryCreated(string FullPath)
        {
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(FullPath))
                    {
                        CloudFileFCB fcb = mFCBDict[FullPath];
                        // Passing 0 matches the Uploading == 0 test in CreateFile's existing-FCB
                        // branch.
                        if (fcb != null)
                            fcb.UpdateUploadingFlag(0);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Builds a text dump of every FCB in the table for diagnostics, with a fixed message when
        /// the table is empty.
        /// </summary>
        public static string GetHandles()
        {
            StringBuilder sb = new StringBuilder();
            lock (mFCBDict)
            {
                try
                {
                    // Dictionary.Values is never null, so only the count check decides the fixed
                    // message.
                    if (mFCBDict.Values == null || mFCBDict.Values.Count==0)
                    {
                        return "No opening file";
                    }
                    foreach (CloudFileFCB fcb in mFCBDict.Values)
                    {
                        fcb.GetFCBString(sb);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the same constant name for every process id; callers use it only for logging and
        /// for the handle's ProcName.
        /// </summary>
        private static String GetProcessName(long ProcId)
        {
            return "xxx";
        }

        /// <summary>
        /// Puts a path into the form used as a table key: forward slashes, a leading "/", and no
        /// trailing "/" except for the root.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "/";
            // Backslashes become forward slashes first, so "a\b\" becomes "a/b/" before the prefix
            // and suffix rules run.
            string p = path.Replace("\\", "/");
            if (!p.StartsWith("/"))
                p = "/" + p;
            // Only one trailing slash is removed. For example, "a\b\" gives "/a/b", while "a//"
            // becomes "/a//" and then "/a/".
            if (p.EndsWith("/") && p != "/")
                p = p.Substring(0, p.Length - 1);
            return p;
        }
        /// <summary>
        /// Gives the enum's ToString text for the mask, which lists the set flag names when the
        /// enum has the Flags attribute.
        /// </summary>
        public static string GetAccessMaskString(AccessMask desiredAccess)
        {
            return desiredAccess.ToString();
        }
    }
}
