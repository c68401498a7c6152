/*
 * Starts and stops the client's services in a fixed order. Start brings up the task scheduler, the
 * client file system and the cloud proxy, plus the restore manager on platforms other than OSX. In
 * DotNetOnlyClient mode it also starts the task process and the attached folders. Stop shuts these
 * down roughly in reverse order and then restarts WebUICmdCenter. Initialize only starts the local
 * web server.
 */
using user;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace PelleNex
{
    /*
     * This class get the file system ready to use
     */
    public class ClientDevicesMgr
    {
        public static bool Start()
        {
            // The scheduler is initialized before anything else starts. In Stop it is
            // uninitialized only after the other services have been stopped.
            TaskScheduler.Initialize();
            ClientFileSystem.Start();
            CloudPorxy.Start();
            if (ClientOSEnv.ClientEnvType != EnvOSType.OSX)
            {
                DraviFen.RestoreManager.Start();
            }

            if(ClientOSEnv.DotNetOnlyClient)
            {
                TaskScheduler.StartTaskProcess();
                // Attached folders start after the task process, and in Stop they are stopped
                // before it.
                AttachedFolderMgr.Start();             
            }
            
            return true;
        }

        public static bool Stop()
        {
            if (ClientOSEnv.DotNetOnlyClient)
            {
                AttachedFolderMgr.Stop();
                // the drive's sync tasks still waiting for their interval go to the sync task before it stops
                SyncTaskMgr.Stop();
                TaskScheduler.StopTaskProcess();
            }
            CloudPorxy.Stop();
            ClientFileSystem.Stop();
            TaskScheduler.UnInitialize();
            // WebUICmdCenter is restarted as the last step of Stop, after every other service has
            // shut down.
            WebUICmdCenter.Restart();
            return true;
        }

        public static bool Initialize()
        {
            LocalWebServer.Start();
            return true;
        }

        public static bool Uninitialize()
        {
            return true;
        }

    }
}
