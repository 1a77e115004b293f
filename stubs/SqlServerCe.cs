// Stand-in for SQL Server Compact (System.Data.SqlServerCe, Windows-only and not served by any registry):
// only the members that DatabaseHelper2008's SQLCE.cs calls, working on the SQLite file that "Data Source=" names.
using System.Text.RegularExpressions;
using StandIns;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : StandInConnection
    {
        public SqlCeConnection(string strCon) : base(strCon) { }
    }

    public class SqlCeCommand : StandInCommand
    {
        // The engine runs one statement a command: a batch fails when it is run.
        public SqlCeCommand(string strCommand, SqlCeConnection conn) : base(strCommand, conn)
        {
            if (Regex.IsMatch(Regex.Replace(strCommand, "'[^']*'", ""), @";\s*\S"))
            {
                // Thrown as InvalidOperationException here, where SQL Server Compact throws
                // SqlCeException.
                Refused = "There was an error parsing the query.";
            }
        }
    }

    public class SqlCeDataAdapter : StandInDataAdapter<SqlCeCommand>
    {
        public SqlCeDataAdapter(string strCommand, SqlCeConnection conn)
        {
            SelectCommand = new SqlCeCommand(strCommand, conn);
        }
    }
}
