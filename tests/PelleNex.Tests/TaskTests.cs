using System;
using System.IO;
using System.Text;
using Xunit;

namespace PelleNex.Tests
{
    // issue 4: sync tasks and the task scheduler, through the MMC pages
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
                Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Post("/mmc/pending_subtasks.js", TaskScheduler.SystemSyncTaskId).Contains("while-paused.txt"), 20));
                Assert.False(File.Exists(Path.Combine(mClient.CloudRoot, "while-paused.txt")));
            }
            finally
            {
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/resume_sync.js", ""));
            }
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(mClient.CloudRoot, "while-paused.txt")), 30));
            Assert.Contains("\\\"Paused\\\":false", ClientFixture.Get("/mmc/sys_info.js"));
        }

        [Fact]
        public void TaskPagesListTheTasksAndRefuseBadRequests()
        {
            Assert.Contains("runningTasksCount", ClientFixture.Post("/mmc/subtasks_summary.js", TaskScheduler.SystemSyncTaskId));
            Assert.Contains("Invalid Task ID", ClientFixture.Post("/mmc/subtasks_summary.js", "no-such-task"));
            Assert.Contains("Bad parameter", ClientFixture.Post("/mmc/delete_subtask.js", "only-one-line"));
            Assert.Contains("System Sync Task", ClientFixture.Get("/mmc/refresh_scheduled_tasks.js"));
            Assert.Contains("System Sync Task", ClientFixture.Get("/tasks/status"));
            Assert.Contains("TaskState", ClientFixture.Get("/mmc/sync_status.js"));
        }

        [Fact]
        public void FailedSubtaskIsRetriedWhenTheTaskResumes()
        {
            string local = Path.Combine(mClient.Profile, "retry", "later.txt");
            Assert.True(TaskScheduler.AddSyncTask("DOWNLOAD", false, "/later.txt", local));
            Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Post("/mmc/failed_subtasks.js", TaskScheduler.SystemSyncTaskId).Contains("later.txt"), 30));

            mClient.CloudPut("/later.txt", "arrived");
            Assert.True(TaskScheduler.ResumeScheduledTask(TaskScheduler.SystemSyncTaskId).Success);
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(local) && File.ReadAllText(local) == "arrived", 30));
            Assert.DoesNotContain("later.txt", ClientFixture.Post("/mmc/failed_subtasks.js", TaskScheduler.SystemSyncTaskId));
        }
    }
}
