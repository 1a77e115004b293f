// Stand-in support, not a real provider: the part that the SQL Server Compact and OLE DB/Jet stand-ins
// (and the SQL Server stand-in's rewrite) share. It hands the work to SQLite through Mono.Data.Sqlite and
// rewrites only the few T-SQL/Jet forms that DatabaseHelper2008 sends and SQLite lacks.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace StandIns
{
    public static class SqlRewrite
    {
        public static string ToSqlite(string strSql)
        {
            string s = Regex.Replace(strSql, @"SET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
            Match m = Regex.Match(s, @"^\s*DELETE\s+TOP\s*\(?\s*(\d+)\s*\)?\s+FROM\s+(\S+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                return "DELETE FROM " + m.Groups[2].Value + " WHERE rowid IN (SELECT rowid FROM " + m.Groups[2].Value + m.Groups[3].Value + " LIMIT " + m.Groups[1].Value + ")";
            }
            m = Regex.Match(s, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                return "SELECT " + m.Groups[2].Value + " LIMIT " + m.Groups[1].Value;
            }
            return s;
        }
    }

    public class StandInConnection
    {
        internal readonly SqliteConnection Sqlite;

        public StandInConnection(string strCon)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = strCon;
            Sqlite = new SqliteConnection("Data Source=" + builder["Data Source"] + ";Version=3");
        }

        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }
    }

    public class StandInCommand
    {
        internal readonly SqliteCommand Sqlite;

        public StandInCommand(string strCommand, StandInConnection conn)
        {
            Sqlite = new SqliteCommand(SqlRewrite.ToSqlite(strCommand), conn.Sqlite);
        }

        public SqliteParameterCollection Parameters
        {
            get { return Sqlite.Parameters; }
        }

        public int CommandTimeout
        {
            get { return Sqlite.CommandTimeout; }
            set { Sqlite.CommandTimeout = value; }
        }

        // Set by a stand-in whose engine refuses the command's text: running the command then fails with it.
        protected string Refused;

        internal SqliteCommand Run()
        {
            if (Refused != null)
            {
                throw new InvalidOperationException(Refused);
            }
            return Sqlite;
        }

        public int ExecuteNonQuery()
        {
            SqliteCommand cmd = Run();
            // A statement that the rewrite drops whole (SET IDENTITY_INSERT) leaves nothing to run: the engines give -1 for it.
            return cmd.CommandText.Trim().Length == 0 ? -1 : cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return Run().ExecuteScalar();
        }
    }

    public class StandInDataAdapter<TCommand> where TCommand : StandInCommand
    {
        public TCommand SelectCommand;

        public int Fill(DataSet ds)
        {
            // Integer columns come back as Int64 here, where Jet and SQL Server Compact give
            // Int32.
            return new SqliteDataAdapter(SelectCommand.Run()).Fill(ds);
        }

        public int Fill(DataSet ds, string strSrcTable)
        {
            return new SqliteDataAdapter(SelectCommand.Run()).Fill(ds, strSrcTable);
        }
    }
}
