/*
 * Plain settable properties describing the running client: product, version, user, quota, sync
 * status and pause state, with no logic.
 */
using System.Runtime;
using System.Security.Principal;

namespace PelleNex
{
    public class GladClientSysInfo
    {
        public string ProductName { get; set; }
        public string ClientVer { get; set; }
        public string CurrentUserName { get; set; }
        public string StorageQuota { get; set; }
        public string SyncTaskStatus { get; set; }
        public bool Paused { get; set; }
    }
}
