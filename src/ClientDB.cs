using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /*
     * The client's one SQLite file in the profile folder: settings, file-system tables,
     * scheduled tasks, subtasks, locks and recent items all live in it.
     */
    public static class ClientDB
    {
        private static string mConnectionString = null;
        private static readonly HashSet<string> mSchemasMade = new HashSet<string>();

        public static void Open(string ProfileFolder)
        {
            Directory.CreateDirectory(ProfileFolder);
            mConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(ProfileFolder, "pellenex.db"),
                DefaultTimeout = 30
            }.ToString();
            lock (mSchemasMade)
                mSchemasMade.Clear();
            using (SqliteConnection conn = Connect())
            {
                Execute(conn, "PRAGMA journal_mode=WAL;");
            }
        }

        public static SqliteConnection Connect()
        {
            if (mConnectionString == null)
                throw new InvalidOperationException("settings store not opened");
            SqliteConnection conn = new SqliteConnection(mConnectionString);
            conn.Open();
            return conn;
        }

        // a connection, its caller's tables made the first time (Schema: the CREATE ... IF NOT EXISTS statements)
        public static SqliteConnection Connect(string Schema)
        {
            SqliteConnection conn = Connect();
            lock (mSchemasMade)
            {
                if (!mSchemasMade.Contains(Schema))
                {
                    Execute(conn, Schema);
                    mSchemasMade.Add(Schema);
                }
            }
            return conn;
        }

        public static int Execute(SqliteConnection conn, string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        // parameters are named $0, $1, ... in the order given
        public static SqliteCommand Command(SqliteConnection conn, string sql, params object[] args)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        // a text column of a row, "" when it is NULL
        public static string Text(SqliteDataReader r, int i)
        {
            return r.IsDBNull(i) ? "" : r.GetString(i);
        }
    }
}
