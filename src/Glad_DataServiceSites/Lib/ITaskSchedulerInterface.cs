using System;

namespace PelleNex
{
    // the device's task scheduler as the UI reaches it (ClientOSEnv.DeviceTaskScheduler, a DevScheduler)
    public interface ITaskSchedulerInterface
    {
        // runs the system sync tasks' pending and failed subtasks now
        void StartNowSyncTask();
    }
}
