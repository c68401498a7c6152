using System;
using System.Text;
using Microsoft.Data.Sqlite;
using PelleNex;

namespace DraviFen
{
    /*
     * Keeps the audit of each restore task (ClientBackupMgr), a line per file downloaded or failed, in the client's
     * SQLite file (table restore_audit), from the task handling that ScheduledTask reports.
     */
    public static class RestoreManager
    {
        private class AuditSubscriber : ITaskHandlerNotificationSubscriber
        {
            public void OnSubTaskCompleted(string TaskId, SubTask st)
            {
                AddAudit(TaskId, st, st.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_CANCELLED ? "skipped" : "done");
            }

            public void OnSubTaskFailed(string TaskId, SubTask st)
            {
                AddAudit(TaskId, st, "failed");
            }
        }

        private static AuditSubscriber mSubscriber = null;

        public static void Start()
        {
            if (mSubscriber != null)
                return;
            mSubscriber = new AuditSubscriber();
            TaskScheduler.SubscribeToTaskHandling(mSubscriber);
        }

        private static SqliteConnection Open()
        {
            return ClientDB.Connect("CREATE TABLE IF NOT EXISTS restore_audit(id INTEGER PRIMARY KEY AUTOINCREMENT, task_id TEXT, time INTEGER, "
                + "result TEXT, cloud_path TEXT, local_path TEXT, reason TEXT)");
        }

        // a downloaded file of a restore task
        private static void AddAudit(string TaskId, SubTask st, string Result)
        {
            if (string.Compare(st.TaskName, "DOWNLOAD", true) != 0 || !ClientBackupMgr.IsRestoreTask(ScheduledTasks.GetTaskByTaskId(TaskId)))
                return;
            try
            {
                using (SqliteConnection conn = Open())
                {
                    ClientDB.Execute(conn, "INSERT INTO restore_audit(task_id, time, result, cloud_path, local_path, reason) VALUES($0, $1, $2, $3, $4, $5)",
                        TaskId, DateTime.UtcNow.Ticks, Result, st.Para1 ?? "", st.Para2 ?? "", Result == "failed" ? (st.Reason ?? "") : "");
                }
                GTrace.TraceI("[Restore][audit]" + TaskId + "," + Result + "," + st.Para1);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[Restore][audit]" + TaskId + "," + st.Para1 + ", ex:" + ex.Message);
            }
        }

        // a line per file: time (UTC), done/skipped/failed, cloud path, local path[, reason], tab-separated
        internal static string GetAudit(string TaskId)
        {
            StringBuilder sb = new StringBuilder();
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT time, result, cloud_path, local_path, reason FROM restore_audit WHERE task_id=$0 ORDER BY id", TaskId))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    if (sb.Length > 0)
                        sb.Append('\n');
                    sb.Append(new DateTime(r.GetInt64(0), DateTimeKind.Utc).ToString("u") + "\t" + r.GetString(1) + "\t" + r.GetString(2) + "\t" + r.GetString(3));
                    if (!string.IsNullOrEmpty(r.GetString(4)))
                        sb.Append("\t" + r.GetString(4));
                }
            }
            return sb.ToString();
        }

        internal static void DeleteAudit(string TaskId)
        {
            using (SqliteConnection conn = Open())
            {
                int n = ClientDB.Execute(conn, "DELETE FROM restore_audit WHERE task_id=$0", TaskId);
                GTrace.TraceI("[Restore][audit][delete]" + TaskId + "," + n);
            }
        }
    }
}
