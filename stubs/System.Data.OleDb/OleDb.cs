/*
 * Stand-in for System.Data.OleDb, which Mono does not implement (and whose connection finalizer
 * ends the process). Compiled into ManagementConsole.Business off Windows. It hands on to
 * System.Data.SqlClient: the Provider part of the connection string is dropped, and the positional
 * ? placeholders are bound, in order, to the parameters added.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

namespace System.Data.OleDb
{
    internal class OleDbConnection
    {
        internal readonly SqlConnection Sql;

        public OleDbConnection(string connectionString)
        {
            var builder = new Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            builder.Remove("Provider");
            Sql = new SqlConnection(builder.ConnectionString);
        }

        public void Open() { Sql.Open(); }

        public void Close() { Sql.Close(); }

        public OleDbTransaction BeginTransaction() { return new OleDbTransaction(Sql.BeginTransaction()); }
    }

    internal class OleDbTransaction
    {
        internal readonly SqlTransaction Sql;

        internal OleDbTransaction(SqlTransaction transaction) { Sql = transaction; }

        public void Commit() { Sql.Commit(); }

        public void Rollback() { Sql.Rollback(); }
    }

    internal class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        public void AddWithValue(string parameterName, object value) { Values.Add(value); }

        public void Clear() { Values.Clear(); }
    }

    internal class OleDbCommand
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public object ExecuteScalar() { using (SqlCommand cmd = ToSql()) return cmd.ExecuteScalar(); }

        public int ExecuteNonQuery() { using (SqlCommand cmd = ToSql()) return cmd.ExecuteNonQuery(); }

        // Each ? outside a quoted literal becomes @pN, bound to the Nth parameter added.
        private SqlCommand ToSql()
        {
            var cmd = new SqlCommand { Connection = Connection.Sql, CommandType = CommandType };
            if (Transaction != null)
                cmd.Transaction = Transaction.Sql;
            var text = new StringBuilder();
            bool quoted = false;
            foreach (char c in CommandText)
            {
                if (c == '\'')
                    quoted = !quoted;
                if (c == '?' && !quoted)
                {
                    string name = "@p" + cmd.Parameters.Count;
                    cmd.Parameters.AddWithValue(name, Parameters.Values[cmd.Parameters.Count] ?? DBNull.Value);
                    text.Append(name);
                }
                else
                    text.Append(c);
            }
            cmd.CommandText = text.ToString();
            return cmd;
        }
    }
}
