using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /*
     * The subtasks of one scheduled task, kept in the client's SQLite file (table subtasks, a row a subtask,
     * its state a SyncTaskStatus value: ALLOW pending, PROCESSING being run, REJECTED/DEFERRED failed).
     */
    public class SubtaskTable
    {
        private const string Columns = "idx, name, para1, para2, para3, size, state, reason, create_time";

        private string mTaskId;

        public SubtaskTable(string TaskId)
        {
            mTaskId = TaskId ?? "";
        }

        private static SqliteConnection Open()
        {
            return ClientDB.Connect("CREATE TABLE IF NOT EXISTS subtasks(idx INTEGER PRIMARY KEY AUTOINCREMENT, task_id TEXT, name TEXT, "
                + "para1 TEXT, para2 TEXT, para3 TEXT, size INTEGER, state INTEGER, reason TEXT, create_time INTEGER);"
                + "CREATE INDEX IF NOT EXISTS subtasks_task_state ON subtasks(task_id, state)");
        }

        private List<SubTask> Select(SqliteConnection conn, string Where, int Limit, params object[] args)
        {
            List<SubTask> result = new List<SubTask>();
            string sql = "SELECT " + Columns + " FROM subtasks WHERE task_id=$0 AND " + Where + " ORDER BY idx" + (Limit > 0 ? " LIMIT " + Limit : "");
            object[] all = new object[args.Length + 1];
            all[0] = mTaskId;
            Array.Copy(args, 0, all, 1, args.Length);
            using (SqliteCommand cmd = ClientDB.Command(conn, sql, all))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    SubTask st = new SubTask();
                    st.Index = r.GetInt64(0);
                    st.TaskName = ClientDB.Text(r, 1);
                    st.Para1 = ClientDB.Text(r, 2);
                    st.Para2 = ClientDB.Text(r, 3);
                    st.Para3 = ClientDB.Text(r, 4);
                    st.TotalSize = r.GetInt64(5);
                    st.TaskState = r.GetInt32(6);
                    st.Reason = ClientDB.Text(r, 7);
                    st.CreateTime = new DateTime(r.GetInt64(8), DateTimeKind.Local);
                    result.Add(st);
                }
            }
            return result;
        }

        private List<SubTask> GetTasksByState(string Where, params object[] args)
        {
            using (SqliteConnection conn = Open())
            {
                return Select(conn, Where, 0, args);
            }
        }

        public List<SubTask> GetFailedTasks()
        {
            return GetTasksByState("state IN ($1, $2)", (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED, (int)SyncTaskStatus.SYNC_TASK_STATUS_DEFERRED);
        }

        public List<SubTask> GetRunningTasks()
        {
            return GetTasksByState("state=$1", (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING);
        }

        public List<SubTask> GetPendingTasks()
        {
            return GetTasksByState("state=$1", (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
        }

        public int GetTaskCountByState(SyncTaskStatus s)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT COUNT(*) FROM subtasks WHERE task_id=$0 AND state=$1", mTaskId, (int)s))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        // the failed subtasks (REJECTED) take state s: ALLOW retries them
        public bool SetTaskState(SyncTaskStatus s)
        {
            return SetState(s, "state=$2", (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED);
        }

        // the failed and deferred subtasks (REJECTED, DEFERRED) take state s: ALLOW retries them
        public bool SetTaskStateEx(SyncTaskStatus s)
        {
            return SetState(s, "state IN ($2, $3)", (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED, (int)SyncTaskStatus.SYNC_TASK_STATUS_DEFERRED);
        }

        private bool SetState(SyncTaskStatus s, string Where, params object[] args)
        {
            try
            {
                object[] all = new object[args.Length + 2];
                all[0] = mTaskId;
                all[1] = (int)s;
                Array.Copy(args, 0, all, 2, args.Length);
                using (SqliteConnection conn = Open())
                {
                    int n = ClientDB.Execute(conn, "UPDATE subtasks SET state=$1, reason='' WHERE task_id=$0 AND " + Where, all);
                    GTrace.TraceI("[SubtaskTable][setstate]" + mTaskId + "," + s + "," + n);
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[SubtaskTable][setstate]" + mTaskId + "," + s + ", ex:" + ex.Message);
                return false;
            }
        }

        public bool DeleteSubTask(long Index)
        {
            using (SqliteConnection conn = Open())
            {
                return ClientDB.Execute(conn, "DELETE FROM subtasks WHERE task_id=$0 AND idx=$1", mTaskId, Index) > 0;
            }
        }

        // the task is gone: drops all its subtasks
        public bool Close()
        {
            using (SqliteConnection conn = Open())
            {
                int n = ClientDB.Execute(conn, "DELETE FROM subtasks WHERE task_id=$0", mTaskId);
                GTrace.TraceI("[SubtaskTable][close]" + mTaskId + "," + n);
            }
            return true;
        }

        // queues the subtasks as pending
        internal void AddSubTasks(List<SubTask> Tasks)
        {
            using (SqliteConnection conn = Open())
            using (SqliteTransaction tr = conn.BeginTransaction())
            {
                foreach (SubTask st in Tasks)
                {
                    ClientDB.Execute(conn, "INSERT INTO subtasks(task_id, name, para1, para2, para3, size, state, reason, create_time) "
                        + "VALUES($0, $1, $2, $3, $4, $5, $6, '', $7)",
                        mTaskId, st.TaskName, st.Para1 ?? "", st.Para2 ?? "", st.Para3 ?? "", st.TotalSize,
                        (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW, (st.CreateTime == DateTime.MinValue ? DateTime.Now : st.CreateTime).Ticks);
                }
                tr.Commit();
            }
        }

        // whether the same subtask is already pending
        internal bool HasPendingTask(string TaskName, string Para1, string Para2, string Para3)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT COUNT(*) FROM subtasks WHERE task_id=$0 AND state=$1 AND name=$2 AND para1=$3 AND para2=$4 AND para3=$5",
                mTaskId, (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW, TaskName, Para1 ?? "", Para2 ?? "", Para3 ?? ""))
            {
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        // takes up to Max pending subtasks, oldest first, and marks them processing
        internal List<SubTask> TakePendingTasks(int Max)
        {
            using (SqliteConnection conn = Open())
            using (SqliteTransaction tr = conn.BeginTransaction())
            {
                List<SubTask> tasks = Select(conn, "state=$1", Max, (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
                foreach (SubTask st in tasks)
                {
                    ClientDB.Execute(conn, "UPDATE subtasks SET state=$1 WHERE idx=$0", st.Index, (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING);
                    st.TaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING;
                }
                tr.Commit();
                return tasks;
            }
        }

        // a subtask taken but not run goes back to pending
        internal void ReturnToPending(long Index)
        {
            using (SqliteConnection conn = Open())
            {
                ClientDB.Execute(conn, "UPDATE subtasks SET state=$1 WHERE idx=$0", Index, (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
            }
        }

        // the subtasks left processing when the task last stopped go back to pending
        internal void ResetProcessingTasks()
        {
            using (SqliteConnection conn = Open())
            {
                ClientDB.Execute(conn, "UPDATE subtasks SET state=$1 WHERE task_id=$0 AND state=$2", mTaskId,
                    (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW, (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING);
            }
        }

        internal void SetSubTaskFailed(long Index, string Reason)
        {
            using (SqliteConnection conn = Open())
            {
                ClientDB.Execute(conn, "UPDATE subtasks SET state=$1, reason=$2 WHERE idx=$0", Index, (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED, Reason ?? "");
            }
        }
    }
}
