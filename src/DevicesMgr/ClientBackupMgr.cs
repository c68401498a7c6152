using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using user;

namespace PelleNex
{
    /*
     * Backup sets and restore tasks, managed by the cloud's commands (NodeRequestWorker). Each is a scheduled task
     * (a ScheduledTasks row run by its ScheduledTask) whose command line is a BackupJob in JSON: a backup set of one
     * local folder to one or more cloud target folders, run every DefaultIntervalMinutes, with its last and next run; or a
     * restore of a cloud folder into a local folder, run once. When a run is due, OnScheduledRun compares the two
     * sides and queues the subtasks (MKDIR/PUT, LOCALCREATEFOLDER/DOWNLOAD) that ScheduledTask then runs.
     * The command parameters are lines ("\n"); Context answers the new id, the poll's values or the audit.
     */
    public static class ClientBackupMgr
    {
        private const string BackupType = "backup";
        private const string RestoreType = "restore";
        private const int DefaultIntervalMinutes = 24 * 60;
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        // the command line of a backup set or a restore task
        private class BackupJob
        {
            public string Type { get; set; }
            public string Local { get; set; }
            public List<string> Targets { get; set; }
            public string Cloud { get; set; }
            public DateTime? LastRun { get; set; }
            public DateTime? NextRun { get; set; }
            // the last run: files compared, subtasks queued, why it could not compare
            public int Files { get; set; }
            public int Queued { get; set; }
            public string Error { get; set; }
            // restore: all its subtasks are queued
            public bool Listed { get; set; }
        }

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        // serializes the read-modify-write of the command lines (commands and runs)
        private static object mLock = new object();

/********************************************************
 * Backup sets
 */
        // name, local folder, cloud target
        public static Result AddNewBackupSet(string Para)
        {
            string[] p = Lines(Para, 3);
            if (p == null)
                return Fail("expected 3 lines: name, local folder, cloud target");
            if (string.IsNullOrWhiteSpace(p[1]))
                return Fail("empty local folder");

            BackupJob job = new BackupJob();
            job.Type = BackupType;
            job.Local = NormLocal(p[1]);
            job.Targets = new List<string> { NormCloud(p[2]) };
            // a new set runs at once
            job.NextRun = DateTime.UtcNow;
            return AddTask(p[0], "Backup Set " + p[0], job);
        }

        // id, name, local folder
        public static Result EditBackupSet(string Para)
        {
            string[] p = Lines(Para, 3);
            if (p == null)
                return Fail("expected 3 lines: id, name, local folder");
            if (string.IsNullOrWhiteSpace(p[2]))
                return Fail("empty local folder");
            return ChangeJob(p[0], BackupType, p[1], job =>
            {
                job.Local = NormLocal(p[2]);
                return null;
            });
        }

        public static Result DeleteBackupSet(string Para)
        {
            return DeleteTask(Para, BackupType);
        }

