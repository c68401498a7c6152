using System;

namespace PelleNex
{
    public interface ITaskSchedulerInterface
    {
        void StartNowSyncTask();
    }
}
