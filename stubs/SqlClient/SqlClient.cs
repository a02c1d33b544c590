// STAND-IN for SQL Server's client library (Microsoft.Data.SqlClient), which has no server to talk to
// here. It keeps only the members the actor manager calls and hands the SQL on to SQLite through Mono's
// Mono.Data.Sqlite. The connection string's Database names the SQLite file <Database>.db beside the
// program; when that file is missing it is made from <Database>.sql there. SQLite has no two-argument
// ISNULL, so each ISNULL( call is handed on as IFNULL(, which does the same.
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;
        private readonly string _db;

        public SqlConnection(string connectionString)
        {
            var m = Regex.Match(connectionString, @"(?:^|;)\s*(?:Database|Initial Catalog)\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("connection string names no Database");
            _db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m.Groups[1].Value.Trim());
            Inner = new SqliteConnection("Data Source=" + _db + ".db");
        }

        public void Open()
        {
            bool fresh = !File.Exists(_db + ".db");
            if (fresh && !File.Exists(_db + ".sql")) throw new IOException("no database " + _db + ".db");
            Inner.Open();
            if (!fresh) return;
            using (var c = new SqliteCommand(File.ReadAllText(_db + ".sql"), Inner)) c.ExecuteNonQuery();
        }

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlCommand : IDisposable
    {
        private readonly SqliteCommand _inner;

        public SqlCommand(string sql, SqlConnection connection)
        {
            _inner = new SqliteCommand(Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase), connection.Inner);
        }

        public object ExecuteScalar() => _inner.ExecuteScalar();
        public SqlDataReader ExecuteReader() => new SqlDataReader(_inner.ExecuteReader());
        public void Dispose() => _inner.Dispose();
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly IDataReader _inner;
        internal SqlDataReader(IDataReader inner) { _inner = inner; }

        public bool Read() => _inner.Read();
        public bool IsDBNull(int i) => _inner.IsDBNull(i);
        public object this[int i] => _inner[i];
        public void Dispose() => _inner.Dispose();
    }
}