        public static Result PauseBackupSet(string Para)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, BackupType, out wt, out job);
            if (r != null)
                return r;
            return FromWos(TaskScheduler.PauseScheduledTask(wt.TaskId), wt.TaskId);
        }

        public static Result ResumeBackupSet(string Para)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, BackupType, out wt, out job);
            if (r != null)
                return r;
            return FromWos(TaskScheduler.ResumeScheduledTask(wt.TaskId), wt.TaskId);
        }

        // the run is due now
        public static Result ForceStartBackupSet(string Para)
        {
            string[] p = Lines(Para, 1);
            if (p == null)
                return Fail("expected 1 line: id");
            Result r = ChangeJob(p[0], BackupType, null, job =>
            {
                job.NextRun = DateTime.UtcNow;
                return null;
            });
            if (!r.Success)
                return r;
            return FromWos(TaskScheduler.StartNowScheduledTask(r.Context), r.Context);
        }

        // id, cloud folder
        public static Result AddTargetFolder(string Para)
        {
            string[] p = Lines(Para, 2);
            if (p == null)
                return Fail("expected 2 lines: id, cloud folder");
            return ChangeJob(p[0], BackupType, null, job =>
            {
                job.Targets.Add(NormCloud(p[1]));
                return null;
            });
        }

        // id, old cloud folder, new cloud folder
        public static Result EditTargetFolder(string Para)
        {
            string[] p = Lines(Para, 3);
            if (p == null)
                return Fail("expected 3 lines: id, old cloud folder, new cloud folder");
            string from = NormCloud(p[1]);
            string to = NormCloud(p[2]);
            return ChangeJob(p[0], BackupType, null, job =>
            {
                int i = job.Targets.IndexOf(from);
                if (i < 0)
                    return "target folder not in the set:" + from;
                job.Targets[i] = to;
                return null;
            });
        }

        // id, cloud folder
        public static Result DeleteTargetFolder(string Para)
        {
            string[] p = Lines(Para, 2);
            if (p == null)
                return Fail("expected 2 lines: id, cloud folder");
            string target = NormCloud(p[1]);
            return ChangeJob(p[0], BackupType, null, job =>
            {
                if (!job.Targets.Remove(target))
                    return "target folder not in the set:" + target;
                return null;
            });
        }

        // Context: Name, State (idle, running, paused, failed), LastRun, NextRun, Files, Queued, Done, Failed, Pending, Targets, Error
        public static Result PollBackupSetRun(string Para)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, BackupType, out wt, out job);
            if (r != null)
                return r;
            StringBuilder sb = new StringBuilder();
            sb.Append("Name=" + wt.TaskName + "\n");
            AppendRunState(sb, wt, job);
            sb.Append("Targets=" + string.Join(";", job.Targets));
            if (!string.IsNullOrEmpty(job.Error))
                sb.Append("\nError=" + job.Error);
            return Done(sb.ToString());
        }

        // copies each target folder to a time-stamped folder beside it
        public static Result AddSnapshot(string Para)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, BackupType, out wt, out job);
            if (r != null)
                return r;
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            foreach (string target in job.Targets)
            {
                string copy = target + "-snapshot-" + stamp;
                Result cr = NamespaceAPI.CopyFolder(target, copy);
                if (cr == null || !cr.Success)
                {
                    GTrace.TraceE("[Backup][snapshot]" + target + "," + copy + "," + (cr == null ? "" : cr.Reason));
                    return Fail("snapshot of " + target + " failed:" + (cr == null ? "no answer" : cr.Reason));
                }
                GTrace.TraceI("[Backup][snapshot]" + target + "," + copy);
            }
            return Done("");
        }

/********************************************************
 * Restore tasks
 */
        // cloud folder, local folder
        public static Result AddRestoreTask(string Para)
        {
            string[] p = Lines(Para, 2);
            if (p == null)
                return Fail("expected 2 lines: cloud folder, local folder");
            string cloud = NormCloud(p[0]);
            if (string.IsNullOrWhiteSpace(p[1]))
                return Fail("empty local folder");

            BackupJob job = new BackupJob();
            job.Type = RestoreType;
            job.Cloud = cloud;
            job.Local = NormLocal(p[1]);
            return AddTask("Restore", "Restore " + cloud + " to " + job.Local, job);
        }

        // Context: Cloud, Local, State (queued, running, done, failed), LastRun, NextRun, Files, Queued, Done, Failed, Pending, Error
        public static Result PollRestoreTaskStatus(string Para)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, RestoreType, out wt, out job);
            if (r != null)
                return r;
            StringBuilder sb = new StringBuilder();
            sb.Append("Cloud=" + job.Cloud + "\n");
            sb.Append("Local=" + job.Local + "\n");
            AppendRunState(sb, wt, job);
            if (!string.IsNullOrEmpty(job.Error))
                sb.Append("Error=" + job.Error + "\n");
            return Done(sb.ToString().TrimEnd('\n'));
        }

        public static Result DeleteRestoreTask(string Para)
        {
            Result r = DeleteTask(Para, RestoreType);
            if (r.Success)
                DraviFen.RestoreManager.DeleteAudit(r.Context);
            return r;
        }

        // Context: a line per file done or failed
        public static Result GetRestoreAudit(string Para)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, RestoreType, out wt, out job);
            if (r != null)
                return r;
            return Done(DraviFen.RestoreManager.GetAudit(wt.TaskId));
        }

        internal static bool IsRestoreTask(WOSCheduledTask wt)
        {
            BackupJob job = ParseJob(wt);
            return job != null && job.Type == RestoreType;
        }

