/*
 * Represents one open of a cloud-backed file or folder, holding per-open state (access and share
 * modes, security context, owner process, current position) and forwarding reads, writes, renames,
 * size and attribute changes to a shared CloudFileFCB. Each handle draws a process-wide increasing
 * id, and the constructor derives a pair of time markers from it. SetFileOpenProcessInfo later
 * matches an open-file record against one of those markers to learn which process owns the handle.
 * Every forwarding method returns an invalid-handle result when no FCB is attached, rather than
 * throwing. Directory change notifications use a subscriber created on the first NotifyChange and
 * released in Close.
 */
using System;

using SMBLibrary;

namespace PelleNex
{
	public class CloudFileHandle
	{
		/// <summary>
		/// With no FCB the path is null and the handle counts as a folder, so a handle from the
		/// parameterless constructor behaves like a folder.
		/// </summary>
		public string CloudFilePath { get { if (FCB == null) return null; else return FCB.CloudFilePath; } }
		public bool IsFolder { get { if (FCB == null) return true; else return FCB.IsFolder; } }
		/// <summary>
		/// SetTimeMakr fills both markers from the handle id. MarkFileTimeUnix is compared with an
		/// open-file record's serial number in SetFileOpenProcessInfo, and MarkFileTime is reported
		/// as the last access time in FileInfo.
		/// </summary>
		public long MarkFileTimeUnix = 0;
		public long MarkFileTime = 0;

		public long HandleId { get; set; }
		public UInt32 OwnerProcessId { get; set; }
		public string OwnerProcessName { get; set; }		
		public AccessMask DesiredAccessMask { get; set; }
		
		public ShareAccess FileShareAccess { get; set; }
		public SecurityContext SecContext { get; set; }

		public long FileAccessPosition { get; set; }
		public CloudFileFCB FCB { get; set; }
		/// <summary>
		/// Builds a new CloudFileInfo on every read, filled from the FCB when present, then
		/// overlays this handle's own position and time marker. Two handles on one FCB can
		/// therefore report different values.
		/// </summary>
		public CloudFileInfo FileInfo
		{
			get
			{
				CloudFileInfo info = new CloudFileInfo();
				if (FCB != null)
					FCB.GetFCBInfo(info);
				info.FileAccessPosition = FileAccessPosition;
				info.LastAccessTime = MarkFileTime;
				return info;
			}
		}

		public string ProcInfo
		{
			get
			{
				return string.Format("[{0}][{1}][{2}][{3}]", OwnerProcessId, OwnerProcessName, HandleId, MarkFileTimeUnix);
			}
		}


		/// <summary>
		/// Created on the first NotifyChange and reused by later calls on this handle; lock(this)
		/// guards its creation and its release in Close.
		/// </summary>
		DirectoryChangeSubscriber mDirChangeSubscriber = null;
		public CloudFileHandle()
		{
			FCB = null;
			FileAccessPosition = 0;
			OwnerProcessId = 0;
			OwnerProcessName = "xxxx";
			DesiredAccessMask = AccessMask.GENERIC_ALL;
			FileShareAccess = ShareAccess.None;
			SecContext = null;
			// The id must be set before SetTimeMakr, which derives the time markers from it.
			HandleId = GetHandleId();
			SetTimeMakr();
		}
		/// <summary>
		/// Set once a matching open-file record has been applied, so later records cannot replace
		/// the owner process.
		/// </summary>
		bool mProcChecked = false;

	  public CloudFileHandle(CloudFileFCB fcb, AccessMask desiredAccess, ShareAccess shareAccess,SecurityContext sc, string ProcessName)
		{
			FCB = fcb;
			FileAccessPosition = 0;
			OwnerProcessId = 0;
			OwnerProcessName = ProcessName;
			DesiredAccessMask = desiredAccess;
			FileShareAccess = shareAccess;
			SecContext = sc;
			HandleId = GetHandleId();
			SetTimeMakr();
		}
		void SetTimeMakr()
		{
			ClientOSEnv.GetTimeMarkerFromHandleId(HandleId, ref MarkFileTime, ref MarkFileTimeUnix);
		}

		/// <summary>
		/// Incremented under the lock before it is returned, so the first handle gets 0x100 and
		/// each later handle a larger id.
		/// </summary>
		static long mCurrentHandleId = 0xff;
		static object mHandleIDLock = new object();
		static long GetHandleId()
		{
			lock(mHandleIDLock)
			{
				mCurrentHandleId ++;
				return mCurrentHandleId;
			}
		}
		/// <summary>
		/// Takes the owner process from a record only for a regular, non-temporary file, only once,
		/// and only when the record's serial number equals MarkFileTimeUnix; any other record is
		/// ignored.
		/// </summary>
		public void SetFileOpenProcessInfo(DriveOpenFile dof)
		{
			if (FCB.IsFolder  || FCB.TempFile)
				return;
			if (mProcChecked)
				return;
			if (dof.FileSerialNumber != MarkFileTimeUnix)
				return;

			mProcChecked = true;
			OwnerProcessId = (UInt32)dof.ProcessId;
			OwnerProcessName = dof.ProcessName;
			GTrace.TraceI("[h][procinfo]" + this.CloudFilePath + ", " + OwnerProcessId + "," + OwnerProcessName);
		}
		public void Close()
		{
			lock (this)
			{
				if (mDirChangeSubscriber != null)
					DirectoryChangeSubscriber.CloseDirectoryChangeSubscriber(mDirChangeSubscriber);
			}
 
		}

