// STAND-IN for SQL Server, part 2 (see SqlConnection.cs): commands, parameters and readers.
// "[dbo]." and "dbo." are dropped; a CommandText that is only a procedure name runs that
// procedure's block from the schema, statement by statement, the last one answering; the PIVOT
// that QueryWorkflowInstances builds becomes grouped conditional aggregation; the day-truncating
// cast of HostHelper.ProcessFilter becomes SQLite's date(); a ReturnValue parameter gets the
// block's last scalar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
            Direction = ParameterDirection.Input;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }

        public ParameterDirection Direction { get; set; }
    }

    internal sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> parameters = new List<SqlParameter>();

        public SqlParameter this[string parameterName]
        {
            // An unknown name throws InvalidOperationException from First here, where SqlClient's
            // indexer throws IndexOutOfRangeException.
            get { return parameters.First(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)); }
        }

        public SqlParameter Add(SqlParameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }

        public IEnumerator<SqlParameter> GetEnumerator()
        {
            return parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public void Close()
        {
            reader.Close();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    internal sealed class SqlCommand
    {
        private static readonly Regex Pivot = new Regex(
            @"^(?<head>.*?)FROM\s*\((?<inner>.*)\)\s*AS\s+(?<source>\w+)\s*PIVOT\s*\(\s*(?<aggregate>\w+)\s*\(\s*(?<value>\w+)\s*\)\s*FOR\s+(?<for>\w+)\s+IN\s*\((?<columns>.*?)\)\s*\)\s*AS\s+(?<alias>\w+)(?<tail>.*)$",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            CommandType = CommandType.Text;
            Parameters = new SqlParameterCollection();
        }

        public string CommandText { get; set; }

        public SqlConnection Connection { get; set; }

        public CommandType CommandType { get; set; }

        public SqlParameterCollection Parameters { get; set; }

        public SqlDataReader ExecuteReader()
        {
            // Only the last statement's rows reach the reader, and it has no NextResult; SQL
            // Server hands each SELECT of a batch or procedure back as its own result set.
            return new SqlDataReader(PrepareLast().ExecuteReader());
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand last = PrepareLast())
            {
                object value = last.ExecuteScalar();
                // DBNull becomes null here, unlike SqlClient, whose ExecuteScalar gives
                // DBNull.Value for a null first cell and null only when there is no row.
                return value is DBNull ? null : value;
            }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand last = PrepareLast())
            {
                SqlParameter returnValue = Parameters.FirstOrDefault(p => p.Direction == ParameterDirection.ReturnValue);
                if (returnValue == null)
                {
                    return last.ExecuteNonQuery();
                }
                // With a ReturnValue parameter, SqlClient fills it with the procedure's RETURN
                // status and the method gives the affected row count. Here the parameter gets the
                // last statement's first cell as an int (0 when empty or null), and the method
                // returns that value instead of a row count.
                object scalar = last.ExecuteScalar();
                returnValue.Value = scalar == null || scalar is DBNull ? 0 : Convert.ToInt32(scalar);
                return (int)returnValue.Value;
            }
        }

        /// <summary>Runs every statement but the last and returns the last, ready to run.</summary>
        private SqliteCommand PrepareLast()
        {
            string text = Regex.Replace(CommandText, @"\[dbo\]\.|\bdbo\.", string.Empty, RegexOptions.IgnoreCase).Trim();
            string sql = SqlConnection.Procedure(text.Trim('[', ']')) ?? text;
            sql = Regex.Replace(sql, @"CAST\(FLOOR\(CAST\(COALESCE\((\w+), ''\) AS FLOAT\)\) AS DATETIME\)", "date($1)", RegexOptions.IgnoreCase);
            sql = RewritePivot(sql);
            string[] statements = Regex.Split(sql, @";\s*(?:\r?\n|$)").Where(s => s.Trim().Length > 0).ToArray();
            for (int i = 0; i < statements.Length - 1; i++)
            {
                using (SqliteCommand command = Create(statements[i]))
                {
                    command.ExecuteNonQuery();
                }
            }
            return Create(statements[statements.Length - 1]);
        }

        private SqliteCommand Create(string statement)
        {
            SqliteCommand command = new SqliteCommand(statement, Connection.Connection);
            foreach (SqlParameter parameter in Parameters.Where(p => p.Direction != ParameterDirection.ReturnValue &&
                Regex.IsMatch(statement, Regex.Escape(p.ParameterName) + @"\b", RegexOptions.IgnoreCase)))
            {
                object value = parameter.Value is Enum ? Convert.ToInt32(parameter.Value) : parameter.Value ?? DBNull.Value;
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName, value));
            }
            return command;
        }

        /// <summary>
        /// "SELECT * FROM (inner) AS src PIVOT (agg(value) FOR name IN ([a], [b])) AS alias tail"
        /// becomes "SELECT * FROM (SELECT other columns, agg(CASE WHEN name = 'a' THEN value END)
        /// AS [a], ... FROM (inner) AS src GROUP BY other columns) AS alias tail".
        /// </summary>
        private static string RewritePivot(string sql)
        {
            Match pivot = Pivot.Match(sql);
            if (!pivot.Success)
                return sql;
            string inner = pivot.Groups["inner"].Value;
            Match select = Regex.Match(inner, @"^\s*SELECT\s+(?<list>.*?)\s+FROM\s", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string[] grouped = select.Groups["list"].Value.Split(',')
                .Select(item => Regex.Match(item.Trim(), @"(?:\s+as\s+|\.)\[?(?<name>[^\[\].\s]+)\]?$|^(?<name>\w+)$", RegexOptions.IgnoreCase).Groups["name"].Value)
                .Where(name => !string.Equals(name, pivot.Groups["for"].Value, StringComparison.OrdinalIgnoreCase) &&
                               !string.Equals(name, pivot.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))
                .Select(name => "[" + name + "]").ToArray();
            IEnumerable<string> pivoted = Regex.Matches(pivot.Groups["columns"].Value, @"\[((?:[^\]]|\]\])*)\]").Cast<Match>()
                .Select(column => column.Groups[1].Value.Replace("]]", "]"))
                .Select(name => string.Format("{0}(CASE WHEN [{1}] = '{2}' THEN [{3}] END) AS [{4}]", pivot.Groups["aggregate"].Value,
                    pivot.Groups["for"].Value, name.Replace("'", "''"), pivot.Groups["value"].Value, name.Replace("]", "]]")));
            return string.Format("{0}FROM (SELECT {1} FROM ({2}) AS {3} GROUP BY {4}) AS {5}{6}", pivot.Groups["head"].Value,
                string.Join(", ", grouped.Concat(pivoted)), inner, pivot.Groups["source"].Value, string.Join(", ", grouped),
                pivot.Groups["alias"].Value, pivot.Groups["tail"].Value);
        }
    }
}
