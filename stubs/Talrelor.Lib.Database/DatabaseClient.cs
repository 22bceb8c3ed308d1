/*
 * Stand-in for the product server's database client (Talrelor.Lib.Database.DatabaseClient), which
 * 005 ReflectionUtils reaches by name: Database Ping calls the static PingDatabase, and Upgrade
 * IsAppServerUpgraded runs `select version from COR_DBVersion` through CreateConnection,
 * CreateCommand, ExecuteReader, Read and GetString("version"). The database is the deployment
 * repository's store folder (DEPLOYMENT_REPOSITORY_STORE); COR_DBVersion holds what the repository's
 * SaveDBVersion stored. A statement it does not know fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Talrelor.Deployment.Repository;

namespace Talrelor.Lib.Database
{
    /// <summary>
    /// Connects to the deployment database.
    /// </summary>
    public static class DatabaseClient
    {
        /// <summary>Throws unless the database (the store folder) is there.</summary>
        public static void PingDatabase()
        {
            DeploymentStore.Open();
        }

        /// <summary>An open connection; throws when the database is not there.</summary>
        public static DatabaseConnection CreateConnection()
        {
            DeploymentStore.Open();
            return new DatabaseConnection();
        }
    }

    /// <summary>A connection to the store.</summary>
    public class DatabaseConnection : IDisposable
    {
        public DatabaseCommand CreateCommand(string sql)
        {
            return new DatabaseCommand(sql);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>One SQL statement; only `select version from COR_DBVersion` is known.</summary>
    public class DatabaseCommand : IDisposable
    {
        private readonly string _sql;

        internal DatabaseCommand(string sql)
        {
            _sql = sql;
        }

        public DatabaseReader ExecuteReader()
        {
            var normalized = Regex.Replace(_sql ?? string.Empty, @"\s+", " ").Trim().TrimEnd(';');
            if (!normalized.Equals("select version from COR_DBVersion", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unknown statement: " + _sql);

            var rows = new List<Dictionary<string, string>>();
            var path = DeploymentStore.File("COR_DBVersion.txt");
            if (File.Exists(path))
                rows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "version", File.ReadAllText(path).Trim() } });
            return new DatabaseReader(rows);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Reads the rows of a query, one at a time.</summary>
    public class DatabaseReader : IDisposable
    {
        private readonly List<Dictionary<string, string>> _rows;
        private int _row = -1;

        internal DatabaseReader(List<Dictionary<string, string>> rows)
        {
            _rows = rows;
        }

        /// <summary>Moves to the next row; false when there is none.</summary>
        public bool Read()
        {
            return ++_row < _rows.Count;
        }

        /// <summary>The current row's value of the named column.</summary>
        public string GetString(string column)
        {
            if (_row < 0 || _row >= _rows.Count)
                throw new InvalidOperationException("No current row");
            return _rows[_row][column];
        }

        public void Dispose()
        {
        }
    }
}
