using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ZallaTix.Managers
{
    /// <summary>
    /// The SQLite database in the application-data folder "Daltevel", which the wizard makes
    /// before it calls CreateDatabase.
    /// </summary>
    public static class DatabaseManager
    {
        internal static string DatabasePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Daltevel", "ZallaTix.db");

        internal static SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection("Data Source=" + DatabasePath);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates the database file and its table when missing; an existing database keeps its rows.
        /// </summary>
        public static void CreateDatabase()
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS Password (Value TEXT NOT NULL)";
            command.ExecuteNonQuery();
        }
    }
}
