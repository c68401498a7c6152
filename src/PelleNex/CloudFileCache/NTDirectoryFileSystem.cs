/*
 * Bridges an SMB server's file-store interface onto a cloud-backed client file system. Each
 * SMBLibrary request is forwarded to ClientFileSystem, its WOSRESULT is turned into an NTStatus,
 * and the outcome is written to the audit or error trace. Incoming paths are put into Unicode Form
 * D, and names going back out are put into Form C. Directory listings are filtered and then shaped
 * by ConvertFromCloudFileInfo into the record type the client asked for. Single-name queries also
 * form a side channel: names ending ".fexa" or "~~~" return synthesized attributes, and names
 * containing "^^^" trigger web UI commands, throttled through one shared static timestamp.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SMBLibrary;

namespace PelleNex
{
    public class NTDirectoryFileSystem : INTFileStore
    {
        /// <summary>
        /// Static, so one timestamp is shared by every instance and every client connection. It
        /// records when an extension command was last accepted. It starts five minutes in the past
        /// so that the first command after startup passes the five-second check in
        /// HandleExtensionCmd.
        /// </summary>
        static DateTime mLastExtCmdTime = DateTime.Now.AddMinutes(-5);
        /// <summary>
        /// Holds no state of its own; every operation goes through the static ClientFileSystem,
        /// CloudFileHandleMgr and related helpers.
        /// </summary>
        public NTDirectoryFileSystem()
        {
        }

        #region Basic File I/O

        /// <summary>
        /// Opens or creates through ClientFileSystem, then applies two follow-up steps on the new
        /// handle: truncation and delete-on-close. Once the open itself has succeeded, the method
        /// answers STATUS_SUCCESS; the follow-up calls do not change the status returned.
        /// </summary>
        public NTStatus CreateFile(out object handle, out FileStatus fileStatus, string path, AccessMask desiredAccess, FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            // Decomposing to Form D first means precomposed and decomposed spellings of the same
            // name reach the store in one form. For example, "é" as U+00E9 and "e" followed by
            // U+0301 both become the two-character form.
            path = FromMacString(path); 
            WOSRESULT res = ClientFileSystem.CreateFile(out handle, out fileStatus, path, desiredAccess, fileAttributes, shareAccess, createDisposition, createOptions, securityContext);
            if (res.Success)
            {
                GTrace.AuditI("[SMB][CreteFile]" + CloudFileHandleMgr.NormalizePath(path) + "," + CloudFileHandleMgr.GetAccessMaskString(desiredAccess) + "," + fileAttributes +
                    "," + shareAccess + "," + createDisposition + "," + createOptions + ", Succeed:" + fileStatus);
                // Sets the length to 0 when the store reports FILE_OVERWRITTEN. It also does so
                // for a non-directory open that either created the file or used FILE_SUPERSEDE.
                // Example: FILE_OPEN on an existing file returns FILE_OPENED, so neither branch
                // matches and the content is kept. Example: FILE_CREATE with FILE_DIRECTORY_FILE
                // returns FILE_CREATED, but the directory flag skips truncation.
                if (fileStatus == FileStatus.FILE_OVERWRITTEN || ((fileStatus == FileStatus.FILE_CREATED || createDisposition == CreateDisposition.FILE_SUPERSEDE) && (createOptions & CreateOptions.FILE_DIRECTORY_FILE) == 0))
                    ClientFileSystem.SetEndOfFile(handle, 0);
                // Delete-on-close is mapped onto the same pending-delete flag that
                // FileDispositionInformation sets through SetFileInformation, and it is set right
                // after the open.
                if ((createOptions & CreateOptions.FILE_DELETE_ON_CLOSE) != 0)
                    ClientFileSystem.SetPendingDelete(handle, true);
                return NTStatus.STATUS_SUCCESS;
            }
            else
            {
                // On failure the store's own status code is passed back to the SMB client
                // unchanged, and the whole request is logged with the failure reason.
                GTrace.TraceE("[SMB][CreteFile]" + CloudFileHandleMgr.NormalizePath(path) + "," + CloudFileHandleMgr.GetAccessMaskString(desiredAccess) + "," + fileAttributes +
                    "," + shareAccess + "," + createDisposition + "," + createOptions + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }
        }

        /// <summary>
        /// The path is read before CloseFileHandle runs, so both the success and the failure log
        /// lines can still name the file.
        /// </summary>
        public NTStatus CloseFile(object handle)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            WOSRESULT res = ClientFileSystem.CloseFileHandle(handle);
            
            if (res.Success)
            {
                GTrace.AuditI("[SMB][CloseFile]" + path);
                return NTStatus.STATUS_SUCCESS;
            }
            else
            {
                GTrace.TraceE("[SMB][CloseFile]" + path + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }
        }

        /// <summary>
        /// Loads the CloudFileInfo for an open handle and clears Hidden and Archive unless the
        /// entry is a temp file. It then builds the SMB structure for the requested class. Classes
        /// in the not-implemented group return STATUS_NOT_IMPLEMENTED. Any class not listed at all
        /// throws UnsupportedInformationLevelException, which the caller of this interface
        /// receives.
        /// </summary>
        public NTStatus GetFileInformation(out SMBLibrary.FileInformation result, object handle, FileInformationClass informationClass)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            CloudFileInfo dInfo = null;
            result = null;
            WOSRESULT res = ClientFileSystem.GetCloudFileInfo(out dInfo, handle);

            if (!res.Success)
            {
                GTrace.TraceE("[SMB][GetFileInformation]" + path + "," + informationClass + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            // Temp files, as FileFilters judges them, keep their stored attributes; every other
            // entry loses Hidden and Archive. Example: 0x22 (Hidden 0x02 | Archive 0x20) becomes
            // 0x00. The same rule is repeated in QuerySingleDirectoryItem, GetFinderExetensionAttr
            // and QueryDirectory, so a change here should be made in all four places.
            if (FileFilters.IsTempFile(path, dInfo.IsFolder))
            {
            }
            else
            {
                dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Hidden;
                dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Archive;  
            }

            GTrace.AuditI("[SMB][GetFileInformation]" + path + "," + informationClass + ", IsFolder:" + dInfo.IsFolder + ", attr:" + dInfo.dwFileAttributes + ", FileSize:" + dInfo.Size + ", Pending Delete:" + dInfo.PendingDelete + ", Create Time:" + dInfo.DisplayCreateTime + ", LastModify:" + dInfo.DisplayModifyTime + ", AT:" + dInfo.DisplayChangeTime + ", AT:" + dInfo.DisplayAccessTime);
           
            // The attributes reported by this method are only ever Directory or Normal, chosen by
            // IsFolder, whatever other bits dInfo.dwFileAttributes holds.
            SMBLibrary.FileAttributes nAttr = SMBLibrary.FileAttributes.Directory;
            if (!dInfo.IsFolder)
                nAttr = SMBLibrary.FileAttributes.Normal;


            switch (informationClass)
            {
                case FileInformationClass.FileBasicInformation:
                    {
                        FileBasicInformation fi = new FileBasicInformation();
                        // Stored times are FILETIME tick counts; DateTime.FromFileTime turns them
                        // into local DateTime values. CreationTime and LastModifyTime are unsigned
                        // in CloudFileInfo and need the cast to long, while LastAccessTime and
                        // ChangeTime are passed as they are.
                        fi.CreationTime = new SetFileTime(DateTime.FromFileTime((long)dInfo.CreationTime));
                        fi.LastAccessTime = new SetFileTime(DateTime.FromFileTime(dInfo.LastAccessTime));
                        fi.LastWriteTime = new SetFileTime(DateTime.FromFileTime((long)dInfo.LastModifyTime));
                        fi.ChangeTime = new SetFileTime(DateTime.FromFileTime(dInfo.ChangeTime));

                        fi.FileAttributes = nAttr;
                        fi.Reserved = 0;
                        result = fi;
                        return NTStatus.STATUS_SUCCESS;
                    }
                case FileInformationClass.FileStandardInformation:
                    {
                        FileStandardInformation fsi = new FileStandardInformation();
                        // Allocation size and end-of-file are both taken straight from Size, with
                        // no rounding to a cluster. A 1500-byte file reports 1500 for both.
                        fsi.AllocationSize = (long)dInfo.Size;
                        fsi.EndOfFile = (long)dInfo.Size;
                        fsi.NumberOfLinks = 0;
                        fsi.DeletePending = dInfo.PendingDelete;
                        fsi.Directory = dInfo.IsFolder;
                        fsi.Reserved = 0;
                        result = fsi;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FileAccessInformation:
                    {
                        FileAccessInformation fai = new FileAccessInformation();
                        // Access is always reported as GENERIC_ALL, whatever access mask the
                        // handle was opened with.
                        fai.AccessFlags = AccessMask.GENERIC_ALL;
                        result = fai;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FilePositionInformation:
                    {
                        FilePositionInformation fpi = new FilePositionInformation();
                        // The position comes from the per-handle FileAccessPosition that the store
                        // keeps; it is not computed here.
                        fpi.CurrentByteOffset = dInfo.FileAccessPosition;
                        result = fpi;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FileAlignmentInformation:
                    {
                        FileAlignmentInformation fai = new FileAlignmentInformation();
                        fai.AlignmentRequirement = 0;
                        result = fai;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FileAllInformation:
                    {
                        // Fills every sub-structure from the same dInfo that the single-class
                        // cases use. The index number, EA size, mode and alignment get fixed
                        // values, and the name is the bare RecordName.
                        FileAllInformation fai = new FileAllInformation();
                        fai.BasicInformation = new FileBasicInformation();
                        FileBasicInformation FBI = fai.BasicInformation;
                        FBI.CreationTime = new SetFileTime( DateTime.FromFileTime( (long)dInfo.CreationTime ));
                        FBI.LastAccessTime = new SetFileTime( DateTime.FromFileTime( dInfo.LastAccessTime ));
                        FBI.LastWriteTime = new SetFileTime( DateTime.FromFileTime( (long)dInfo.LastModifyTime ));
                        FBI.ChangeTime = new SetFileTime( DateTime.FromFileTime( dInfo.ChangeTime ));

                        FBI.FileAttributes = nAttr;
                        FBI.Reserved = 0;

                        fai.StandardInformation = new FileStandardInformation();
                        FileStandardInformation FSI = fai.StandardInformation;
                        FSI.AllocationSize = (long)dInfo.Size ;
                        FSI.EndOfFile = (long)dInfo.Size ;
                        FSI.NumberOfLinks = 1;
                        FSI.DeletePending = dInfo.PendingDelete;
                        FSI.Directory = dInfo.IsFolder;
                        FSI.Reserved =0;


                        fai.InternalInformation = new FileInternalInformation();
                        FileInternalInformation FII = fai.InternalInformation;
                        FII.IndexNumber = 0;
                        
                        
                        fai.EaInformation = new FileEaInformation();
                        FileEaInformation FEI = fai.EaInformation;
                        FEI.EaSize = 0;
                        
                        
                        fai.AccessInformation = new FileAccessInformation();
                        FileAccessInformation FAI = fai.AccessInformation;
                        FAI.AccessFlags = AccessMask.GENERIC_ALL;

                        fai.PositionInformation = new FilePositionInformation();
                        FilePositionInformation FPI = fai.PositionInformation;
                        FPI.CurrentByteOffset = dInfo.FileAccessPosition;
                        
                        fai.ModeInformation = new FileModeInformation();
                        FileModeInformation FModI = fai.ModeInformation;
                        // FILE_NO_EA_KNOWLEDGE fits the EaSize of 0 reported just above.
                        FModI.FileMode = CreateOptions.FILE_NO_EA_KNOWLEDGE;

                        fai.AlignmentInformation = new FileAlignmentInformation();
                        FileAlignmentInformation FALI = fai.AlignmentInformation;
                        FALI.AlignmentRequirement = 0;

                        fai.NameInformation = new FileNameInformation();
                        FileNameInformation FNI = fai.NameInformation;
                        // RecordName is used as stored here; directory listings pass names through
                        // ToMacString in ConvertFromCloudFileInfo, but this path does not.
                        FNI.FileName = dInfo.RecordName;

                        result = fai;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FileAllocationInformation:
                    {
                        FileAllocationInformation fai = new FileAllocationInformation();
                        fai.AllocationSize = (long)dInfo.Size;
                        result = fai;
                        return NTStatus.STATUS_SUCCESS;
                    }
                case FileInformationClass.FileEndOfFileInformation:
                    {
                        FileEndOfFileInformation fei = new FileEndOfFileInformation();
                        fei.EndOfFile = (long)dInfo.Size;;
                        result = fei;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FileAlternateNameInformation:
                    {
                        FileAlternateNameInformation fai = new FileAlternateNameInformation();
                        fai.FileName = dInfo.RecordName;
                        result = fai;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileInformationClass.FileNetworkOpenInformation:
                    {
                        FileNetworkOpenInformation foi = new FileNetworkOpenInformation();
                        foi.CreationTime = new SetFileTime(DateTime.FromFileTime((long)dInfo.CreationTime));
                        foi.LastAccessTime = new SetFileTime(DateTime.FromFileTime(dInfo.LastAccessTime));
                        foi.LastWriteTime = new SetFileTime(DateTime.FromFileTime((long)dInfo.LastModifyTime));
                        foi.ChangeTime = new SetFileTime(DateTime.FromFileTime(dInfo.ChangeTime));
                        foi.AllocationSize = (long)dInfo.Size;
                        foi.EndOfFile = (long)dInfo.Size;
                        foi.FileAttributes = nAttr;
                        foi.Reserved = 0;

                        result = foi;
                        return NTStatus.STATUS_SUCCESS;
                    }

                // These classes are logged and answered with STATUS_NOT_IMPLEMENTED, so the client
                // receives a status instead of the exception thrown by the default branch.
                case FileInformationClass.FileInternalInformation:
                case FileInformationClass.FileEaInformation:
                case FileInformationClass.FileRenameInformation:
                case FileInformationClass.FileLinkInformation:
                case FileInformationClass.FileNamesInformation:
                case FileInformationClass.FileDispositionInformation:
                case FileInformationClass.FileFullEaInformation:
                case FileInformationClass.FileModeInformation:
                case FileInformationClass.FileStreamInformation:
                case FileInformationClass.FilePipeInformation:
                case FileInformationClass.FilePipeLocalInformation:
                case FileInformationClass.FilePipeRemoteInformation:
                case FileInformationClass.FileCompressionInformation:
                case FileInformationClass.FileAttributeTagInformation:
                case FileInformationClass.FileValidDataLengthInformation:
                case FileInformationClass.FileShortNameInformation:
                    GTrace.AuditI("[SMB][GetFileInformation][notsupport]" + informationClass + "," + path +","+ dInfo.IsFolder + ","+ dInfo.Size);
                    return NTStatus.STATUS_NOT_IMPLEMENTED;

                // Only classes that appear nowhere in this switch reach this point and throw.
                default:
                    throw new UnsupportedInformationLevelException();
            }
        }

        /// <summary>
        /// Joins the handle's container path and the requested name with exactly one slash.
        /// Example: "/docs" plus "a.txt" gives "/docs/a.txt", and "/" plus "a.txt" gives "/a.txt".
        /// Reserved name forms are routed to the special handlers before the normal lookup. On
        /// success the result list holds exactly one entry.
        /// </summary>
        NTStatus QuerySingleDirectoryItem(out List<QueryDirectoryFileInformation> result, object handle, string container, string fileName, FileInformationClass informationClass)
        {
            string FullPath = container;
            CloudFileInfo dInfo =null;

            // Only the name is decomposed to Form D here; the container comes from
            // GetFileHandlePath as it is.
            fileName = FromMacString(fileName); 
            result = null;
            
            if(container.EndsWith("/"))
                FullPath += fileName;
            else FullPath += "/" + fileName;
            // The suffix checks run before the "^^^" check, so a name such as "x^^^share.fexa"
            // goes to GetFinderExetensionAttr and runs no command.
            if (FullPath.EndsWith(".fexa") || FullPath.EndsWith("~~~"))
                return GetFinderExetensionAttr(out result, FullPath, informationClass);  
            else if (FullPath.Contains("^^^"))
                return HandleExtensionCmd(out result, FullPath, informationClass);

            WOSRESULT res = ClientFileSystem.GetFileInfo(out dInfo, FullPath);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][QuerySingleDirectoryItem]" + FullPath + ", failed:" + res.mErrorCode + "," + res.Reason);
                return res.StatusCode;
            }

            if (FileFilters.IsTempFile(FullPath, dInfo.IsFolder))
            {
            }
            else
            {
                dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Hidden;
                dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Archive;  
            }

            GTrace.AuditI("[SMB][QuerySingleDirectoryItem]" + FullPath + "," + dInfo.RecordName + ", isfolder:" + dInfo.IsFolder + ", fileSize:" + dInfo.Size + ", Attr:" + dInfo.dwFileAttributes+", LastModify:"+ dInfo.DisplayModifyTime+","+dInfo.LastAccessTime);
            result = new List<QueryDirectoryFileInformation>();
            result.Add(ConvertFromCloudFileInfo(dInfo, informationClass));
            return NTStatus.STATUS_SUCCESS;
        }

        NTStatus HandleExtensionCmd(out List<QueryDirectoryFileInformation> result, string FullPath, FileInformationClass informationClass)
        {
            string[] ss = FullPath.Split(new char[] { '^' });
            string szFile = ss[0];
            string szCmd = ss[ss.Length - 1];
            CloudFileInfo dInfo = null;
            result = null;

            WOSRESULT res = ClientFileSystem.GetFileInfo(out dInfo, szFile);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][HandleExtensionCmd]" + szFile + ", cmd:" + szCmd+", failed:"+res.mErrorCode+","+res.Reason);
                return res.StatusCode;
            }

            // Accepts at most one command per five seconds across all connections. Example: the
            // last accepted command was at 10:00:00 and a new one arrives at 10:00:03, 3 seconds
            // later, which is not more than 5, so it is skipped. The query still succeeds and
            // returns the file's entry. The timestamp is also updated when the command text
            // matches none of the branches below.
            if ((DateTime.Now - mLastExtCmdTime).TotalSeconds > 5)
            {
                mLastExtCmdTime = DateTime.Now;
                if (szCmd == "request")
                {
                    // Before the path is handed to the web UI, '#' becomes '|', '+' becomes ':'
                    // and '&' becomes '^'; for example "/x#y+z&w" becomes "/x|y:z^w". Every branch
                    // repeats the same mapping, so a change must be made in all of them.
                    WebUICmdCenter.AddWebUICmd("requestfile", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                }
                else if (szCmd == "forceRefresh")
                {
                    List<CloudFileInfo> fList = null;
                    // The folder sync runs synchronously inside the SMB query, so the client waits
                    // for it. Its result only decides which tray message is shown; the query
                    // itself still returns success.
                    res = CloudFileSystem.SyncFolderList(out fList, szFile, false); // sync one folder now
                    if (res.Success) WebUICmdCenter.SysTrayNotify("Refresh succeed", szFile, true);
                    else WebUICmdCenter.SysTrayNotify("failed", szFile, true);
                }
                else if (szCmd == "share")
                {
                    // Share and link each pick a folder or a file variant of the UI command from
                    // dInfo.IsFolder.
                    if(dInfo.IsFolder) WebUICmdCenter.AddWebUICmd("sharefolder", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    else WebUICmdCenter.AddWebUICmd("sharefile", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");

                }
                else if (szCmd == "link")
                {
                    if (dInfo.IsFolder) WebUICmdCenter.AddWebUICmd("linkfolder", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    else WebUICmdCenter.AddWebUICmd("linkfile", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                }
                else if (szCmd == "version")
                {
                    WebUICmdCenter.AddWebUICmd("manageversion", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "","");
                }
                else if (string.Compare(szCmd, "webApp", true) == 0)
                {
                    WebUICmdCenter.AddWebUICmd("openweb", szFile.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");           
                }                
            }

            GTrace.AuditI("[SMB][HandleExtensionCmd]" + szFile + ", cmd:" + szCmd);
            result = new List<QueryDirectoryFileInformation>();
            result.Add(ConvertFromCloudFileInfo(dInfo, informationClass));
            return NTStatus.STATUS_SUCCESS;
        }

        NTStatus GetFinderExetensionAttr(out List<QueryDirectoryFileInformation> result, string FullPath, FileInformationClass informationClass)
        {
            // Replace removes every ".fexa" in the path, not only the suffix. For names that end
            // in "~~~", nothing is removed unless the path also contains ".fexa".
            string NormalFile = FullPath.Replace(".fexa", "");
            CloudFileInfo dInfo = null;
            result = null;
            // A path containing "gladrootver" gets a synthesized record and is never looked up in
            // the store. Its size is fixed and its creation, access and modify times are set to
            // the current time.
            if (NormalFile.Contains("gladrootver"))
            {
                dInfo = new CloudFileInfo();
                dInfo.Size = 9900009;
                dInfo.dwFileAttributes = (uint)System.IO.FileAttributes.Normal;
                dInfo.CreationTime = (ulong)DateTime.Now.ToFileTime();
                // LastAccessTime is a signed long while CreationTime is unsigned, which is why the
                // value is cast before being copied across.
                dInfo.LastAccessTime = (long)dInfo.CreationTime;
                dInfo.LastModifyTime = dInfo.CreationTime;
                dInfo.RecordName = "gladrootver~~~";
            }
            else
            {
                WOSRESULT res = ClientFileSystem.GetFileInfo(out dInfo, NormalFile);
                if (!res.Success)
                {
                    GTrace.TraceE("[SMB][GetFinderExetensionAttr]" + FullPath + ", failed:" + res.mErrorCode + "," + res.Reason);
                    return res.StatusCode;
                }
                // The real size is replaced by a coded value: the base 9900000, plus 1 while
                // uploading, otherwise plus 2 when cached. Example: an uploading file gives
                // 9900001, a cached idle file gives 9900002, and neither gives 9900000. Uploading
                // takes precedence over cached.
                dInfo.Size = 9900000;
                if (dInfo.Uploading != 0) dInfo.Size += 1;// set local fexa
                else if (dInfo.State == FCBState.FCB_STATE_CACHED)
                    dInfo.Size += 2;

                if (dInfo.IsFolder)
                {
                    // Folders carry the same three states in their creation date instead: 1 June
                    // when neither applies, 2 June when uploading, 3 June when cached. The
                    // DateTime has Kind Unspecified, so ToFileTime treats it as local time;
                    // FromFileTime later gives back the same local date.
                    DateTime dt = new DateTime(1970, 6, 1);
                    if (dInfo.Uploading != 0) dt = new DateTime(1970, 6, 2);
                    else if (dInfo.State == FCBState.FCB_STATE_CACHED)
                        dt = new DateTime(1970, 6, 3);
                    dInfo.CreationTime = (ulong)dt.ToFileTime();
                    // The folder's name gets ".fexa" appended, so the entry returned matches the
                    // name that was queried rather than the plain folder name.
                    dInfo.RecordName += ".fexa";
                }

                if (FileFilters.IsTempFile(NormalFile, dInfo.IsFolder))
                {
                }
                else
                {
                    dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Hidden;
                    dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Archive;
                }
            }

            GTrace.AuditI("[SMB][GetFinderExetensionAttr]" + FullPath + ", isfolder:" + dInfo.IsFolder + ", attr:" + dInfo.dwFileAttributes + ", fileSize:" + dInfo.Size + ", LastModify:"+dInfo.DisplayModifyTime+","+dInfo.LastAccessTime);
            result = new List<QueryDirectoryFileInformation>();
            result.Add(ConvertFromCloudFileInfo(dInfo, informationClass));
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// A specific name, meaning neither null, empty nor "*", is answered by
        /// QuerySingleDirectoryItem. A pattern such as "*.txt" is not "*", so it is looked up as a
        /// literal name. Otherwise the whole directory is listed, filtered, and converted entry by
        /// entry.
        /// </summary>
        public NTStatus QueryDirectory(out List<QueryDirectoryFileInformation> result, object handle, string fileName, FileInformationClass informationClass)
        {
            string container = ClientFileSystem.GetFileHandlePath(handle);
            GTrace.AuditI("[SMB][QueryDirectory]"+container+","+fileName);
            if(!string.IsNullOrEmpty(fileName) && string.Compare(fileName, "*") !=0 )
                return QuerySingleDirectoryItem(out result, handle, container, fileName, informationClass);

            List<CloudFileInfo> fInfoList = null;
            result = null;

            // The listing comes from the handle itself, not from the container path string logged
            // above.
            WOSRESULT res = ClientFileSystem.ListDir(out fInfoList, handle);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][QueryDirectory]" + informationClass + "," + container + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            result = new List<QueryDirectoryFileInformation>();
            foreach (CloudFileInfo dInfo in fInfoList)
            {
                // Entries the store marks as being deleted are left out, so a deletion in progress
                // is not shown to clients.
                if (dInfo.Deleting != 0)
                {
                    GTrace.AuditI("[SMB][QueryDirectory][deleting]" + container + "," + fileName + "," + dInfo.RecordName + "," + dInfo.dwFileAttributes);
                    continue;
                }

                // With "*", every entry is kept; any other non-empty name keeps only the entry
                // whose RecordName matches it exactly, case-sensitively.
                if (!string.IsNullOrEmpty(fileName) )
                {
                    if (string.Compare(fileName, "*") == 0)
                    {
                    }
                    else if (string.Compare(fileName, dInfo.RecordName) != 0)
                    {
                        continue; 
                    }
                }

               
                // Two fixed record names are always left out of listings, compared
                // case-insensitively.
                if (string.Compare(dInfo.RecordName, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487", true) == 0)
                    continue;
                if (string.Compare(dInfo.RecordName, "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8", true) == 0)
                    continue;

                // Only in the root listing, meaning the container is exactly "/", are entries that
                // AttachedFolderMgr reports as attached folders hidden.
                if (string.Compare(container, "/") == 0 && AttachedFolderMgr.IsAttachedFolder(dInfo.RecordName))
                {
                    GTrace.TraceW("[SMB][QueryDirectory][excludeattached]" + container + "," + fileName + "," + dInfo.RecordName + "," + dInfo.dwFileAttributes);
                    continue;
                }

                if (FileFilters.IsTempFile(dInfo.RecordName, dInfo.IsFolder))
                {
                }
                else
                {
                    dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Hidden;
                    dInfo.dwFileAttributes &= ~(uint)System.IO.FileAttributes.Archive;
                }

                GTrace.AuditI("[SMB][QueryDirectory][add]" + container + "," + fileName + "," + dInfo.RecordName + "," + dInfo.dwFileAttributes);
                result.Add(ConvertFromCloudFileInfo(dInfo, informationClass));
            }

            GTrace.AuditI("[SMB][QueryDirectory][Result]" + container + "," + fileName + "," + result.Count);
            // An empty result, including one where every entry was filtered out, returns
            // STATUS_NO_SUCH_FILE instead of success with an empty list.
            if (result.Count == 0) return NTStatus.STATUS_NO_SUCH_FILE;

            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// On success the bytes are whatever the store returned, which may be fewer than maxCount.
        /// On failure data may or may not be set, so the log line handles both the null and the
        /// non-null case.
        /// </summary>
        public NTStatus ReadFile(out byte[] data, object handle, long offset, int maxCount)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            data = null;
            WOSRESULT res = ClientFileSystem.ReadFile(out data, handle, offset, maxCount);
            if (!res.Success)
            {
                if(data !=null)
                    GTrace.TraceE("[SMB][ReadFile]" + path + ", offset=" + offset + ", max=" + maxCount + ", read=" + data.Length + ", failed:" + res.StatusCode + "," + res.Reason);
                else GTrace.TraceE("[SMB][ReadFile]" + path + ", offset=" + offset + ", max=" + maxCount + ", read=null, failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][ReadFile]" + path + ", offset=" + offset + ", max=" + maxCount + ", read=" + data.Length);
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// numberOfBytesWritten is the count reported by the store, while the logs also record
        /// data.Length so the two can be compared.
        /// </summary>
        public NTStatus WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            numberOfBytesWritten = 0;
            WOSRESULT res = ClientFileSystem.WriteFile(out numberOfBytesWritten, handle, offset, data);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][WriteFile]" + path + ", offset=" + offset + ", length=" + data.Length + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][WriteFile]" + path + ", offset=" + offset + ", length=" + data.Length + ", written="+numberOfBytesWritten);
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Flushing only logs and reports success; no call reaches ClientFileSystem.
        /// </summary>
        public NTStatus FlushFileBuffers(object handle)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            GTrace.AuditI("[SMB][FlushFileBuffers]" + path);
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// No lock is recorded anywhere, so every lock request succeeds, overlapping ranges from
        /// different clients included.
        /// </summary>
        public NTStatus LockFile(object handle, long byteOffset, long length, bool exclusiveLock)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            GTrace.AuditI("[SMB][LockFile]" + path + "," + byteOffset + "," + length + "," + exclusiveLock);
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Likewise records nothing; an unlock succeeds even for a range that was never locked.
        /// </summary>
        public NTStatus UnlockFile(object handle, long byteOffset, long length)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            GTrace.AuditI("[SMB][UnlockFile]" + path + "," + byteOffset + "," + length);
            return NTStatus.STATUS_SUCCESS;
        }

        #endregion Basic File I/O


        /// <summary>
        /// The handle identifies the source; FilePath is used only in the log lines. The target is
        /// put through CloudFileHandleMgr.NormalizePath and then Form D, matching how CreateFile
        /// treats incoming paths.
        /// </summary>
        public NTStatus Rename(object handle, string FilePath, string newname, bool ReplaceIfExists)
        {
            string fullPath = FromMacString(CloudFileHandleMgr.NormalizePath(newname));

            WOSRESULT res = ClientFileSystem.Rename(handle, fullPath, ReplaceIfExists);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][rename]" + FilePath + "===>" + fullPath + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][rename]" + FilePath + "===>" + fullPath + "," + ReplaceIfExists + ", succeed");
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Fills in times the client left unset. Creation and last write default to the current
        /// time, while change and last access default to the resolved write time. Example: only
        /// LastWriteTime = T is given, so ct = now and mt = chgt = act = T. The attributes are
        /// passed on exactly as received.
        /// </summary>
        public NTStatus SetFileBasicInfo(object handle, string FilePath, FileBasicInformation fbi)
        {
            DateTime ct = DateTime.Now;
            DateTime mt = DateTime.Now;
            if (fbi.CreationTime.Time.HasValue)
                ct = fbi.CreationTime.Time.Value;
            if (fbi.LastWriteTime.Time.HasValue)
                mt = fbi.LastWriteTime.Time.Value;
            DateTime chgt = mt;
            DateTime act =mt;
            if (fbi.ChangeTime.Time.HasValue)
                chgt = fbi.ChangeTime.Time.Value;
            if (fbi.LastAccessTime.Time.HasValue)
                act = fbi.LastAccessTime.Time.Value;


            WOSRESULT res = ClientFileSystem.SetFileBasicInfo(handle, fbi.FileAttributes, ct,mt,chgt,act);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][setf][setfilebasicinfo]" + FilePath +"," +fbi.FileAttributes+", CTime:"+ct.ToLocalTime()+", MT:"+mt.ToLocalTime()+", CT:"+chgt.ToLocalTime()+", AT:"+act.ToLocalTime()+", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][setf][[setfilebasicinfo]" + FilePath + "," + fbi.FileAttributes + ", CTime:" + ct.ToLocalTime() + ", MT:" + mt.ToLocalTime() + ", CT:" + chgt.ToLocalTime() + ", AT:" + act.ToLocalTime() + ", succeed");
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// offset is the new file length in bytes; the store performs the truncation or extension.
        /// </summary>
        public NTStatus SetEndOfFile(object handle, string FilePath, long offset)
        {
            WOSRESULT res = ClientFileSystem.SetEndOfFile(handle, offset);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][setf][setend]" + FilePath + "," + offset + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][setf][setend]" + FilePath + "," + offset + ", succeed");
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// As with end-of-file, the new allocation size goes straight to the store.
        /// </summary>
        public NTStatus SetAllocationOfFile(object handle, string FilePath, long offset)
        {
            WOSRESULT res = ClientFileSystem.SetAllocationOfFile(handle, offset);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][setf][[setalloc]" + FilePath + "," + offset + ", failed" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][setf][[setalloc]" + FilePath + "," + offset + ", succeed");
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// PendingDelete can be set or cleared; CreateFile also sets it for FILE_DELETE_ON_CLOSE
        /// opens.
        /// </summary>
        public NTStatus SetPendingDelete(object handle, string FilePath, bool PendingDelete)
        {
            WOSRESULT res = ClientFileSystem.SetPendingDelete(handle, PendingDelete);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][setf][[setdelete]" + FilePath + "," + PendingDelete + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][setf][[setdelete]" + FilePath + "," + PendingDelete + ", succeed");
            return NTStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Dispatches on the declared class and checks that the object's runtime type matches it
        /// before casting. A mismatched type, an unknown class or a thrown exception is logged and
        /// answered with STATUS_INVALID_PARAMETER. Rename accepts only FileRenameInformationType2,
        /// so any other rename shape also ends as invalid parameter.
        /// </summary>
        public NTStatus SetFileInformation(object handle, FileInformation information)
        {
            string FilePath = ClientFileSystem.GetFileHandlePath(handle);
            try
            {
                switch (information.FileInformationClass)
                {
                    case FileInformationClass.FileAllocationInformation:
                        if (information is FileAllocationInformation)
                        {
                            FileAllocationInformation fai = (FileAllocationInformation)information;
                            return SetAllocationOfFile(handle, FilePath, fai.AllocationSize);
                        }
                        GTrace.TraceE("[SMB][setalloc]" + FilePath +"," +information.FileInformationClass+ ", bad data");
                        break;
                    case FileInformationClass.FileDispositionInformation:
                        if (information is FileDispositionInformation)
                        {
                            FileDispositionInformation fdi = (FileDispositionInformation)information;
                            return SetPendingDelete(handle, FilePath, fdi.DeletePending);
                        }
                        GTrace.TraceE("[SMB][setdelete]" + FilePath +"," + information.FileInformationClass+ ", bad data");
                        break;
                    case FileInformationClass.FileEndOfFileInformation:
                        if (information is FileEndOfFileInformation)
                        {
                            FileEndOfFileInformation feof = (FileEndOfFileInformation)information;
                            return SetEndOfFile(handle, FilePath, feof.EndOfFile);
                        }
                        GTrace.TraceE("[SMB][SetEndOfFile]" + FilePath + "," + information.FileInformationClass + ", bad data");
                        break;
                    case FileInformationClass.FileRenameInformation:
                        if (information is FileRenameInformationType2)
                        {
                            FileRenameInformationType2 rename = (FileRenameInformationType2)information;
                            return Rename(handle, FilePath, rename.FileName, rename.ReplaceIfExists);
                        }
                        GTrace.TraceE("[SMB][SetFileInformation]" + FilePath + "," + information.FileInformationClass + ", bad data");
                        break;
                    case FileInformationClass.FileBasicInformation:
                        if (information is FileBasicInformation)
                        {
                            FileBasicInformation fbi = (FileBasicInformation)information;
                            return SetFileBasicInfo(handle, FilePath, fbi);
                        }
                        GTrace.TraceE("[SMB][SetFileInformation]" + FilePath + "," + information.FileInformationClass + ", bad data");
                        break;
                    default:
                        GTrace.TraceE("[SMB][SetFileInformation]" + FilePath + "," + information.FileInformationClass + ", unkmown");
                        break;
                }
            }
            catch (Exception ext)
            {
                GTrace.TraceE("[SMB][SetFileInformation]" + FilePath + "," + information.FileInformationClass + ", ext:" + ext.ToString());
            }

            return NTStatus.STATUS_INVALID_PARAMETER;
        }

        /// <summary>
        /// Success returns STATUS_PENDING. The change is reported later through
        /// onNotifyChangeCompleted, and ioRequest is the token Cancel receives to withdraw the
        /// watch.
        /// </summary>
        public NTStatus NotifyChange(out object ioRequest, object handle, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            string path = ClientFileSystem.GetFileHandlePath(handle);
            ioRequest = null;
            WOSRESULT res = ClientFileSystem.NotifyChange(out ioRequest, handle, completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted, context);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][DirectoryChange]" + path + ", filter:" + completionFilter + ", tree:" + watchTree + ", buffersize:" + outputBufferSize + ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][DirectoryChange]" + path + ", filter:" + completionFilter + ", tree:" + watchTree + ", buffersize:" + outputBufferSize + ", succeed");
            return NTStatus.STATUS_PENDING;
        }

        public NTStatus Cancel(object ioRequest)
        {
            // The display string is taken before CancelRequest, so every log line, the failure
            // line included, can describe the request.
            string desSring = ClientFileSystem.GetRequestDisplayString(ioRequest);

            GTrace.TraceI("[SMB][Cancel]"+desSring);

            WOSRESULT res = ClientFileSystem.CancelRequest(ioRequest);
            if (!res.Success)
            {
                GTrace.TraceE("[SMB][Cancel]"+desSring+ ", failed:" + res.StatusCode + "," + res.Reason);
                return res.StatusCode;
            }

            GTrace.AuditI("[SMB][Cancel]"+desSring + ", succeed");
            return NTStatus.STATUS_SUCCESS;

        }



        #region Other file system operations

        /// <summary>
        /// Answers volume queries mostly with fixed values. The two size classes report units of
        /// 1024 sectors × 1024 bytes, which is 1 MiB, from DriveQuota and DriveUsed. Any class not
        /// handled is logged and throws UnsupportedInformationLevelException.
        /// </summary>
        public NTStatus GetFileSystemInformation(out FileSystemInformation result, FileSystemInformationClass informationClass)
        {
            switch (informationClass)
            {
                case FileSystemInformationClass.FileFsVolumeInformation:
                    {
                        GTrace.AuditI("[SMB][GetFileSystemInformation][volume]");
                        FileFsVolumeInformation vi = new FileFsVolumeInformation();
                        // The creation time and serial number are fixed constants, and the label
                        // comes from branding; none of them depend on the store.
                        vi.VolumeCreationTime = new DateTime(2020, 1, 1);
                        vi.VolumeSerialNumber = 123;
                        vi.VolumeLabel = BrandingMgrBase.DriveLabel;
                        vi.SupportsObjects = false;
                        vi.Reserved = 0;
                        result = vi;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileSystemInformationClass.FileFsSizeInformation:
                    {
                        FileFsSizeInformation fsi = new FileFsSizeInformation();
                        // Integer division drops any partial MiB. Example: a quota of 10737418240
                        // bytes gives 10240 units, and with 2684354560 used the available count is
                        // (10737418240 − 2684354560) / 1048576 = 7680.
                        fsi.TotalAllocationUnits = ClientFileSystem.DriveQuota / 1024/1024;
                        fsi.AvailableAllocationUnits = (ClientFileSystem.DriveQuota - ClientFileSystem.DriveUsed) / 1024/1024;
                        fsi.SectorsPerAllocationUnit = 1024;
                        fsi.BytesPerSector = 1024;
                        result = fsi;
                        GTrace.AuditI("[SMB][GetFileSystemInformation][size]" + fsi.TotalAllocationUnits+","+fsi.AvailableAllocationUnits);
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileSystemInformationClass.FileFsDeviceInformation:
                    {
                        GTrace.AuditI("[SMB][GetFileSystemInformation][device]");
                        FileFsDeviceInformation fdi = new FileFsDeviceInformation();
                        fdi.DeviceType = DeviceType.FileSystem;
                        fdi.Characteristics = DeviceCharacteristics.RemoteDevice;
                        result = fdi;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileSystemInformationClass.FileFsAttributeInformation:
                    {
                        GTrace.AuditI("[SMB][GetFileSystemInformation][filesys]") ;
                        FileFsAttributeInformation ai = new FileFsAttributeInformation();
                        // Zero advertises none of the optional file-system features, for example
                        // case-sensitive search or persistent ACLs.
                        ai.FileSystemAttributes =0;
                        ai.MaximumComponentNameLength = 65535;
                        ai.FileSystemName = "Cloud File System";
                        result = ai;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileSystemInformationClass.FileFsControlInformation:
                    {
                        GTrace.AuditI("[SMB][GetFileSystemInformation][fsctrl]");
                        FileFsControlInformation ci = new FileFsControlInformation();
                        ci.FreeSpaceStartFiltering = 0L;
                        // 1024*1024*1024 is 1073741824, which still fits in an int before it is
                        // assigned.
                        ci.FreeSpaceStopFiltering =1024*1024*1024;
                        ci.FreeSpaceThreshold =1024*1024*1024;
                        ci.DefaultQuotaLimit = 1024*1024*1024;
                        ci.DefaultQuotaThreshold = 1024*1024*1024;
                        ci.Padding = 0;
                        ci.FileSystemControlFlags = 0;
                        result = ci;
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileSystemInformationClass.FileFsFullSizeInformation:
                    {
                        GTrace.AuditI("[SMB][GetFileSystemInformation][fullsize]");
                        FileFsFullSizeInformation ffsi = new FileFsFullSizeInformation();
                        // Computed the same way as FileFsSizeInformation; the caller-available and
                        // actual-available counts are always equal here.
                        ffsi.TotalAllocationUnits = ClientFileSystem.DriveQuota / 1024 / 1024;
                        ffsi.CallerAvailableAllocationUnits = (ClientFileSystem.DriveQuota - ClientFileSystem.DriveUsed) / 1024 / 1024;
                        ffsi.ActualAvailableAllocationUnits = (ClientFileSystem.DriveQuota - ClientFileSystem.DriveUsed) / 1024 / 1024;
                        ffsi.SectorsPerAllocationUnit = 1024;
                        ffsi.BytesPerSector = 1024;
                        result = ffsi;
                        GTrace.TraceI("[SMB][GetFileSystemInformation][fullsize]" + ffsi.TotalAllocationUnits + "," + ffsi.CallerAvailableAllocationUnits);
                        return NTStatus.STATUS_SUCCESS;
                    }

                case FileSystemInformationClass.FileFsObjectIdInformation:
                    {
                      
                        FileFsObjectIdInformation foi = new FileFsObjectIdInformation();
                        GTrace.AuditI("[SMB][GetFileSystemInformation][objectid]"); 
                        // A fixed object ID built with the Guid(int, short, short, byte × 8)
                        // constructor; every query returns the same value.
                        foi.ObjectID = new Guid(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11);
                        result = foi;
                        return NTStatus.STATUS_SUCCESS;
                    }
                    
              
                case FileSystemInformationClass.FileFsSectorSizeInformation:
                {  
                    GTrace.AuditI("[SMB][GetFileSystemInformation][secsize]"); 
                    FileFsSectorSizeInformation si=new FileFsSectorSizeInformation();
                    si.LogicalBytesPerSector=1024;
                    si.PhysicalBytesPerSectorForAtomicity=1024;
                    si.PhysicalBytesPerSectorForPerformance=1024;
                    si.FileSystemEffectivePhysicalBytesPerSectorForAtomicity=1024;
                    si.Flags=0;
                    si.ByteOffsetForPartitionAlignment=0;
                    si.ByteOffsetForSectorAlignment=0;
                    result=si;
                    return NTStatus.STATUS_SUCCESS;
                }
            }

            // Reached only for classes that no case above handles; the error is logged before the
            // exception is thrown.
            GTrace.TraceE("[SMB][GetFileSystemInformation]" + informationClass);
            throw new UnsupportedInformationLevelException();
        }

        public NTStatus SetFileSystemInformation(FileSystemInformation information) 
        {
            GTrace.AuditI("[SMB][SetFileSystemInformation]");
            // Volume settings cannot be changed; the request is only logged.
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus GetSecurityInformation(out SecurityDescriptor result, object handle, SecurityInformation securityInformation)
        {
            GTrace.AuditI("[SMB][GetSecurityInformation]");
            result = null;
            // Security descriptors are neither read nor written, and result is null for the get
            // call.
            return NTStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public NTStatus SetSecurityInformation(object handle, SecurityInformation securityInformation, SecurityDescriptor securityDescriptor)
        {
            GTrace.TraceI("[SMB][SetSecurityInformation]");
            return NTStatus.STATUS_INVALID_DEVICE_REQUEST;
        }



        #endregion Other file system operations

        /// <summary>
        /// The listed FSCTL codes are acknowledged with success and no output. Every other code,
        /// including values that match no enum member, gets STATUS_NOT_SUPPORTED. input and
        /// maxOutputLength are never read.
        /// </summary>
        public NTStatus DeviceIOControl(object handle, uint ctlCode, byte[] input, out byte[] output, int maxOutputLength)
        {
            switch ((IoControlCode)ctlCode)
            {
                case IoControlCode.FSCTL_IS_PATHNAME_VALID:
                case IoControlCode.FSCTL_GET_COMPRESSION:
                case IoControlCode.FSCTL_GET_RETRIEVAL_POINTERS:
                case IoControlCode.FSCTL_SET_OBJECT_ID:
                case IoControlCode.FSCTL_GET_OBJECT_ID:
                case IoControlCode.FSCTL_DELETE_OBJECT_ID:
                case IoControlCode.FSCTL_SET_OBJECT_ID_EXTENDED:
                case IoControlCode.FSCTL_CREATE_OR_GET_OBJECT_ID:
                case IoControlCode.FSCTL_SET_SPARSE:
                case IoControlCode.FSCTL_READ_FILE_USN_DATA:
                case IoControlCode.FSCTL_QUERY_SPARING_INFO:
                case IoControlCode.FSCTL_QUERY_ON_DISK_VOLUME_INFO:
                case IoControlCode.FSCTL_SET_ZERO_ON_DEALLOCATION:
                case IoControlCode.FSCTL_QUERY_FILE_REGIONS:
                case IoControlCode.FSCTL_QUERY_ALLOCATED_RANGES:
                case IoControlCode.FSCTL_SET_ZERO_DATA:
                case IoControlCode.FSCTL_SET_DEFECT_MANAGEMENT:
                case IoControlCode.FSCTL_SET_COMPRESSION:
                    output = null;
                    return NTStatus.STATUS_SUCCESS;
            }
            output = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// Converts one CloudFileInfo into the directory record for the requested class. It first
        /// rewrites dInfo.RecordName to Form C in place, so the caller's object changes too;
        /// applying Form C twice yields the same string. ChangeTime is taken from LastModifyTime
        /// here. Attributes are cast bit for bit, and unknown classes fall back to a names-only
        /// record.
        /// </summary>
        private QueryDirectoryFileInformation ConvertFromCloudFileInfo(CloudFileInfo dInfo, FileInformationClass informationClass)
        {
            dInfo.RecordName = ToMacString(dInfo.RecordName); 
            GTrace.TraceI("[SMB][convert]" + dInfo.RecordName + "," + dInfo.Size+", attr:"+dInfo.dwFileAttributes);
            switch (informationClass)
            {
                case FileInformationClass.FileDirectoryInformation:
                    {
                        FileDirectoryInformation di = new FileDirectoryInformation();
                        di.CreationTime = DateTime.FromFileTime((long)dInfo.CreationTime);
                        di.LastAccessTime = DateTime.FromFileTime(dInfo.LastAccessTime);
                        di.LastWriteTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        di.ChangeTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        di.EndOfFile = (long)dInfo.Size;
                        di.AllocationSize = (long)dInfo.Size;
                        di.FileAttributes = (SMBLibrary.FileAttributes)dInfo.dwFileAttributes;
                        di.FileName = dInfo.RecordName;

                        return di;
                    }

                case FileInformationClass.FileFullDirectoryInformation:
                    {
                        FileFullDirectoryInformation fdi = new FileFullDirectoryInformation();

                        fdi.CreationTime = DateTime.FromFileTime((long)dInfo.CreationTime);
                        fdi.LastAccessTime = DateTime.FromFileTime(dInfo.LastAccessTime);
                        fdi.LastWriteTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.ChangeTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.EndOfFile = (long)dInfo.Size;
                        fdi.AllocationSize = (long)dInfo.Size;
                        fdi.FileAttributes = (SMBLibrary.FileAttributes)dInfo.dwFileAttributes;
                        fdi.EaSize = 0;
                        fdi.FileName = dInfo.RecordName;

                        return fdi;
                    }

                case FileInformationClass.FileBothDirectoryInformation:
                    {
                        FileBothDirectoryInformation fdi = new FileBothDirectoryInformation();
                        fdi.CreationTime = DateTime.FromFileTime((long)dInfo.CreationTime);
                        fdi.LastAccessTime = DateTime.FromFileTime(dInfo.LastAccessTime);
                        fdi.LastWriteTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.ChangeTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.EndOfFile = (long)dInfo.Size;
                        fdi.AllocationSize = (long)dInfo.Size;
                        fdi.FileAttributes = (SMBLibrary.FileAttributes)dInfo.dwFileAttributes;
                        fdi.EaSize = 0;
                        // The short name is the whole name when it is at most 12 characters, with
                        // no 8.3 conversion. "REPORT.TXT" (10 characters) is used as it is, "a
                        // b.txt" keeps its space, and "Quarterly Report.docx" gives an empty
                        // string.
                        fdi.ShortName = dInfo.RecordName.Length <= 12 ? dInfo.RecordName : String.Empty;
                        fdi.FileName = dInfo.RecordName;
                        return fdi;
                    }

                case FileInformationClass.FileNamesInformation:
                    {
                        FileNamesInformation fdi = new FileNamesInformation();
                        fdi.FileName = dInfo.RecordName;
                        return fdi;
                    }

                case FileInformationClass.FileIdBothDirectoryInformation:
                    {
                        FileIdBothDirectoryInformation fdi = new FileIdBothDirectoryInformation();
                        fdi.CreationTime = DateTime.FromFileTime((long)dInfo.CreationTime);
                        fdi.LastAccessTime = DateTime.FromFileTime(dInfo.LastAccessTime);
                        fdi.LastWriteTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.ChangeTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.EndOfFile = (long)dInfo.Size;
                        fdi.AllocationSize = (long)dInfo.Size;
                        fdi.FileAttributes = (SMBLibrary.FileAttributes)dInfo.dwFileAttributes;
                        fdi.EaSize = 0;
                        fdi.Reserved1 = 0;
                        fdi.Reserved2 = 0;
                        fdi.ShortName = dInfo.RecordName.Length <= 12 ? dInfo.RecordName : String.Empty;
                        fdi.FileName = dInfo.RecordName;
                        // Every entry gets FileId 123, whereas the full-directory variant below
                        // uses 0.
                        fdi.FileId = 123;
                        return fdi;
                    }

                case FileInformationClass.FileIdFullDirectoryInformation:
                    {
                        FileIdFullDirectoryInformation fdi = new FileIdFullDirectoryInformation();

                        fdi.CreationTime = DateTime.FromFileTime((long)dInfo.CreationTime);
                        fdi.LastAccessTime = DateTime.FromFileTime(dInfo.LastAccessTime);
                        fdi.LastWriteTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.ChangeTime = DateTime.FromFileTime((long)dInfo.LastModifyTime);
                        fdi.EndOfFile = (long)dInfo.Size;
                        fdi.AllocationSize = (long)dInfo.Size;
                        fdi.FileAttributes = (SMBLibrary.FileAttributes)dInfo.dwFileAttributes;
                        fdi.EaSize = 0;
                        fdi.FileName = dInfo.RecordName;
                        fdi.FileId = 0;
                        fdi.EaSize = 0;
                        return fdi;
                    }
                default:
                    {
                        FileNamesInformation fdi = new FileNamesInformation();
                        fdi.FileName = dInfo.RecordName;
                        return fdi;
                    }
            }
        }

        
        /// <summary>
        /// Form C composes, so for example "e" followed by U+0301 becomes the single character "é".
        /// It is applied to names returned to clients.
        /// </summary>
        private string ToMacString(string s)
        {
            return s.Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Form D decomposes, the reverse of ToMacString, and is applied to paths and names coming
        /// in from clients.
        /// </summary>
        private string FromMacString(string s)
        {
            return s.Normalize(NormalizationForm.FormD);
        }

        /// <summary>
        /// BitConverter produces "0A-FF" for {0x0A, 0xFF}; removing the dashes gives "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// Treats each char as one byte of UTF-8, drops zero bytes, and decodes the rest as UTF-8.
        /// Example: "Ã©", which is U+00C3 and U+00A9, becomes bytes C3 A9 and then "é". A char
        /// above U+00FF keeps only its low byte.
        /// </summary>
        public static string Utf8ToUtf16(string utf8String)
        {
            // Storage for the UTF16 string
            List<byte> utf16Bytes = new List<byte>(utf8String.Length);
            
            // Check every char if it is stored with UTF8 inside UTF16
            foreach (char item in utf8String)
            {
                // The cast keeps the low 8 bits in the default unchecked context; for example,
                // U+0141 becomes 0x41.
                var utf8Byte = (byte)item;
                if (utf8Byte > 0)
                {
                    utf16Bytes.Add(utf8Byte);
                }
            }


             // Logs the collected bytes as hex together with the input length and the byte count,
             // so dropped zero bytes show up as a gap between the two numbers.
             GTrace.TraceI("[UTF8][orign]"+ByteArrayToString(utf16Bytes.ToArray())+ ","+utf8String.Length+","+utf16Bytes.Count );  
            // Convert utf16Bytes from UTF8 to UTF16
            return Encoding.UTF8.GetString(utf16Bytes.ToArray());
        }
    }
}
