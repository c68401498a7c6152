/*
 * Tracks one cloud file's distributed lock together with the local processes that have the file
 * open. AddOpenFile adds open-file records; VerifyLockFileObject drops those whose process no
 * longer exists, and ResetLockFileObject drops those whose process name is in a given set, all
 * synchronized on the list itself. Lock, Refresh and Unlock move LockStatus by calling the
 * distributed lock API. LockStaled and RefreshStaled tell a monitor when to release an unused lock
 * or renew a held one.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Diagnostics;

namespace PelleNex
{
	public class CloudFileLock
	{
		public string CloudFilePath { get; set; }
		public DateTime LastLocalRefreshTime { get; set; }

		public DateTime LastCloudRefreshTime { get; set; }
		public DateTime CreationTime { get; set; }

		public CloudFileLockStatus LockStatus { get; set; }
		public string LastLockFailedReason { get; set; }

		/// <summary>
		/// Stale only when no open-file records remain and the last local refresh is more than 10
		/// seconds old. A lock whose last record went 12 seconds ago is stale; one at 8 seconds is
		/// not.
		/// </summary>
		public bool LockStaled
		{
			get
			{
				lock(this.mOpenFiles)
				{
					if (this.mOpenFiles.Count > 0)
						return false;

					TimeSpan ts = DateTime.Now - this.LastLocalRefreshTime;

					if (ts.TotalSeconds > 10)
						return true;
					return false;
				}
			}
		}
		/// <summary>
		/// Always false while distributed locking is off. Otherwise it is true once the last call
		/// to the lock service is more than 10 seconds old.
		/// </summary>
		public bool RefreshStaled
		{
			get
			{
				if (!CloudFileLockMgr.LockEnanbled)
					return false;
				if ((DateTime.Now - this.LastCloudRefreshTime).TotalSeconds > 10)
					return true;
				return false;
			}
		}

		/// <summary>
		/// Holds at most one record per process id (see AddOpenFile). The list also serves as the
		/// lock object for every access to it.
		/// </summary>
		List<DriveOpenFile> mOpenFiles = new List<DriveOpenFile>();

		public CloudFileLock(string filepath)
		{
			this.CloudFilePath = filepath;
			this.LastLocalRefreshTime = DateTime.Now;
			this.LastCloudRefreshTime = DateTime.Now;
			this.CreationTime = DateTime.Now;
			this.LockStatus = CloudFileLockStatus.unknown;
		}
		
		public void GetString(StringBuilder sb)
		{
			
			sb.AppendLine(this.CloudFilePath);
			sb.AppendLine("Status:" + this.LockStatus);
			sb.AppendLine("Last seen lock process:" + CommonUtilsShared.GetRelativeTimeString(this.LastLocalRefreshTime));
			sb.AppendLine("Last lock refresh:" + CommonUtilsShared.GetRelativeTimeString(this.LastCloudRefreshTime));

			lock (this.mOpenFiles)
			{
				foreach (DriveOpenFile f in this.mOpenFiles)
				{
					sb.AppendLine("      [" + f.ProcessId + "]"  + f.ProcessName);
				}
			}
			sb.AppendLine("-------------------------------------------------");
		}
		/// <summary>
		/// Process.GetProcessById throws ArgumentException when no process has the id, so only that
		/// exception marks a record for removal; other errors are logged and the record is kept.
		/// Records are removed after the loop because the list cannot change while it is being
		/// enumerated.
		/// </summary>
		public void VerifyLockFileObject()
		{
			lock (this.mOpenFiles)
			{
				List<DriveOpenFile> removing = new List<DriveOpenFile>();

				foreach (DriveOpenFile f in this.mOpenFiles)
				{
					try
					{
						Process p = Process.GetProcessById(f.ProcessId);
						if (p != null)
						{
							GTrace.TraceI("[CloudLock][verify]" + this.CloudFilePath + "," + f.ProcessId + "," + f.ProcessName + ", runing");
						}
						
					}
					catch (ArgumentException ex)
					{
						GTrace.TraceE("[CloudLock][verify]" + this.CloudFilePath + "," + f.ProcessId + "," + f.ProcessName + ", not runing:" + ex.ToString());
						removing.Add(f);
					}
					catch (Exception ex)
					{
						GTrace.TraceE("[CloudLock][verify]" + this.CloudFilePath + "," + f.ProcessId + "," + f.ProcessName + "," + ex.ToString());
					}
				}

				foreach (DriveOpenFile f in removing)
				{
					GTrace.TraceI("[CloudLock][verify]" + this.CloudFilePath + "," + f.ProcessId + "," + f.ProcessName + ", removed");
					try
					{
						this.mOpenFiles.Remove(f);
					}
					catch (Exception)
					{
					}
				}
			}
		}
		/// <summary>
		/// Each removal also resets LastLocalRefreshTime, so LockStaled cannot become true until 10
		/// seconds after the reset.
		/// </summary>
		public void ResetLockFileObject(Dictionary<string, bool> ResetLockProcess)
		{
			lock (this.mOpenFiles)
			{
				List<DriveOpenFile> removing = new List<DriveOpenFile>();

				foreach (DriveOpenFile f in this.mOpenFiles)
				{
					if (ResetLockProcess.ContainsKey(f.ProcessName))
						removing.Add(f);
				}

				foreach (DriveOpenFile f in removing)
				{
					GTrace.TraceI("[CloudLock][reset]" + this.CloudFilePath + "," + f.ProcessId + "," + f.ProcessName + ", removed");
					this.LastLocalRefreshTime = DateTime.Now;
					try
					{
						this.mOpenFiles.Remove(f);
					}
					catch (Exception)
					{
					}
				}
			}
		}
		/// <summary>
		/// The refresh time is updated even when the process is already recorded, so a repeated
		/// open keeps the lock from going stale. No second record is added for the same process id.
		/// </summary>
		public void AddOpenFile(DriveOpenFile dof)
		{
			this.LastLocalRefreshTime = DateTime.Now;
			lock (this.mOpenFiles)
			{
				foreach (DriveOpenFile f in this.mOpenFiles)
				{
					if (f.ProcessId == dof.ProcessId)
					{
						GTrace.TraceE("[CloudLock][add]" + this.CloudFilePath + ", process alreayd exist:" + f.ProcessId + "," + f.ProcessName + "," + dof.ProcessName);
						return;
					}
				}

				GTrace.TraceE("[CloudLock][add]" + this.CloudFilePath + ", new:" + dof.ProcessId + "," + dof.ProcessName);
				this.mOpenFiles.Add(dof);

			}
		}
		
		/// <summary>
		/// After a failure or a lost lock, a retry within 15 seconds of the last service call
		/// returns failed_to_lock without contacting the service. At 10 seconds it fails fast; at
		/// 20 seconds it tries again.
		/// </summary>
		public CloudFileLockStatus Lock()
		{
			if (this.LockStatus == CloudFileLockStatus.locked)
				return this.LockStatus;

			if (this.LockStatus == CloudFileLockStatus.failed_to_lock || this.LockStatus == CloudFileLockStatus.lock_lost)
			{
				if ((DateTime.Now - this.LastCloudRefreshTime).TotalSeconds < 15)
				{
					GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", failed already");
					return CloudFileLockStatus.failed_to_lock;
				}
			}

			// LockFile stamps LastCloudRefreshTime before calling the service, and both the
			// 15-second back-off and RefreshStaled measure from that stamp.
			user.Result r= LockFile(false);
			if (r != null && r.Success)
			{
				GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed");
				this.LockStatus = CloudFileLockStatus.locked;
				WebUICmdCenter.SysTrayNotify("File is locked", CloudPath.GetRelName(this.CloudFilePath), true);
				return this.LockStatus;
			}
			else
			{
				// Any failure, including a null result, sets failed_to_lock. The stored reason
				// includes Context only when Context is non-empty.
				this.LockStatus = CloudFileLockStatus.failed_to_lock;
				if (r == null)
				{
					GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed failed");
					this.LastLockFailedReason = "Unknown";
				}
				else if (!string.IsNullOrEmpty(r.Context))
				{
					WebUICmdCenter.SysTrayNotify(CloudPath.GetRelName(this.CloudFilePath), "Locked by:" + r.Reason + " (" + r.Context + ")", true);
					this.LastLockFailedReason = r.Reason + "\n" + r.Context;
					GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed failed:" + r.Reason + "," + r.Context);
				}
				else
				{
					GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed failed:" + r.Reason);
					this.LastLockFailedReason = r.Reason;
				}
					
				return this.LockStatus;
			}

		}

		

		/// <summary>
		/// Renews only a held lock. A null result keeps the status locked and records an unknown
		/// reason. A failed result moves to lock_lost, and the reason is shown and stored only when
		/// it is not LOCK_BELONGS_TO_OTHER and Context is non-empty.
		/// </summary>
		public void Refresh()
		{
			user.Result r = null;

			if (this.LockStatus != CloudFileLockStatus.locked)
			{
				GTrace.TraceW("[CloudLock][refresh]" + this.CloudFilePath + ", skip:" + this.LockStatus);
				return;
			}

			r = LockFile(true);
			if (r != null && r.Success)
				return;

			if (r == null)
			{
				this.LastLockFailedReason = "Unknown";
			}
			else
			{
				this.LockStatus = CloudFileLockStatus.lock_lost;

				if (string.Compare(r.Reason,user.FAILED_REASON.LOCK_BELONGS_TO_OTHER.ToString(),true) == 0 || string.IsNullOrEmpty(r.Context))
				{
					WebUICmdCenter.SysTrayNotify("Lock Lost", CloudPath.GetRelName(this.CloudFilePath), true);
				}
				else
				{
					WebUICmdCenter.SysTrayNotify("Lock Lost", CloudPath.GetRelName(this.CloudFilePath) + "(" + r.Reason + ")", true);
					this.LastLockFailedReason = r.Reason;
				}
			}
		}
		/// <summary>
		/// Only a held lock is released. Resetting to unknown lets a later Lock call reach the
		/// service without the failure back-off.
		/// </summary>
		public void Unlock()
		{
			if (this.LockStatus != CloudFileLockStatus.locked)
				return;

			NamespaceAPIBase.XMLDistributedUnLockFileEx(this.CloudFilePath);

		   WebUICmdCenter.SysTrayNotify("File is unlocked", CloudPath.GetRelName(this.CloudFilePath), true);	
			this.LockStatus = CloudFileLockStatus.unknown;
		}

		user.Result LockFile(bool Refresh)
		{
			this.LastCloudRefreshTime = DateTime.Now;
			return NamespaceAPIBase.XMLDistributedLockFileEx(this.CloudFilePath, false, Refresh);
		}

		/// <summary>
		/// Queries the service without changing LockStatus and reports locked only for a successful
		/// result with a non-empty Reason.
		/// </summary>
		public bool IsLocked()
		{
			user.Result r = NamespaceAPIBase.XMLDistributedIsLockedFileEx(this.CloudFilePath);

			if (r != null && r.Success
				&& !string.IsNullOrEmpty(r.Reason))
			{
				return true;
			}

			return false;
		}
	}
}
