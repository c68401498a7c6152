using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelleNex.Tests
{
    // sync tasks and the task scheduler, through the MMC pages
    [Collection("client")]
    public class TaskTests
    {
        private readonly ClientFixture mClient;

        public TaskTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void PauseHoldsUploadsAndResumeSendsThem()
        {
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/pause_sync.js", ""));
            try
            {
                Assert.Contains("Paused", ClientFixture.Get("/mmc/sys_info.js"));
                using (SmbSession smb = new SmbSession())
                {
                    smb.Write("while-paused.txt", Encoding.UTF8.GetBytes("later"));
                }
                Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Post("/mmc/pending_subtasks.js", TaskScheduler.SystemSyncTaskId).Contains("while-paused.txt"), 45));
                Assert.False(File.Exists(Path.Combine(mClient.CloudRoot, "while-paused.txt")));
            }
            finally
            {
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/resume_sync.js", ""));
            }
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(mClient.CloudRoot, "while-paused.txt")), 60));
            Assert.Contains("\\\"Paused\\\":false", ClientFixture.Get("/mmc/sys_info.js"));
        }

        [Fact]
        public void TaskPagesRefuseBadRequests()
        {
            Assert.Contains("Invalid Task ID", ClientFixture.Post("/mmc/subtasks_summary.js", "no-such-task"));
            Assert.Contains("Bad parameter", ClientFixture.Post("/mmc/delete_subtask.js", "only-one-line"));
        }

        [Fact]
        public void FailedSubtaskIsRetriedWhenTheTaskResumes()
        {
            string local = Path.Combine(mClient.Profile, "retry", "later.txt");
            Assert.True(TaskScheduler.AddSyncTask("DOWNLOAD", false, "/later.txt", local));
            Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Post("/mmc/failed_subtasks.js", TaskScheduler.SystemSyncTaskId).Contains("later.txt"), 60));

            mClient.CloudPut("/later.txt", "arrived");
            Assert.True(TaskScheduler.ResumeScheduledTask(TaskScheduler.SystemSyncTaskId).Success);
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(local) && File.ReadAllText(local) == "arrived", 60));
            Assert.DoesNotContain("later.txt", ClientFixture.Post("/mmc/failed_subtasks.js", TaskScheduler.SystemSyncTaskId));
        }

        [Fact]
        public void ScheduledTaskPagesPauseCountAndResumeTheTaskById()
        {
            string id = TaskScheduler.SystemSyncTaskId;
            string local = Path.Combine(mClient.Profile, "byid", Guid.NewGuid().ToString("N") + ".txt");
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/pause_scheduled_task.js", id));
            try
            {
                Assert.True(TaskScheduler.AddSyncTask("DOWNLOAD", false, "/hello.txt", local));
                JToken task = Page("/mmc/refresh_scheduled_tasks.js").First(t => (string)t["TaskId"] == id);
                Assert.Equal((int)SyncTaskStatus.Paused, (int)task["TaskState"]);
                Assert.True((int)task["Pending"] >= 1 && (int)task["Total"] >= (int)task["Pending"]);
                JToken status = Page("/mmc/sync_status.js");
                Assert.Equal("Paused", (string)status["TaskStatusDesc"]);
                Assert.True((long)status["TotalTaskCount"] >= 1);
                // with no sync-down task the combined figures are the sync task's own
                int state = 0, total = 0, progress = 0, errors = 0, failed = 0, combined = 0;
                Assert.True(TaskScheduler.GetSingleTaskStateEx(id, ref state, ref total, ref progress, ref errors, ref failed));
                Assert.True(TaskScheduler.GetCombinedTaskStateEx(ref state, ref combined, ref progress, ref errors, ref failed));
                Assert.Equal(total, combined);
                Assert.False(File.Exists(local));
            }
            finally
            {
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/resume_scheduled_task.js", id));
            }
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(local), 60));
            Assert.True(ClientFixture.WaitUntil(() => (long)Page("/mmc/sync_status.js")["ProcessedCount"] >= 1, 10));
            Assert.Matches("Processed Task Count: [1-9]", ClientFixture.Get("/tasks/status"));
        }

        [Fact]
        public void FailedCountsShowAndStartNowRunsTheFailedAtOnce()
        {
            string id = TaskScheduler.SystemSyncTaskId;
            string first = FailedDownload();
            Assert.True(ClientFixture.WaitUntil(() => (int)Page("/mmc/sync_status.js")["TaskState"] == (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED, 10));
            JToken status = Page("/mmc/sync_status.js");
            Assert.True((long)status["FailedCount"] >= 1);
            Assert.StartsWith("Failed", (string)status["TaskStatusDesc"]);
            Assert.Contains("Failed: " + status["FailedCount"], (string)Page("/mmc/sys_info.js")["SyncTaskStatus"]);

            // the failed ones are retried minutes later, or at once on start-now: by the sync page and by task id
            Assert.Contains("done", ClientFixture.Post("/mmc/startnow_sync.js", ""));
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(first), 60));
            string second = FailedDownload();
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/start_scheduled_task.js", id));
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(second), 60));
        }

        [Fact]
        public void SubtaskListsFollowASubtaskAndDeleteRemovesIt()
        {
            string id = TaskScheduler.SystemSyncTaskId;
            string name = "/held-" + Guid.NewGuid().ToString("N") + ".txt";
            // a local file that is a pipe holds the upload open until something is written into it
            string pipe = Path.Combine(mClient.Profile, "pipe-" + Guid.NewGuid().ToString("N"));
            Process.Start("mkfifo", pipe).WaitForExit();
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/pause_sync.js", ""));
            try
            {
                Assert.True(TaskScheduler.AddSyncTask("PUT", false, name, pipe));
                Assert.Contains(Page("/mmc/pending_subtasks.js", id), t => (string)t["Para1"] == name);
                JToken summary = Page("/mmc/subtasks_summary.js", id);
                Assert.Equal(0, (int)summary["runningTasksCount"]);
                Assert.True((int)summary["pendingTasksCount"] >= 1);
            }
            finally
            {
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/resume_sync.js", ""));
            }
            try
            {
                Assert.True(ClientFixture.WaitUntil(() => Page("/mmc/running_subtasks.js", id).Any(t => (string)t["Para1"] == name), 60));
                Assert.True((int)Page("/mmc/subtasks_summary.js", id)["runningTasksCount"] >= 1);
            }
            finally
            {
                Task.Run(() => new FileStream(pipe, FileMode.Open, FileAccess.Write).Dispose()).Wait(10000);
                File.Delete(pipe);
            }
            JToken failed = null;
            Assert.True(ClientFixture.WaitUntil(() => (failed = Page("/mmc/failed_subtasks.js", id).FirstOrDefault(t => (string)t["Para1"] == name)) != null, 60));
            Assert.False(string.IsNullOrEmpty((string)failed["Reason"]));

            Assert.Contains("done", ClientFixture.Post("/mmc/delete_subtask.js", id + "\n" + failed["Index"]));
            Assert.DoesNotContain(Page("/mmc/failed_subtasks.js", id), t => (string)t["Para1"] == name);
            Assert.Contains("Cannot delete", ClientFixture.Post("/mmc/delete_subtask.js", id + "\n" + failed["Index"]));
        }

        [Fact]
        public void ScoreBoardShowsEveryQueuedTaskName()
        {
            string[] names = { "PUT", "MKDIR", "DELETEFILE", "DELETEFOLDER", "MOVEFILE", "MOVEFOLDER", "DOWNLOAD", "LOCALDELETE",
                "LOCALDELETEFOLDER", "LOCALCREATEFOLDER", "LOCALRENAMEFILE", "LOCALRENAMEFOLDER", "LOCALMOVEFOLDERFILES", "LOCALCOPYFOLDERFILES" };
            foreach (string n in names)
            {
                WOSTaskScoreBoardTask t = new WOSTaskScoreBoardTask { TaskName = n, TaskTarget = "/docs/report.txt" };
                Assert.NotEqual("task", t.TaskNameIcon);
                Assert.NotEqual(n, t.DisplayTaskName);
                Assert.Equal("report.txt", t.DisplayTaskTarget);
            }
        }

        [Fact]
        public void TaskMgrsBatchAndDeduplicateBeforeTheScheduler()
        {
            string id = TaskScheduler.SystemSyncTaskId;
            string g = Guid.NewGuid().ToString("N");
            string p = "/rules-" + g;
            string local = Path.Combine(mClient.Profile, "drop-" + g);
            DropSyncTaskMgr drop = new DropSyncTaskMgr();
            Assert.True(TaskScheduler.PauseSync());
            try
            {
                // MKDIR pushes what waits and waits itself; a MOVEFOLDER of it folds into it and pushes it
                Assert.True(SyncTaskMgr.AddSyncTask("MKDIR", p + "/new"));
                Assert.Empty(Mine(p));
                Assert.True(SyncTaskMgr.AddSyncTask("MOVEFOLDER", p + "/named", p + "/new"));
                Assert.Equal(new[] { "MKDIR " + p + "/named" }, Mine(p));

                // within the interval: a PUT drops the DELETEFILE of its file, a PUT, DELETEFILE or DOWNLOAD its own repeat
                SyncTaskMgr.AddSyncTask("DELETEFILE", p + "/a");
                SyncTaskMgr.AddSyncTask("PUT", p + "/a", local, "", 1);
                SyncTaskMgr.AddSyncTask("PUT", p + "/a", local, "", 1);
                SyncTaskMgr.AddSyncTask("DELETEFILE", p + "/b");
                SyncTaskMgr.AddSyncTask("DELETEFILE", p + "/b");
                SyncTaskMgr.AddSyncTask("DOWNLOAD", p + "/c", local);
                SyncTaskMgr.AddSyncTask("DOWNLOAD", p + "/c", local);
                SyncTaskMgr.AddSyncTask("MKDIR", p + "/d");
                SyncTaskMgr.AddSyncTask("MOVEFOLDER", p + "/e", p + "/d");
                Assert.Equal(new[] { "MKDIR " + p + "/named", "PUT " + p + "/a", "DELETEFILE " + p + "/b", "DOWNLOAD " + p + "/c", "MKDIR " + p + "/e" }, Mine(p));

                // an attached folder's manager holds its subtasks until flushed, in their order
                drop.AddSyncTask(new SubTask { TaskName = "LOCALCREATEFOLDER", Para1 = local + "/f", CreateTime = DateTime.Now });
                drop.AddSyncTask(new SubTask { TaskName = "LOCALDELETE", Para1 = local + "/g", CreateTime = DateTime.Now });
                Assert.Empty(Mine(local));
                drop.Flush();
                Assert.Equal(new[] { "LOCALCREATEFOLDER " + local + "/f", "LOCALDELETE " + local + "/g" }, Mine(local));
            }
            finally
            {
                drop.StopMonitor();
                foreach (JToken t in Page("/mmc/pending_subtasks.js", id).Where(t => ((string)t["Para1"]).Contains(g)))
                    SubTaskMgr.DeleteSubTask(id, (long)t["Index"]);
                Assert.True(TaskScheduler.ResumeSync());
            }
        }

        // the page's answer (its Reason) as JSON
        private static JToken Page(string path, string body = null)
        {
            string answer = body == null ? ClientFixture.Get(path) : ClientFixture.Post(path, body);
            return JToken.Parse((string)JObject.Parse(answer)["Reason"]);
        }

        // the pending subtasks of the sync task on paths with this part, as "NAME Para1"
        private static string[] Mine(string part)
        {
            return Page("/mmc/pending_subtasks.js", TaskScheduler.SystemSyncTaskId).Where(t => ((string)t["Para1"]).Contains(part))
                .Select(t => t["TaskName"] + " " + t["Para1"]).ToArray();
        }

        // a download of a file the cloud does not have yet, failed, and the file then put in the cloud
        private string FailedDownload()
        {
            string name = "/late-" + Guid.NewGuid().ToString("N") + ".txt";
            string local = Path.Combine(mClient.Profile, "late", name.TrimStart('/'));
            Assert.True(TaskScheduler.AddSyncTask("DOWNLOAD", false, name, local));
            Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Post("/mmc/failed_subtasks.js", TaskScheduler.SystemSyncTaskId).Contains(name), 60));
            mClient.CloudPut(name, "arrived");
            return local;
        }
    }
}
