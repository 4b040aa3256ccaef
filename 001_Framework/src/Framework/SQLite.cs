/*
 * Wraps one connection from SqliteBackend: the constructor opens it at once, queries go through
 * ExecuteQuery, and the latest reader is kept so CloseSqlConnection can dispose it before closing.
 */
using System;
using UnityEngine;

namespace Framework
{
    public class SQLite
    {
        private ISqliteConnection dbConnection;

        private string dbCommand;

        private ISqliteDataReader reader;

        public SQLite(string connectionString)
        {
            OpenDB(connectionString);
        }

        public void OpenDB(string connectionString)
        {
            // Failures are logged and thrown on, so the caller never gets an unopened connection.
            try
            {
                dbConnection = SqliteBackend.open(connectionString);
                dbConnection.Open();
            }
            catch (Exception ex)
            {
                Debug.Log(ex.ToString());
                throw;
            }
        }

        public void CloseSqlConnection()
        {
            dbCommand = null;
            if (reader != null)
            {
                reader.Dispose();
            }

            if (dbConnection != null)
            {
                dbConnection.Close();
            }
        }

        public ISqliteDataReader ExecuteQuery(string sqlQuery)
        {
            dbCommand = sqlQuery;
            // Each call replaces the stored reader, so earlier readers are no longer tracked and
            // CloseSqlConnection does not dispose them.
            reader = dbConnection.ExecuteReader(sqlQuery);
            return reader;
        }

        public ISqliteDataReader ReadFullTable(string tableName)
        {
            // The table name is concatenated into the SQL text as given, so it must be a valid
            // identifier.
            return ExecuteQuery("SELECT * FROM " + tableName);
        }
    }
}
