// STAND-IN for SQL Server (no server can run here): the System.Data.SqlClient members that WelreVia
// calls, compiled into WelreVia as internal classes (they take the place of System.Data's) and
// handing on to SQLite through Mono.Data.Sqlite. A catalog is the file <Initial Catalog>.db in the
// folder named by the appSetting "sqldatafolder" (relative to the application folder), created
// from CompanyDatabase.sql beside WelreVia.dll on first open. See SqlCommand.cs for how commands run.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder()
        {
        }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        public string InitialCatalog
        {
            get { return Get("Initial Catalog"); }
            set { this["Initial Catalog"] = value; }
        }

        public bool IntegratedSecurity
        {
            get { return Get("Integrated Security") == true.ToString(); }
            set { this["Integrated Security"] = value; }
        }

        public string UserID
        {
            get { return Get("User ID"); }
            set { this["User ID"] = value; }
        }

        public string Password
        {
            get { return Get("Password"); }
            set { this["Password"] = value; }
        }

        private string Get(string keyword)
        {
            object value;
            return TryGetValue(keyword, out value) ? Convert.ToString(value) : string.Empty;
        }
    }

    internal sealed class SqlConnection : IDisposable
    {
        private static readonly object SchemaLock = new object();
        private static string[] tableStatements;
        private static Dictionary<string, string> procedures;

        public SqlConnection(string connectionString)
        {
            string folder = ConfigurationManager.AppSettings["sqldatafolder"] ?? "SqlData";
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(folder);
            FileName = Path.Combine(folder, new SqlConnectionStringBuilder(connectionString).InitialCatalog + ".db");
            Connection = new SqliteConnection(string.Format("Data Source={0};Version=3;Default Timeout=30", FileName));
        }

        internal string FileName { get; private set; }

        internal SqliteConnection Connection { get; private set; }

        public void Open()
        {
            LoadSchema();
            lock (SchemaLock)
            {
                bool created = !File.Exists(FileName);
                Connection.Open();
                if (created)
                {
                    foreach (string statement in tableStatements)
                    {
                        using (SqliteCommand command = new SqliteCommand(statement, Connection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        /// <summary>
        /// The body of the stored procedure of that name, or null. In the schema a batch (ended by
        /// a line "GO") that starts "CREATE PROCEDURE name AS" is a procedure; every other batch
        /// creates the catalog.
        /// </summary>
        internal static string Procedure(string name)
        {
            LoadSchema();
            string body;
            return procedures.TryGetValue(name, out body) ? body : null;
        }

        private static void LoadSchema()
        {
            lock (SchemaLock)
            {
                if (procedures != null)
                    return;
                string schemaFile = Path.Combine(Path.GetDirectoryName(typeof(SqlConnection).Assembly.Location), "CompanyDatabase.sql");
                string[] batches = Regex.Split(File.ReadAllText(schemaFile), @"^\s*GO\s*$", RegexOptions.Multiline)
                    .Select(batch => Regex.Replace(batch, @"^\s*--.*$", string.Empty, RegexOptions.Multiline).Trim())
                    .Where(batch => batch.Length > 0).ToArray();
                Regex header = new Regex(@"^CREATE\s+PROCEDURE\s+(\w+)\s+AS\s", RegexOptions.IgnoreCase);
                procedures = batches.Where(batch => header.IsMatch(batch)).ToDictionary(
                    batch => header.Match(batch).Groups[1].Value, batch => header.Replace(batch, string.Empty), StringComparer.OrdinalIgnoreCase);
                tableStatements = batches.Where(batch => !header.IsMatch(batch)).ToArray();
            }
        }
    }
}
