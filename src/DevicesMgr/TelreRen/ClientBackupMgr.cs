using System;
using user;

namespace PelleNex
{
    public static class ClientBackupMgr
    {
        public static Result AddNewBackupSet(string Para) { throw new NotImplementedException(); }
        public static Result EditBackupSet(string Para) { throw new NotImplementedException(); }
        public static Result DeleteBackupSet(string Para) { throw new NotImplementedException(); }
        public static Result PauseBackupSet(string Para) { throw new NotImplementedException(); }
        public static Result ResumeBackupSet(string Para) { throw new NotImplementedException(); }
        public static Result ForceStartBackupSet(string Para) { throw new NotImplementedException(); }
        public static Result AddTargetFolder(string Para) { throw new NotImplementedException(); }
        public static Result EditTargetFolder(string Para) { throw new NotImplementedException(); }
        public static Result DeleteTargetFolder(string Para) { throw new NotImplementedException(); }
        public static Result PollBackupSetRun(string Para) { throw new NotImplementedException(); }
        public static Result AddSnapshot(string Para) { throw new NotImplementedException(); }
        public static Result DeleteRestoreTask(string Para) { throw new NotImplementedException(); }
        public static Result GetRestoreAudit(string Para) { throw new NotImplementedException(); }
        public static Result PollRestoreTaskStatus(string Para) { throw new NotImplementedException(); }
        public static Result AddRestoreTask(string Para) { throw new NotImplementedException(); }
        // called by a backup or restore ScheduledTask when its run is due: queues the run's subtasks, answers the next run time
        public static DateTime OnScheduledRun(ScheduledTask Task, WOSCheduledTask Scheduled) { throw new NotImplementedException(); }
    }
}
