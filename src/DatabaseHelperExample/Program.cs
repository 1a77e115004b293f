/*
 * Goes through three back ends in a fixed order: SQL Server from the connection string in args[0],
 * then an SQL CE file and an Access file, both in one folder. That folder is args[1] or the temp
 * folder. Running with no arguments throws at the first read of args[0], before anything prints.
 * The SQL Server part also defines and calls a procedure, then prints the database's XML layout
 * under the catalog named in the connection string.
 */
using System;
using System.Data;
using System.IO;
using DatabaseHelper2008;

namespace DatabaseHelperExample
{
    // The library's short example: SQL Server, SQL CE and Access, each creates a table, inserts, selects and prints.
    // Usage: DatabaseHelperExample.exe "SQL SERVER CONNECTION STRING" [FOLDER FOR THE CE AND ACCESS FILES]
    public static class Program
    {
        public static void Main(string[] args)
        {
            string strCon = args[0];
            // CreateDirectory also returns a folder that already exists, so a second run finds its
            // example.sdf and example.mdb again, and the CREATE TABLE IF NOT EXISTS statements let
            // it pass that step.
            string strFolder = Directory.CreateDirectory(args.Length > 1 ? args[1] : Path.GetTempPath()).FullName;

            Console.WriteLine("SQL Server reachable: " + SQL.TestConnection(strCon));
            SQL.updateCustomCommand("CREATE TABLE IF NOT EXISTS People (Id INTEGER PRIMARY KEY, Name NVARCHAR(50))", strCon);
            SQL.updateCustomCommand("CREATE PROCEDURE AddPerson @Name nvarchar(50), @Identity int OUTPUT AS INSERT INTO People (Name) VALUES (@Name); SET @Identity = SCOPE_IDENTITY()", strCon);
            Console.WriteLine("SQL insert, new Id: " + SQL.insertCommand("People", new[] { "Name" }, new object[] { "Ann" }, strCon));
            Console.WriteLine("SQL stored procedure AddPerson, new Id: " + SQL.storedProcedureInsert("AddPerson", strCon, new[] { "@Name" }, new[] { "Bob" }));
            // An empty column list and a lone "" where column are the shape the tests use to
            // select every column with no filter, here ordered by Id with an empty limit.
            Print("SQL", SQL.selectCommand("People", new string[0], new[] { "" }, new string[0], "Id", "", strCon));
            Console.WriteLine(SQL.GetXMLDatabaseLayout(new System.Data.SqlClient.SqlConnectionStringBuilder(strCon).InitialCatalog, "1.0", strCon));

            // The CE connection string is the file path behind "Data Source=", while the Access
            // one comes from GetAccessConn.
            string strCe = "Data Source=" + Path.Combine(strFolder, "example.sdf");
            SQLCE.selectCustomCommand("CREATE TABLE IF NOT EXISTS Items (Id INTEGER PRIMARY KEY, Name NVARCHAR(50))", strCe);
            Console.WriteLine("SQL CE insert, new Id: " + SQLCE.insertCommand("Items", new[] { "Name" }, new object[] { "Pen" }, strCe));
            Print("SQL CE", SQLCE.selectCommand("Items", new string[0], new[] { "" }, new string[0], "Id", "", strCe));

            string strAccess = Access.GetAccessConn(Path.Combine(strFolder, "example.mdb"));
            Access.updateCustomCommand("CREATE TABLE IF NOT EXISTS Books (Id INTEGER PRIMARY KEY, Title TEXT)", strAccess);
            Console.WriteLine("Access insert, new Id: " + Access.insertCommand("Books", new[] { "Title" }, new object[] { "Dune" }, strAccess));
            Print("Access", Access.selectCommand("Books", new string[0], new[] { "" }, new string[0], "Id", "", strAccess));
        }

        /// <summary>
        /// Prints the first table of the set, one comma-separated line per row. Each value goes
        /// through Convert.ToString, so a DBNull prints as an empty string. A DataSet with no
        /// tables throws at Tables[0].
        /// </summary>
        private static void Print(string strTitle, DataSet ds)
        {
            Console.WriteLine(strTitle + " rows:");
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                Console.WriteLine("  " + string.Join(", ", Array.ConvertAll(row.ItemArray, Convert.ToString)));
            }
        }
    }
}
