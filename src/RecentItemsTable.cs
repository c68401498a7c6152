using System;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    // the last change that this client sent to the cloud for a path; ChangeId is UTC ticks, as the cloud's change ids
    public class RecentChangeItem
    {
        public long ChangeId { get; set; }
    }

    /*
     * The local changes this client has sent to the cloud, a row a cloud path with the time it was sent
     * (table recent_items), so that a cloud change older than the local one does not undo it.
     */
    public static class RecentItemsTable
    {
        private static SqliteConnection Open()
        {
            return ClientDB.Connect("CREATE TABLE IF NOT EXISTS recent_items(path TEXT PRIMARY KEY COLLATE NOCASE, change_id INTEGER)");
        }

        // remembers that the client has just changed FullPath in the cloud
        public static void AddLocalChange(string FullPath)
        {
            try
            {
                using (SqliteConnection conn = Open())
                {
                    ClientDB.Execute(conn, "INSERT OR REPLACE INTO recent_items(path, change_id) VALUES($0, $1)", FullPath, DateTime.UtcNow.Ticks);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][add]" + FullPath + ", ex:" + ex.Message);
            }
        }

        // the local change of FullPath when it is newer than the cloud change ChangeId, else null
        public static RecentChangeItem GetFileLastChange(string FullPath, long ChangeId)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT change_id FROM recent_items WHERE path=$0", FullPath ?? ""))
            {
                object o = cmd.ExecuteScalar();
                if (o == null || o is DBNull)
                    return null;
                long local = Convert.ToInt64(o);
                if (local <= ChangeId)
                    return null;
                RecentChangeItem item = new RecentChangeItem();
                item.ChangeId = local;
                return item;
            }
        }
    }
}