/********************************************************
 * Runs
 */
        // called by a backup or restore ScheduledTask when its run is due: queues the run's subtasks, answers the next run time
        public static DateTime OnScheduledRun(ScheduledTask Task, WOSCheduledTask Scheduled)
        {
            BackupJob job = ParseJob(Scheduled);
            if (job == null)
            {
                GTrace.TraceE("[Backup][run]not a backup or restore task:" + Scheduled.TaskId + "," + Scheduled.TaskCmdLine);
                return DateTime.MaxValue;
            }
            if (job.Type == RestoreType)
                return RunRestore(Task, Scheduled, job);
            return RunBackup(Task, Scheduled, job);
        }

        // whether the Source file must be copied over Target (null: missing): the target lacks it, differs in size or is older
        public static bool NeedsSending(FileNode Source, FileNode Target)
        {
            if (Target == null || Target.IsFolder)
                return true;
            if (Target.Size != Source.Size)
                return true;
            return Target.LastModifiedTime.ToUniversalTime() < Source.LastModifiedTime.ToUniversalTime();
        }

        private static DateTime RunBackup(ScheduledTask Task, WOSCheduledTask wt, BackupJob job)
        {
            DateTime now = DateTime.UtcNow;
            if (job.NextRun.HasValue && now < job.NextRun.Value)
                return job.NextRun.Value.ToLocalTime();

            GTrace.TraceI("[Backup][run]" + wt.TaskName + "," + job.Local + " to " + string.Join(";", job.Targets));
            // what failed in the last run is compared again
            foreach (SubTask st in SubTaskMgr.GetFailedTasks(wt.TaskId))
                SubTaskMgr.DeleteSubTask(wt.TaskId, st.Index);

            int queued = 0;
            string error = null;
            List<KeyValuePair<string, FileNode>> local = new List<KeyValuePair<string, FileNode>>();
            string reason = ListLocal(job.Local, local);
            if (reason != null)
            {
                error = "local folder " + job.Local + ":" + reason;
            }
            else
            {
                foreach (string target in job.Targets)
                {
                    List<KeyValuePair<string, FileNode>> cloudList = new List<KeyValuePair<string, FileNode>>();
                    reason = ListCloud(target, cloudList);
                    bool targetMissing = reason == FAILED_REASON.DIR_NOT_FOUND.ToString();
                    if (reason != null && !targetMissing)
                    {
                        error = "target " + target + ":" + reason;
                        continue;
                    }
                    Dictionary<string, FileNode> cloud = new Dictionary<string, FileNode>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, FileNode> kv in cloudList)
                        cloud[kv.Key] = kv.Value;
                    if (targetMissing && Task.AddSubTask("MKDIR", true, target, "", "", 0))
                        queued++;

                    foreach (KeyValuePair<string, FileNode> kv in local)
                    {
                        FileNode c;
                        cloud.TryGetValue(kv.Key, out c);
                        string cloudPath = target + "/" + kv.Key;
                        if (kv.Value.IsFolder)
                        {
                            if ((c == null || !c.IsFolder) && Task.AddSubTask("MKDIR", true, cloudPath, "", "", 0))
                                queued++;
                        }
                        else if (NeedsSending(kv.Value, c))
                        {
                            string localPath = Path.Combine(job.Local, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                            if (Task.AddSubTask("PUT", true, cloudPath, localPath, kv.Value.LastModifiedTime.ToUniversalTime().ToString("u"), kv.Value.Size))
                                queued++;
                        }
                    }
                }
            }

            int files = 0;
            foreach (KeyValuePair<string, FileNode> kv in local)
            {
                if (!kv.Value.IsFolder)
                    files++;
            }
            DateTime next = DateTime.MaxValue;
            lock (mLock)
            {
                // the set may have been edited meanwhile: only the run's values are written
                BackupJob cur = ParseJob(ScheduledTasks.GetTaskByTaskId(wt.TaskId));
                if (cur == null)
                    return DateTime.MaxValue;
                cur.LastRun = now;
                cur.NextRun = now.AddMinutes(DefaultIntervalMinutes);
                cur.Files = files;
                cur.Queued = queued;
                cur.Error = error;
                SaveJob(wt.TaskId, cur, null);
                next = cur.NextRun.Value.ToLocalTime();
            }
            if (error != null)
                GTrace.TraceE("[Backup][run]" + wt.TaskName + "," + error);
            GTrace.TraceI("[Backup][run]" + wt.TaskName + ", files:" + files + ", queued:" + queued + ", next:" + next);
            return next;
        }

        private static DateTime RunRestore(ScheduledTask Task, WOSCheduledTask wt, BackupJob job)
        {
            if (job.Listed)
            {
                // queued before: once nothing is left the task is completed and not loaded again
                if (SubTaskMgr.GetPendingTaskCount(wt.TaskId) == 0 && SubTaskMgr.GetFailedTaskCount(wt.TaskId) == 0)
                    ScheduledTasks.SetTaskState(wt.TaskId, SyncTaskStatus.SYNC_TASK_STATUS_COMPLETED);
                return DateTime.MaxValue;
            }

            GTrace.TraceI("[Restore][run]" + job.Cloud + " to " + job.Local);
            DateTime now = DateTime.UtcNow;
            List<KeyValuePair<string, FileNode>> cloud = new List<KeyValuePair<string, FileNode>>();
            string reason = ListCloud(job.Cloud, cloud);
            int files = 0;
            int queued = 0;
            if (reason == null)
            {
                Directory.CreateDirectory(job.Local);
                foreach (KeyValuePair<string, FileNode> kv in cloud)
                {
                    string localPath = Path.Combine(job.Local, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                    if (kv.Value.IsFolder)
                    {
                        if (!Directory.Exists(localPath) && Task.AddSubTask("LOCALCREATEFOLDER", true, localPath, "", "", 0))
                            queued++;
                        continue;
                    }
                    files++;
                    if (Task.AddSubTask("DOWNLOAD", true, job.Cloud + "/" + kv.Key, localPath, "", kv.Value.Size))
                        queued++;
                }
            }

            lock (mLock)
            {
                BackupJob cur = ParseJob(ScheduledTasks.GetTaskByTaskId(wt.TaskId));
                if (cur == null)
                    return DateTime.MaxValue;
                cur.LastRun = now;
                cur.Files = files;
                cur.Queued = queued;
                cur.Error = reason == null ? null : "cloud folder " + job.Cloud + ":" + reason;
                cur.Listed = reason == null;
                SaveJob(wt.TaskId, cur, null);
            }
            if (reason != null)
            {
                GTrace.TraceE("[Restore][run]" + job.Cloud + "," + reason);
                return DateTime.Now + RetryInterval;
            }
            if (queued == 0)
                ScheduledTasks.SetTaskState(wt.TaskId, SyncTaskStatus.SYNC_TASK_STATUS_COMPLETED);
            GTrace.TraceI("[Restore][run]" + job.Cloud + ", files:" + files + ", queued:" + queued);
            return DateTime.MaxValue;
        }

        // the files and folders under Dir (listed by List, sub-folders named by Join), by path relative to it ('/'),
        // each folder before its content; null or the reason
        private static string ListTree(Func<string, DirResult> List, Func<string, string, string> Join, string Dir, string Rel, List<KeyValuePair<string, FileNode>> Items)
        {
            DirResult r = List(Dir);
            if (r == null)
                return "no answer";
            if (!r.Success)
                return r.Reason;
            foreach (FileNode fn in r.Contents)
            {
                string rel = Rel + fn.Key;
                Items.Add(new KeyValuePair<string, FileNode>(rel, fn));
                if (fn.IsFolder)
                {
                    string reason = ListTree(List, Join, Join(Dir, fn.Key), rel + "/", Items);
                    if (reason != null)
                        return reason;
                }
            }
            return null;
        }

        private static string ListLocal(string Dir, List<KeyValuePair<string, FileNode>> Items)
        {
            return ListTree(d => ClientOSEnv.LocalListDir(d), (d, name) => Path.Combine(d, name), Dir, "", Items);
        }

        private static string ListCloud(string Dir, List<KeyValuePair<string, FileNode>> Items)
        {
            return ListTree(d => NamespaceAPI.XADir(d, false, null, 0, false), (d, name) => d + "/" + name, Dir, "", Items);
        }

        // State, LastRun, NextRun and the counts of the last run
        private static void AppendRunState(StringBuilder sb, WOSCheduledTask wt, BackupJob job)
        {
            int total = 0, running = 0, failed = 0, pending = 0;
            SubTaskMgr.GetTaskInfo(wt.TaskId, ref total, ref running, ref failed, ref pending);
            string state;
            if (wt.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_DISABLED)
                state = "paused";
            else if (wt.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING || running + pending > 0)
                state = "running";
            else if (failed > 0 || !string.IsNullOrEmpty(job.Error))
                state = "failed";
            else if (job.Type == RestoreType)
                state = job.Listed ? "done" : "queued";
            else
                state = "idle";
            sb.Append("State=" + state + "\n");
            sb.Append("LastRun=" + TimeText(job.LastRun) + "\n");
            sb.Append("NextRun=" + (job.Type == RestoreType ? (job.Listed ? "none" : "now") : TimeText(job.NextRun)) + "\n");
            sb.Append("Files=" + job.Files + "\n");
            sb.Append("Queued=" + job.Queued + "\n");
            sb.Append("Done=" + Math.Max(0, job.Queued - total) + "\n");
            sb.Append("Failed=" + failed + "\n");
            sb.Append("Pending=" + (pending + running) + "\n");
        }

        private static string TimeText(DateTime? t)
        {
            return t.HasValue ? t.Value.ToUniversalTime().ToString("u") : "none";
        }

/********************************************************
 * The stored tasks
 */
        private static Result AddTask(string Name, string Desc, BackupJob job)
        {
            WOSCheduledTask wt = new WOSCheduledTask();
            wt.TaskId = Guid.NewGuid().ToString();
            wt.TaskName = Name;
            wt.TaskDesc = Desc;
            wt.TaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW;
            wt.SubState = (int)SyncSubTaskStatus.SYNC_SUBTASK_STATUS_DESTINATION_OBJECT_NOT_SYNCED_PENDING;
            wt.StartTime = DateTime.UtcNow.ToString("u");
            wt.TaskCmdLine = JsonConvert.SerializeObject(job, JsonSettings);
            if (!ScheduledTasks.AddScheduledTask(wt))
                return Fail("failed to store the task");
            TaskScheduler.StartScheduledTask(wt);
            GTrace.TraceI("[Backup][add]" + Desc + "," + wt.TaskId);
            return Done(wt.TaskId);
        }

        // one line: the id; Context: the id
        private static Result DeleteTask(string Para, string Type)
        {
            WOSCheduledTask wt;
            BackupJob job;
            Result r = FindJob(Para, Type, out wt, out job);
            if (r != null)
                return r;
            WOSRESULT wr = TaskScheduler.DeleteScheduledTask(wt.TaskId);
            if (wr.Success)
                TaskScheduler.RemoveScheduledTask(wt.TaskId);
            GTrace.TraceI("[Backup][delete]" + wt.TaskDesc + "," + wt.TaskId + "," + wr.Success);
            return FromWos(wr, wt.TaskId);
        }

        // applies Change (null, or why it refuses) to the stored job and, with Name, renames the task
        private static Result ChangeJob(string TaskId, string Type, string Name, Func<BackupJob, string> Change)
        {
            lock (mLock)
            {
                WOSCheduledTask wt;
                BackupJob job;
                Result r = GetJob(TaskId, Type, out wt, out job);
                if (r != null)
                    return r;
                string refused = Change(job);
                if (refused != null)
                    return Fail(refused);
                if (!SaveJob(wt.TaskId, job, Name))
                    return Fail("failed to store the task");
                GTrace.TraceI("[Backup][change]" + wt.TaskId + "," + (Name ?? wt.TaskName));
                return Done(wt.TaskId);
            }
        }

        // the task and its job named by the one line of Para, or the failed result
        private static Result FindJob(string Para, string Type, out WOSCheduledTask wt, out BackupJob job)
        {
            wt = null;
            job = null;
            string[] p = Lines(Para, 1);
            if (p == null)
                return Fail("expected 1 line: id");
            return GetJob(p[0], Type, out wt, out job);
        }

        // the task and its job, or the failed result (wrong id or type)
        private static Result GetJob(string TaskId, string Type, out WOSCheduledTask wt, out BackupJob job)
        {
            job = null;
            wt = string.IsNullOrWhiteSpace(TaskId) ? null : ScheduledTasks.GetTaskByTaskId(TaskId);
            if (wt != null)
                job = ParseJob(wt);
            if (job == null || job.Type != Type)
                return Fail((Type == BackupType ? "no backup set with id:" : "no restore task with id:") + TaskId);
            if (job.Targets == null)
                job.Targets = new List<string>();
            return null;
        }

        private static BackupJob ParseJob(WOSCheduledTask wt)
        {
            if (wt == null || string.IsNullOrEmpty(wt.TaskCmdLine) || !wt.TaskCmdLine.StartsWith("{"))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<BackupJob>(wt.TaskCmdLine, JsonSettings);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[Backup][parse]" + wt.TaskId + "," + ex.Message);
                return null;
            }
        }

        // writes the job (and the name) only, not the state that TaskScheduler keeps
        private static bool SaveJob(string TaskId, BackupJob job, string Name)
        {
            string cmdLine = JsonConvert.SerializeObject(job, JsonSettings);
            using (SqliteConnection conn = ClientDB.Connect())
            {
                if (Name == null)
                    return ClientDB.Execute(conn, "UPDATE scheduled_tasks SET cmd_line=$1 WHERE task_id=$0", TaskId, cmdLine) > 0;
                return ClientDB.Execute(conn, "UPDATE scheduled_tasks SET cmd_line=$1, name=$2, task_desc=$3 WHERE task_id=$0",
                    TaskId, cmdLine, Name, "Backup Set " + Name) > 0;
            }
        }

/********************************************************
 * Helpers
 */
        // the Count lines of Para, or null
        private static string[] Lines(string Para, int Count)
        {
            if (Para == null)
                return null;
            string[] p = Para.Split('\n');
            if (p.Length != Count)
                return null;
            for (int i = 0; i < p.Length; i++)
                p[i] = p[i].Trim('\r');
            return p;
        }

        private static string NormCloud(string CloudPath)
        {
            string p = (CloudPath ?? "").Trim().Replace('\\', '/').TrimEnd('/');
            return p.StartsWith("/") ? p : "/" + p;
        }

        private static string NormLocal(string LocalPath)
        {
            string p = Path.GetFullPath(LocalPath);
            return p == Path.GetPathRoot(p) ? p : p.TrimEnd(Path.DirectorySeparatorChar);
        }

        private static Result FromWos(WOSRESULT wr, string Context)
        {
            return wr.Success ? Done(Context) : Fail(wr.Reason);
        }

        private static Result Fail(string Reason)
        {
            return new Result { Success = false, Reason = Reason, Context = "" };
        }

        private static Result Done(string Context)
        {
            return new Result { Success = true, Reason = "", Context = Context };
        }
    }
}