	  public WOSRESULT ReadFile(out byte[] data, long offset, int maxCount)
		{
			data = null;

			if (FCB == null)
			{
				GTrace.TraceI("[h][readfile]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}

			// On success the position moves just past the returned bytes: offset 100 with 50 bytes
			// read gives 150. A failed read or null data leaves it unchanged.
			WOSRESULT wr = FCB.ReadFile(out data, offset, maxCount);
			if (wr.Success && data != null)
			{
				FileAccessPosition = offset + data.Length;
			}
			return wr;
		}
		public WOSRESULT WriteFile(out int numberOfBytesWritten, long offset, byte[] data)
		{
			numberOfBytesWritten = 0;

			if (FCB == null)
			{
				GTrace.TraceI("[h][writefile]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}

			WOSRESULT wr = FCB.WriteFile(out numberOfBytesWritten, offset, data);
			// A write of zero bytes leaves the position unchanged; otherwise offset 100 with 20
			// bytes written gives 120.
			if (wr.Success && numberOfBytesWritten != 0)
			{
				FileAccessPosition = offset + numberOfBytesWritten;
			}
			return wr;
		}
		public WOSRESULT Rename(string newname, bool ReplaceIfExists)
		{
			if (FCB == null)
			{
				GTrace.TraceI("[h][Rename]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}

			string newpath = newname;
			string oldpath = this.CloudFilePath;


			// The target path is looked up first, so an existing entry produces a name-collision
			// result unless ReplaceIfExists is set.
			CloudFileInfo ef =FileSysDB.GetCloudFileInfo(newpath, false);
			if (ef != null && !ReplaceIfExists)
				return new WOSRESULT(WOSRESULT.WR_CODE_NAME_COLLISION, "file already exists:" + newpath);

			WOSRESULT wr = FCB.Rename(newpath);

			// After a successful rename the database gets 1 for the old path and 0 for the new one
			// through UpdateItemDeleting.
			if (wr.Success)
			{
				FileSysDB.UpdateItemDeleting(oldpath, 1);
				FileSysDB.UpdateItemDeleting(newpath, 0);
			}
			return wr;
		}
		public WOSRESULT SetFileBasicInfo(SMBLibrary.FileAttributes attr,DateTime CreateTime,DateTime ModifyTime,
			DateTime ChangeTime,DateTime AccessTime)
		{
			if (FCB == null)
			{
				GTrace.TraceI("[h][SetFileBasicInfo]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}

			return FCB.SetFileBasicInfo(attr, CreateTime, ModifyTime, ChangeTime, AccessTime);
		}
		public WOSRESULT SetEndOfFile(long offset)
		{
			if (FCB == null)
			{
				GTrace.TraceI("[h][SetEndOfFile]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}

			return FCB.SetEndOfFile(offset);
		}
		public WOSRESULT SetAllocationOfFile(long offset)
		{
			if (FCB == null)
			{
				GTrace.TraceI("[h][setalloc]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}
			return FCB.SetAllocationOfFile(offset);
		}
		public WOSRESULT SetPendingDelete(bool PendingDelete)
		{
			if (FCB == null)
			{
				GTrace.TraceI("[h][setalloc]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}
			return FCB.SetPendingDelete(PendingDelete);
		}
		public WOSRESULT NotifyChange(out object ioRequest, NotifyChangeFilter completionFilter, bool watchTree,
			int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
		{
			ioRequest = null;

			if (FCB == null)
			{
				GTrace.TraceI("[h][NotifyChange]null fcb" + this.ProcInfo);
				return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null fcb");
			}

			// The subscriber is created once, using the first call's path, buffer size, filter and
			// tree flag. Later calls reuse it and only register a new request with their own
			// arguments.
			lock (this)
			{
				if (mDirChangeSubscriber == null)
					mDirChangeSubscriber = DirectoryChangeSubscriber.OpenDirectoryChangeSubscriber(this.CloudFilePath, outputBufferSize, completionFilter,watchTree);
			}
			NotifyChangeHandle ncr = mDirChangeSubscriber.ChangRequest(completionFilter, watchTree, outputBufferSize,
				onNotifyChangeCompleted, context);

			ioRequest = ncr;
			return WOSRESULT.WR_SUCCESS;
		}
	}
}
