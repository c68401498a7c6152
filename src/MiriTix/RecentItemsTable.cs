using System;

namespace PelleNex
{
    public class RecentChangeItem
    {
        public long ChangeId { get; set; }
    }

    public static class RecentItemsTable
    {
        public static RecentChangeItem GetFileLastChange(string FullPath, long ChangeId) { throw new NotImplementedException(); }
    }
}
