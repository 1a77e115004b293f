// Stand-in for SQL Server Compact (System.Data.SqlServerCe, Windows-only and not served by any registry):
// only the members that DatabaseHelper2008's SQLCE.cs calls, working on the SQLite file that "Data Source=" names.
using StandIns;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : StandInConnection
    {
        public SqlCeConnection(string strCon) : base(strCon) { }
    }

    public class SqlCeCommand : StandInCommand
    {
        public SqlCeCommand(string strCommand, SqlCeConnection conn) : base(strCommand, conn) { }
    }

    public class SqlCeDataAdapter : StandInDataAdapter<SqlCeCommand>
    {
        public SqlCeDataAdapter(string strCommand, SqlCeConnection conn)
        {
            SelectCommand = new SqlCeCommand(strCommand, conn);
        }
    }
}
