// Stand-in for the Uni ERP's client connection (Fennotor.Interop.UniV3). The ERP's SQL Server
// cannot be had here: the T-SQL that the Smartdok plug-ins write is rewritten and handed to
// MariaDB. Parameters are positional: @1, @2, ...
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Fennotor.Interop.UniV3
{
    /// <summary>The ERP's session: here only the database it reaches and the client number.</summary>
    public class US
    {
        public string ConnectionString { get; set; }
        public int ClientNo { get; set; }
    }
}

namespace Fennotor.Interop.UniV3.UserConnections
{
    public interface IUniClientConnection
    {
        US US { get; }
        int ClientNo { get; }
        IList<T> GetList<T>(string sql, params object[] args);
        T GetSQL<T>(string sql, params object[] args);
        T GetSQLDefault<T>(string sql, T defaultValue, params object[] args);
        IDictionary<string, object> GetDict(string sql, params object[] args);
        int Execute(string sql, params object[] args);
        DataTable ExecuteDataTable(string sql, params object[] args);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }

    public static class ConnectionHelper
    {
        public static IUniClientConnection CreateUniClientConnectionFromUS(US us) => new UniClientConnection(us);
    }

    public class UniClientConnection : IUniClientConnection
    {
        private static readonly Regex Top = new Regex(@"\bTOP\s+(\d+)\s", RegexOptions.IgnoreCase);
        private readonly MySqlConnection _connection;
        private MySqlTransaction _transaction;

        public UniClientConnection(US us)
        {
            US = us;
            _connection = new MySqlConnection(new MySqlConnectionStringBuilder(us.ConnectionString) { AllowUserVariables = true }.ConnectionString);
        }

        public US US { get; }
        public int ClientNo => US.ClientNo;

        public IList<T> GetList<T>(string sql, params object[] args) =>
            ExecuteDataTable(sql, args).Rows.Cast<DataRow>().Select(row => To<T>(row[0])).ToList();

        public T GetSQL<T>(string sql, params object[] args)
        {
            var rows = ExecuteDataTable(sql, args).Rows;
            if (rows.Count == 0) throw new InvalidOperationException("The query gave no row: " + sql);
            return To<T>(rows[0][0]);
        }

        public T GetSQLDefault<T>(string sql, T defaultValue, params object[] args)
        {
            var rows = ExecuteDataTable(sql, args).Rows;
            return rows.Count == 0 || rows[0][0] is DBNull ? defaultValue : To<T>(rows[0][0]);
        }

        /// <summary>The first row by column name, DBNull as null; empty when there is none.</summary>
        public IDictionary<string, object> GetDict(string sql, params object[] args)
        {
            var table = ExecuteDataTable(sql, args);
            var row = new Dictionary<string, object>();
            if (table.Rows.Count > 0)
                foreach (DataColumn column in table.Columns)
                    row[column.ColumnName] = Value(table.Rows[0][column]);
            return row;
        }

        public int Execute(string sql, params object[] args) => Command(sql, args).ExecuteNonQuery();

        public DataTable ExecuteDataTable(string sql, params object[] args)
        {
            var table = new DataTable();
            using (var reader = Command(sql, args).ExecuteReader())
                table.Load(reader);
            return table;
        }

        public void BeginTransaction() => _transaction = Open().BeginTransaction();

        public void CommitTransaction()
        {
            _transaction.Commit();
            _transaction = null;
        }

        public void RollbackTransaction()
        {
            _transaction.Rollback();
            _transaction = null;
        }

        private MySqlConnection Open()
        {
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
                new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',IGNORE_SPACE')", _connection).ExecuteNonQuery();
            }
            return _connection;
        }

        private MySqlCommand Command(string sql, object[] args)
        {
            var command = new MySqlCommand(Rewrite(sql), Open(), _transaction);
            for (var i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@" + (i + 1), args[i]);
            return command;
        }

        /// <summary>The T-SQL that these files use, as MariaDB takes it.</summary>
        public static string Rewrite(string sql)
        {
            // Only the c, t and y databases lose the empty part of db..table. SQL Server takes
            // that form for any database, so another prefix reaches MariaDB unchanged.
            sql = Regex.Replace(sql, @"\b([cty])\.\.", "$1.");
            sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
            // Only a CONVERT to DATETIME, style 121, whose value has no comma or parenthesis
            // becomes a CAST. SQL Server takes any expression there, but other forms pass here
            // unchanged.
            sql = Regex.Replace(sql, @"\bCONVERT\(\s*DATETIME\s*,\s*([^,()]+?)\s*,\s*121\s*\)", "CAST($1 AS DATETIME(3))", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bgetdate\(\)", "NOW()", RegexOptions.IgnoreCase);
            // The declared variable becomes a session user variable that keeps its value on this
            // connection, unlike a T-SQL local variable, which ends with its batch.
            sql = Regex.Replace(sql, @"\bDECLARE\s+(@\w+)\s+\w+\s*=", "SET $1 =", RegexOptions.IgnoreCase);
            // TOP n becomes LIMIT n at the end of its own SELECT: the closing parenthesis of a
            // sub-select, the statement's semicolon or the end of the text.
            for (var top = Top.Match(sql); top.Success; top = Top.Match(sql))
            {
                int start = top.Index + top.Length, end = start, depth = 0;
                for (; end < sql.Length; end++)
                {
                    var c = sql[end];
                    if (c == '(') depth++;
                    else if ((c == ')' && --depth < 0) || (c == ';' && depth == 0)) break;
                }
                sql = sql.Substring(0, top.Index) + sql.Substring(start, end - start) + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>
        /// Through Value, any text that reads as yyyy-MM-dd HH:mm:ss comes back as a DateTime, even
        /// from a text column, where SQL Server gives the string.
        /// </summary>
        private static T To<T>(object value) => (T)Convert.ChangeType(Value(value), typeof(T), CultureInfo.InvariantCulture);

        // MariaDB gives ISNULL(a date, 0) as text where SQL Server keeps a date.
        private static object Value(object value) =>
            value is DBNull ? null
            : value is string text && DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date
            : value;
    }
}

namespace Fennotor.Connections.USInterop
{
    using Fennotor.Interop.UniV3;

    public class USUniConnectionInfo
    {
        public USUniConnectionInfo(US us)
        {
            US = us;
        }

        public US US { get; }
    }
}
