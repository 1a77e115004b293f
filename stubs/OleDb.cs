// Stand-in for OLE DB / Jet (Mono's System.Data.OleDb throws NotImplementedException; Jet is Windows-only):
// only the members that DatabaseHelper2008's Access.cs calls, working on the SQLite file that "Data Source=" names.
// Mono's System.Data declares these names too, so this source is compiled into DatabaseHelper2008 (warning CS0436).
using StandIns;

namespace System.Data.OleDb
{
    public class OleDbConnection : StandInConnection
    {
        /// <summary>
        /// Provider is ignored here, but a real OleDbConnection needs it.
        /// </summary>
        public OleDbConnection(string strCon) : base(strCon) { }
    }

    public class OleDbCommand : StandInCommand
    {
        public OleDbCommand(string strCommand, OleDbConnection conn) : base(strCommand, conn) { }
    }

    public class OleDbDataAdapter : StandInDataAdapter<OleDbCommand>
    {
        public OleDbDataAdapter(string strCommand, OleDbConnection conn)
        {
            SelectCommand = new OleDbCommand(strCommand, conn);
        }
    }
}
