using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /*
     * The device's settings: device policy settings are read here by name
     * (EnableDistributedLocking, MacLockProcess, DomainOfflineFolderList, ...).
     */
    public static class WOSSettings
    {
        private const string TableName = "wos_settings";

        public static string GetString(string Key)
        {
            return NamedSettings.Get(TableName, Key);
        }

        public static void SetString(string Key, string Value)
        {
            NamedSettings.Set(TableName, Key, Value);
        }

        public static bool GetBoolean(string Key, bool DefaultValue)
        {
            string v = GetString(Key);
            bool b;
            if (string.IsNullOrEmpty(v) || !bool.TryParse(v.Trim(), out b))
                return DefaultValue;
            return b;
        }

        public static List<user.NamedValue> GetAll()
        {
            return NamedSettings.GetAll(TableName);
        }
    }

    /*
     * The signed-in user's own settings (the change feed's last change id, ...).
     */
    public static class WOSUserSettings
    {
        private const string TableName = "wos_user_settings";

        public static string GetString(string Key)
        {
            return NamedSettings.Get(TableName, Key);
        }

        public static void SetString(string Key, string Value)
        {
            NamedSettings.Set(TableName, Key, Value);
        }
    }

    // a name/value table in the client's database
    static class NamedSettings
    {
        public static string Get(string Table, string Key)
        {
            using (SqliteConnection conn = Open(Table))
            {
                using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT value FROM " + Table + " WHERE name=$0", Key))
                {
                    object o = cmd.ExecuteScalar();
                    return (o == null || o is DBNull) ? null : (string)o;
                }
            }
        }

        public static void Set(string Table, string Key, string Value)
        {
            using (SqliteConnection conn = Open(Table))
            {
                ClientDB.Execute(conn, "INSERT OR REPLACE INTO " + Table + "(name, value) VALUES($0, $1)", Key, Value);
            }
        }

        public static List<user.NamedValue> GetAll(string Table)
        {
            List<user.NamedValue> result = new List<user.NamedValue>();
            using (SqliteConnection conn = Open(Table))
            {
                using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT name, value FROM " + Table + " ORDER BY name"))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        result.Add(new user.NamedValue(r.GetString(0), ClientDB.Text(r, 1)));
                }
            }
            return result;
        }

        private static SqliteConnection Open(string Table)
        {
            return ClientDB.Connect("CREATE TABLE IF NOT EXISTS " + Table + "(name TEXT PRIMARY KEY, value TEXT)");
        }
    }
}
