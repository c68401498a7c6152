/*
 * Coordinates distributed locks for files that listed local applications have open. Start creates
 * a single static manager and registers a text dump of the locks at /clientfs/locks; Stop removes
 * both. OnOpenFiles applies snapshots of locally open files, keeping one CloudFileLock per path
 * and trying to lock new or unlocked entries, while GrabLock requests a lock for a path on demand.
 * A background thread wakes every 10 seconds to drop dead processes, release and forget entries
 * with no remaining opens, and renew held locks that are due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelleNex
{
	public class CloudFileLockMgr
	{
		// static methods
		static CloudFileLockMgr mCFLockMgr = null;
		/// <summary>
		/// Must run before OnLocalOpenFiles, LockedFileList or LockEnanbled, which use the manager
		/// directly. GrabFileLock and GetCurrentLockString instead treat a missing manager as
		/// nothing to lock.
		/// </summary>
		public static void Start()
		{
			mCFLockMgr = new CloudFileLockMgr();

			LocalWebServer.AddRequestHandler("/clientfs/locks", new HttpRequestHandler(HandleGetLocks));
		}
		public static void Stop()
		{
			LocalWebServer.RemoveRequestHandler("/clientfs/locks");
			if (mCFLockMgr != null)
			{
				mCFLockMgr.StopMonitor();
				mCFLockMgr = null;
			}
		}
		public static void OnLocalOpenFiles(List<DriveOpenFile> opens)
		{
			mCFLockMgr.OnOpenFiles(opens);
		}
		/// <summary>
		/// Temporary and checked-out files count as lockable without taking any lock, and so does
		/// every file while the manager is not running.
		/// </summary>
		public static bool GrabFileLock(string FilePath)
		{
			if (FileFilters.IsTempFile(FilePath, false) || PendingCheckInMgr.isCheckedOut(FilePath))
			{
				GTrace.TraceI("[CloudLock][grab]" + FilePath + ", temp file");
				return true;
			}

			if (mCFLockMgr == null)
				return true;
			return mCFLockMgr.GrabLock(FilePath);
		}
		public static  List<CloudFileLock> LockedFileList
		{
			get { return mCFLockMgr.GetLockedFileList(); }
		}
		private static void HandleGetLocks(System.Net.HttpListenerContext context)
		{
			string lockstatus = GetCurrentLockString();
			LocalWebServer.OutputToResponse(context, "text/log", lockstatus);
		}
		public static string GetCurrentLockString()
		{
			if (mCFLockMgr == null)
				return "";
			return mCFLockMgr.GetLockString();
		}
		// instance methods
		Dictionary<string, bool> mLockProcess = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Entries keyed by path and compared case-insensitively. The dictionary is also the object
		/// locked around every access to it.
		/// </summary>
		Dictionary<string, CloudFileLock> mLocks = new Dictionary<string, CloudFileLock>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Records for these process names are cleared from every entry at the start of each
		/// OnOpenFiles call. Those processes stay attached only if they appear in the new snapshot.
		/// </summary>
		Dictionary<string, bool> mResetLockProcess = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

		System.Threading.Thread mWorkerThread = null;
		System.Threading.EventWaitHandle mNotifyEvent = null;
		bool mEnd = false;
		/// <summary>
		/// Read once at construction. When false, entries are still tracked but no lock is ever
		/// requested from the service.
		/// </summary>
		bool mEnableDisLocking = true;

		/// <summary>
		/// With no configured list, a fixed set of default application names is used. A configured
		/// value is split on ';' and trimmed, and blank names are skipped; a duplicate makes Add
		/// throw, and that exception is swallowed. The worker thread starts only after both name
		/// tables are filled.
		/// </summary>
		public CloudFileLockMgr()
		{
			mEnableDisLocking = WOSSettings.GetBoolean("EnableDistributedLocking", true);
			string procs = WOSSettings.GetString("MacLockProcess");
			if (string.IsNullOrEmpty(procs))
			{
				GTrace.TraceI("[CloudLock]no configured lock process");
				mLockProcess.Add("Pages", true);
				mLockProcess.Add("Microsoft Word", true);
				mLockProcess.Add("microsoft excel", true);
				mLockProcess.Add("microsoft powerpoint", true);
				mLockProcess.Add("textedit", true);
			}
			else
			{
				GTrace.TraceI("[CloudLock]configured lock process:" + procs);
				string[] procarray = procs.Split(new char[] { ';' });
				foreach (string p in procarray)
				{
					try
					{
						string value = p.Trim();

						if (string.IsNullOrEmpty(value))
						{
							continue;
						}
						GTrace.TraceI("[CloudLock][add]" + value);
						mLockProcess.Add(value, true);
					}
					catch (Exception)
					{

					}
				}
			}

			mResetLockProcess.Add("Microsoft Word", true);
			mResetLockProcess.Add("microsoft excel", true);
			mResetLockProcess.Add("microsoft powerpoint", true);


			// Auto-reset event that StopMonitor sets to wake the worker before its 10-second wait
			// ends.
			mNotifyEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, null);
			System.Threading.ThreadStart run = new System.Threading.ThreadStart(MonitorFunc);
			mWorkerThread = new System.Threading.Thread(run);
			mWorkerThread.Start();
		}

		/// <summary>
		/// Under the mLocks lock each pass drops dead processes and sorts every entry as lock-stale
		/// (removed from the table) or refresh-stale; no entry goes into both lists. The unlock and
		/// refresh calls run after the lock is released, so service latency does not hold up
		/// OnOpenFiles or GrabLock.
		/// </summary>
		void MonitorFunc()
		{
			while (!mEnd)
			{
				if (mNotifyEvent.WaitOne(10 * 1000))
				{
					if (mEnd)
						return;

					try
					{
						System.Threading.Thread.Sleep(100);
					}
					catch (Exception )
					{
					}
				}

				List<CloudFileLock> LockStaled = new List<CloudFileLock>();
				List<CloudFileLock> RefreshStaled = new List<CloudFileLock>();

				lock (this.mLocks)
				{
					foreach (CloudFileLock cl in this.mLocks.Values)
					{
						cl.VerifyLockFileObject();

						if (cl.LockStaled)
							LockStaled.Add(cl);
						else if (cl.RefreshStaled)
							RefreshStaled.Add(cl);
					}

					foreach (CloudFileLock cl in LockStaled)
					{
						GTrace.TraceW("[CloudLock][Unlock]" + cl.CloudFilePath);

						try
						{
							this.mLocks.Remove(cl.CloudFilePath);
						}
						catch (Exception )
						{
						}
					}
				}

				foreach (CloudFileLock cl in LockStaled)
				{
					GTrace.TraceW("[CloudLock][Unlock][cloud]" + cl.CloudFilePath);
					cl.Unlock();
				}

				foreach (CloudFileLock cl in RefreshStaled)
				{
					GTrace.TraceW("[CloudLock][refresh]" + cl.CloudFilePath);
					cl.Refresh();
				}
			}

		}
		/// <summary>
		/// mEnd is set before the event is signalled, so the woken thread sees it and returns. The
		/// thread is joined before the event it waits on is closed.
		/// </summary>
		public void  StopMonitor()
		{
			mEnd = true;
			if (mWorkerThread != null)
			{
				mNotifyEvent.Set();
				mWorkerThread.Join();
				mWorkerThread = null;
				mNotifyEvent.Close();
			}
			GTrace.TraceI("[[CloudLock]]stopped");
		
		}


		public static bool LockEnanbled
		{
			get
			{
				return mCFLockMgr.mEnableDisLocking;
				
			}
		}

		/// <summary>
		/// An empty or null snapshot returns right after the reset clearing. Each open is skipped
		/// when its path is temporary or checked out, or when its process is not on the lock list;
		/// otherwise the path's entry is reused or created and the process is recorded.
		/// </summary>
		public void OnOpenFiles(List<DriveOpenFile> opens)
		{
			List<CloudFileLock> AttemptToLock = new List<CloudFileLock>();


			lock (mLocks)
			{
				foreach (CloudFileLock cl in mLocks.Values)
				{
					cl.ResetLockFileObject(this.mResetLockProcess);
				}

				if (opens == null || opens.Count == 0)
				{
					GTrace.TraceI("[CloudLock][Openfile]none");
					return;
				}

				foreach (DriveOpenFile f in opens)
				{
					GTrace.TraceI("[CloudLock][Openfile]" + f.FilePath + "," + f.ProcessName);
					if (FileFilters.IsTempFile(f.FilePath, false) || PendingCheckInMgr.isCheckedOut(f.FilePath))
					{
						continue;
					}

					try
					{
						// This process name is rewritten before the lookup below so it matches the
						// corresponding default list entry.
						if (string.Compare(f.ProcessName, "Microsoft Power",true)==0)
							f.ProcessName = "Microsoft Powerpoint";


						if (!this.mLockProcess.ContainsKey(f.ProcessName))
						{
							GTrace.TraceI("[CloudLock][Openfile]" + f.FilePath + "," + f.ProcessName + ", not in the list");
							continue;
						}

						CloudFileLock cl = null;
						if (this.mLocks.ContainsKey(f.FilePath))
						{
							cl = this.mLocks[f.FilePath];
							GTrace.TraceW("[CloudLock][Openfile][Lock]" + cl.CloudFilePath + "," + f.ProcessName + "," + cl.LockStatus + ", alreay in list");
							
							if (cl.LockStatus != CloudFileLockStatus.locked)
								AttemptToLock.Add(cl);
						}
						else
						{
							cl = new CloudFileLock(f.FilePath);
							this.mLocks[f.FilePath] = cl;
							AttemptToLock.Add(cl);
							GTrace.TraceW("[CloudLock][Openfile][Lock]" + cl.CloudFilePath + "," + f.ProcessName + ", new lock object");
						}

						cl.AddOpenFile(f);


					}
					catch (Exception ex)
					{
						GTrace.TraceException("[CloudLock][Openfile]" + f.FilePath + "," + f.ProcessName, ex);
					}
				}
			}

			// Lock requests go to the service only after mLocks is released, and only for entries
			// that were new or not yet locked.
			foreach (CloudFileLock cl in AttemptToLock)
			{
				if (mEnableDisLocking)
				{
					cl.Lock();
					GTrace.TraceW("[CloudLock][Openfile][Lock][grab]" + cl.CloudFilePath + "," + cl.LockStatus);
				}
				else
				{
					GTrace.TraceW("[CloudLock][Openfile][Lock][grab]" + cl.CloudFilePath + ", lock not enabled");
				}
			}
		}
		/// <summary>
		/// Reuses or creates the path's entry and returns whether Lock reports locked. With
		/// distributed locking off it returns true without contacting the service, though a new
		/// entry is still added. Lock runs while mLocks is held, so other table users wait on the
		/// service call. Any exception yields false.
		/// </summary>
		public bool GrabLock(string FilePath)
		{
			CloudFileLock cl = null;
			lock (mLocks)
			{
				try
				{
					if (mLocks.ContainsKey(FilePath))
						cl = mLocks[FilePath];

					if (cl != null)
					{
						if (!mEnableDisLocking)
						{
							GTrace.TraceI("[CloudLock][grab]" + FilePath + ", existing lock grabbed, lock disabled");
							return true;
						}

						if (cl.Lock() == CloudFileLockStatus.locked)
						{
							GTrace.TraceI("[CloudLock][grab]" + FilePath + ", existing lock grabbed");
							return true;
						}
						else
						{
							GTrace.TraceE("[CloudLock][grab]" + FilePath + ", existing lock failed:" + cl.LastLockFailedReason);
							return false;
						}
					}

					cl = new CloudFileLock(FilePath);
					mLocks[FilePath] = cl;

					if (!mEnableDisLocking)
					{
						GTrace.TraceI("[CloudLock][grab]" + FilePath + ", new lock grabbed, lock disabled");
						return true;
					}

					if (cl.Lock() == CloudFileLockStatus.locked)
					{
						GTrace.TraceI("[CloudLock][grab]" + FilePath + ", new lock grabbed");
						return true;
					}
					else
					{
						GTrace.TraceE("[CloudLock][grab]" + FilePath + ", new lock failed:" + cl.LastLockFailedReason);
						return false;
					}
				}
				catch (Exception ex)
				{
					GTrace.TraceE("[CloudLock][grab]" + FilePath + ", ex:" + ex.ToString());
				}

			}
			return false;
		}
	  public string GetLockString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Lock Enabled:" + mEnableDisLocking.ToString());
			
			lock (this.mLocks)
			{
				foreach (CloudFileLock cl in this.mLocks.Values)
				{
					cl.GetString(sb);
				}
			}

			return sb.ToString();

		}
	  /// <summary>
	  /// Returns a new list so callers can enumerate it without holding mLocks; the entries in it
	  /// are shared with the table.
	  /// </summary>
	  public List<CloudFileLock> GetLockedFileList()
		{
			List<CloudFileLock> files = new List<CloudFileLock>();
			lock (this.mLocks)
			{
				foreach (CloudFileLock cl in this.mLocks.Values)
				{
					if (cl.LockStatus == CloudFileLockStatus.locked)
					files.Add(cl);
				}
			}

			return files;
		}
	}
}
