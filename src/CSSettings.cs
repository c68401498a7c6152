using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /*
     * The client's user settings, grouped by tag (attached_folders, acct_info, device, ...).
     */
    public static class CSSettings
    {
        private static SqliteConnection Open()
        {
            return ClientDB.Connect("CREATE TABLE IF NOT EXISTS cs_settings(name TEXT, value TEXT, tag TEXT, PRIMARY KEY(name, tag))");
        }

        public static List<user.NamedValue> GetUserSettings(string Tag)
        {
            List<user.NamedValue> result = new List<user.NamedValue>();
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT name, value FROM cs_settings WHERE tag=$0 ORDER BY name", Tag))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    result.Add(new user.NamedValue(r.GetString(0), ClientDB.Text(r, 1)));
            }
            return result;
        }

        public static string GetSingleUserSetting(string Name, string Tag)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT value FROM cs_settings WHERE name=$0 AND tag=$1", Name, Tag))
            {
                object o = cmd.ExecuteScalar();
                return (o == null || o is DBNull) ? null : (string)o;
            }
        }

        public static bool AddOrUpdateUserSetting(string Name, string Value, string Tag)
        {
            try
            {
                using (SqliteConnection conn = Open())
                {
                    ClientDB.Execute(conn, "INSERT OR REPLACE INTO cs_settings(name, value, tag) VALUES($0, $1, $2)", Name, Value, Tag);
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CSSettings][set]" + Name + "," + Tag + "," + ex.Message);
                return false;
            }
        }

        public static bool DeleteUserSetting(string Name, string Tag)
        {
            using (SqliteConnection conn = Open())
            {
                return ClientDB.Execute(conn, "DELETE FROM cs_settings WHERE name=$0 AND tag=$1", Name, Tag) > 0;
            }
        }
    }
}
