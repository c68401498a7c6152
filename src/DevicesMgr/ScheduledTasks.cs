using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /*
     * A scheduled task as it is stored: the system sync task, a backup set, a restore task. TaskState is the
     * SyncTaskStatus the user sets (ALLOW, DISABLED when paused); Total/Pending/Failed/Running are filled in for the UI.
     */
    public class WOSCheduledTask
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public string StartTime { get; set; }
        public string TaskCmdLine { get; set; }
        public int TaskState { get; set; }
        public int SubState { get; set; }
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }
        public int Running { get; set; }
    }

    /*
     * The scheduled tasks of this device, kept in the client's SQLite file (table scheduled_tasks, a row a task).
     */
    public static class ScheduledTasks
    {
        private const string Columns = "task_id, name, task_desc, start_time, cmd_line, state, sub_state";

        private static SqliteConnection Open()
        {
            return ClientDB.Connect("CREATE TABLE IF NOT EXISTS scheduled_tasks(task_id TEXT PRIMARY KEY, name TEXT, task_desc TEXT, start_time TEXT, "
                + "cmd_line TEXT, state INTEGER, sub_state INTEGER)");
        }

        public static bool Initialize()
        {
            return Initialize(true);
        }

        // makes the table when InitSchema; either way tells whether the store can be read
        public static bool Initialize(bool InitSchema)
        {
            try
            {
                using (SqliteConnection conn = InitSchema ? Open() : ClientDB.Connect())
                using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT COUNT(*) FROM scheduled_tasks"))
                {
                    GTrace.TraceI("[ScheduledTasks][init]tasks:" + cmd.ExecuteScalar());
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduledTasks][init]ex:" + ex.Message);
                return false;
            }
        }

        // the rows stay in the store; the running tasks are stopped by TaskScheduler.StopTaskProcess
        public static void UnInitialize()
        {
        }

        private static List<WOSCheduledTask> Select(string Where, params object[] args)
        {
            List<WOSCheduledTask> result = new List<WOSCheduledTask>();
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT " + Columns + " FROM scheduled_tasks" + Where + " ORDER BY rowid", args))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    WOSCheduledTask t = new WOSCheduledTask();
                    t.TaskId = r.GetString(0);
                    t.TaskName = ClientDB.Text(r, 1);
                    t.TaskDesc = ClientDB.Text(r, 2);
                    t.StartTime = ClientDB.Text(r, 3);
                    t.TaskCmdLine = ClientDB.Text(r, 4);
                    t.TaskState = r.GetInt32(5);
                    t.SubState = r.GetInt32(6);
                    result.Add(t);
                }
            }
            return result;
        }

        public static List<WOSCheduledTask> GetScheduleTasks()
        {
            try
            {
                return Select("");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduledTasks][list]ex:" + ex.Message);
                return null;
            }
        }

        // adds the task, or replaces the stored one with the same TaskId
        public static bool AddScheduledTask(WOSCheduledTask t)
        {
            try
            {
                using (SqliteConnection conn = Open())
                {
                    ClientDB.Execute(conn, "INSERT OR REPLACE INTO scheduled_tasks(" + Columns + ") VALUES($0, $1, $2, $3, $4, $5, $6)",
                        t.TaskId, t.TaskName, t.TaskDesc, t.StartTime, t.TaskCmdLine, t.TaskState, t.SubState);
                }
                GTrace.TraceI("[ScheduledTasks][add]" + t.TaskDesc + "," + t.TaskId);
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduledTasks][add]" + t.TaskDesc + "," + t.TaskId + ", ex:" + ex.Message);
                return false;
            }
        }

        public static WOSCheduledTask GetTaskByDesc(string Desc)
        {
            List<WOSCheduledTask> l = Select(" WHERE task_desc=$0 COLLATE NOCASE", Desc ?? "");
            return l.Count == 0 ? null : l[0];
        }

        public static WOSCheduledTask GetTaskByTaskId(string TaskId)
        {
            List<WOSCheduledTask> l = Select(" WHERE task_id=$0", TaskId ?? "");
            return l.Count == 0 ? null : l[0];
        }

        public static void SetTaskState(string TaskId, SyncTaskStatus s)
        {
            using (SqliteConnection conn = Open())
            {
                int n = ClientDB.Execute(conn, "UPDATE scheduled_tasks SET state=$1 WHERE task_id=$0", TaskId ?? "", (int)s);
                GTrace.TraceI("[ScheduledTasks][setstate]" + TaskId + "," + s + "," + n);
            }
        }

        // the running task's own state (PROCESSING during a run, REJECTED or ALLOW after it): never over a paused,
        // deferred, completed or cancelled task
        internal static void SetRunState(string TaskId, SyncTaskStatus s)
        {
            using (SqliteConnection conn = Open())
            {
                ClientDB.Execute(conn, "UPDATE scheduled_tasks SET state=$1 WHERE task_id=$0 AND state IN ($2, $3, $4)", TaskId ?? "", (int)s,
                    (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW, (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING, (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED);
            }
        }

        // wakes the running task so that it runs now
        public static void StartTaskNow(string TaskId)
        {
            GTrace.TraceI("[ScheduledTasks][startnow]" + TaskId);
            ScheduledTask.StartNow(TaskId);
        }

        public static bool DeleteTask(string TaskId)
        {
            using (SqliteConnection conn = Open())
            {
                bool done = ClientDB.Execute(conn, "DELETE FROM scheduled_tasks WHERE task_id=$0", TaskId ?? "") > 0;
                GTrace.TraceI("[ScheduledTasks][delete]" + TaskId + "," + done);
                // its running task finds itself gone and ends
                ScheduledTask.OnScheduleTaskChanged();
                return done;
            }
        }
    }
}
