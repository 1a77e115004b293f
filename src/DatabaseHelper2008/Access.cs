/*
 * Builds and runs SQL against a Jet database through OLE DB. Each static method opens its own
 * connection from the connection string passed in, and closes it before returning or rethrowing.
 * The insert, update and select helpers build the statement text from parallel arrays of column
 * names and values. They name each parameter "@" plus its column and add the parameters in the
 * order their placeholders appear in the text. The custom-command methods run caller-written SQL
 * unchanged, and overloads without a timeout pass 30 seconds to the fuller version.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;

namespace DatabaseHelper2008
{
    public class Access
    {

        /// <summary>
        /// Joins the Jet 4.0 OLE DB provider with the given file path as Data Source; the path is
        /// inserted as is, without quotes.
        /// </summary>
        public static string GetAccessConn(string strMDBName)
        {
            string strConnection = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + strMDBName;
            return strConnection;
        }

        /// <summary>
        /// Runs any non-query statement and returns the affected row count from ExecuteNonQuery.
        /// The connection is closed on both success and failure, and the original exception is
        /// rethrown.
        /// </summary>
        public static int deleteCustomCommand(string strCustomSqlCommand, int commandTimeoutInSeconds, string strCon)
        {
            OleDbConnection oConn = new OleDbConnection(strCon);
            OleDbCommand command = new OleDbCommand(strCustomSqlCommand, oConn);
            oConn.Open();
            command.CommandTimeout = commandTimeoutInSeconds;//additional timeout parameter
            int i;
            try
            {
                i = command.ExecuteNonQuery();
            }
            catch
            {
                oConn.Close();
                throw;
            }
            oConn.Close();
            return i;
        }


        // aFields - column in table we want to insert into
        // aValues - values we want to insert into respective columns
        public static int insertCommand(string strTable, string[] aFields, object[] aValues, string strCon)
        {
            // Builds "@a,@b," and "a,b," in one pass, then trims the trailing comma from each.
            // With an empty aFields, Remove gets index -1 and throws ArgumentOutOfRangeException
            // before any connection is opened.
            string sParameters = "";
            string sColumns = "";
            for (int i = 0; i < aFields.Length; i++)
            {
                sParameters = sParameters + "@" + aFields[i].ToString() + ",";
                sColumns = sColumns + aFields[i].ToString() + ",";
            }
            sParameters = sParameters.Remove(sParameters.Length - 1, 1);
            sColumns = sColumns.Remove(sColumns.Length - 1, 1);
            
            OleDbConnection oConn = new OleDbConnection(strCon);
            oConn.Open();

            // Example: strTable "Orders" with aFields {"Id","Name"} gives "INSERT INTO Orders
            // (Id,Name) VALUES (@Id,@Name)".
            string s = "INSERT INTO " + strTable + " (" + sColumns + ") VALUES (" + sParameters + ")";
            OleDbCommand command = new OleDbCommand(s, oConn);

            // aValues must be at least as long as aFields with no null element, since ToString is
            // called on each. Values are sent as their string form, and text equal to "null" in
            // any case becomes DBNull. OleDbCommand matches parameters by the order they are
            // added, so this loop must follow the placeholder order above.
            for (int i = 0; i < aFields.Length; i++)
            {
                if (aValues[i].ToString().ToLower() != "null")
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), aValues[i].ToString());
                }
                else
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), System.DBNull.Value);
                }
            }

            int i2;
            try
            {
                i2 = command.ExecuteNonQuery();
            }
            catch
            {
                oConn.Close();
                throw;
            }
            // Asks the same still-open connection for @@identity, so the new row's autonumber
            // replaces the row count as the return value. If this lookup throws, the exception is
            // discarded and the ExecuteNonQuery count is returned instead.
            command = new OleDbCommand("select @@identity", oConn);
            try
            {
                i2 = Convert.ToInt32(command.ExecuteScalar());
            }
            catch { }
            oConn.Close();
            return i2;
        }

        public static int updateCommand(string strTable, string[] aFields, object[] aValues, string[] aWhereFields, object[] aWhereValues, string strCon)
        {//overLoading method
            // Calls the full overload with a 30-second command timeout.
            return updateCommand(strTable, aFields, aValues, aWhereFields, aWhereValues, 30, strCon);
        }

        // aFields - column in table we want to update
        // aValues - values we want to update into respective columns
        public static int updateCommand(string strTable, string[] aFields, object[] aValues, string[] aWhereFields, object[] aWhereValues, int commandTimeoutInSeconds, string strCon)
        {
            // Example: aFields {"Name","Qty"} gives "Name = @Name,Qty = @Qty" once the final comma
            // is trimmed.
            string sSet = "";
            for (int i = 0; i < aFields.Length; i++)
            {
                sSet = sSet + aFields[i].ToString() + " = @" + aFields[i].ToString() + ",";
            }
            sSet = sSet.Remove(sSet.Length - 1, 1);

            string sWhere = "";
            // A first where-field of "" means no WHERE clause, so every row in the table is
            // updated. aWhereFields needs at least one element or indexing [0] throws. Removing 5
            // characters strips the last " AND ", so {"Id","Shop"} gives "Id = @Id AND Shop =
            // @Shop".
            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    sWhere = sWhere + aWhereFields[i].ToString() + " = @" + aWhereFields[i].ToString() + " AND ";
                }
                sWhere = sWhere.Remove(sWhere.Length - 5, 5);
            }

            OleDbConnection oConn = new OleDbConnection(strCon);
            oConn.Open();

            string s = "UPDATE " + strTable + " SET " + sSet;
            if (aWhereFields[0].ToString() != "")
            {
                s = s + " WHERE " + sWhere;
            }

            OleDbCommand command = new OleDbCommand(s, oConn);

            // SET parameters are added before WHERE parameters, matching their order in the
            // statement text as positional OLE DB binding needs. Where-values are always sent as
            // strings and never mapped to DBNull, unlike set values.
            for (int i = 0; i < aFields.Length; i++)
            {
                if (aValues[i].ToString().ToLower() != "null")
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), aValues[i].ToString());

                }
                else
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), System.DBNull.Value);

                }
            }

            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + aWhereFields[i].ToString(), aWhereValues[i].ToString());
                }
            }
            command.CommandTimeout = commandTimeoutInSeconds;//additional timeout parameter

            int i2;
            try
            {
                i2 = command.ExecuteNonQuery();
            }
            catch
            {
                oConn.Close();
                throw;
            }

            oConn.Close();
            return i2;
        }

        public static int updateCustomCommand(string strUpdate, string strCon)
        {
            // Calls the full overload with a 30-second command timeout.
            return updateCustomCommand(strUpdate, 30, strCon);
        }

        /// <summary>
        /// Runs caller-supplied SQL as written and returns the affected row count, closing the
        /// connection before any exception is rethrown.
        /// </summary>
        public static int updateCustomCommand(string strUpdate, int commandTimeoutInSeconds, string strCon)
        {
            OleDbConnection oConn = new OleDbConnection(strCon);
            oConn.Open();
            OleDbCommand command = new OleDbCommand(strUpdate, oConn);
            command.CommandTimeout = commandTimeoutInSeconds;//additional timeout parameter

            int i2;
            try
            {
                i2 = command.ExecuteNonQuery();
            }
            catch
            {
                oConn.Close();
                throw;
            }

            oConn.Close();
            return i2;
        }

        public static DataSet selectCustomCommand(string strCustomSqlCommand, string strCon)
        {
            // Calls the full overload with a 30-second command timeout.
            return selectCustomCommand(strCustomSqlCommand, 30, strCon);
        }

        /// <summary>
        /// Fills a new DataSet whose table is named with the full SQL text, so callers reading it
        /// by name must use that same string, or Tables[0].
        /// </summary>
        public static DataSet selectCustomCommand(string strCustomSqlCommand, int commandTimeoutInSeconds, string strCon)
        {
            OleDbConnection oConn = new OleDbConnection(strCon);
            OleDbCommand command = new OleDbCommand(strCustomSqlCommand, oConn);
            OleDbDataAdapter da = new OleDbDataAdapter(strCustomSqlCommand, oConn);
            // The adapter's own select command, built from the same text, is replaced by command.
            // The timeout is then set on this replacement, which is the one Fill runs.
            da.SelectCommand = command;
            oConn.Open();
            DataSet ds = new DataSet();
            da.SelectCommand.CommandTimeout = commandTimeoutInSeconds;//additional timeout parameter
            try
            {
                da.Fill(ds, strCustomSqlCommand);
            }
            catch
            {
                oConn.Close();
                throw;
            }
            oConn.Close();
            return ds;
        }
               
        public static DataSet selectCommand(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strOrderBy, string strTop, string strCon)
        {
            // Calls the full overload with a 30-second command timeout.
            return selectCommand(strTable, aFields, aWhereFields, aWhereValues, strOrderBy, strTop, 30, strCon);
        }
        //if aFields is empty then select all columns from the table
        public static DataSet selectCommand(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strOrderBy, string strTop, int commandTimeoutInSeconds, string strCon)
        {
            string sColumns = "";
            string sWhere = "";

            // A first where-field of "" skips filtering, and the other where-fields are then
            // ignored too. Each condition is an equality joined by AND, with the last " AND "
            // trimmed.
            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    sWhere = sWhere + aWhereFields[i].ToString() + " = @" + aWhereFields[i].ToString() + " AND ";
                }
                if (sWhere.Length != 0)
                {
                    sWhere = sWhere.Remove(sWhere.Length - 5, 5);
                }
            }
            // An empty aFields selects every column with "*". Otherwise the names are joined with
            // commas.
            if (aFields.Length == 0)
            {
                sColumns = "*";
            }
            else
            {
                for (int i = 0; i < aFields.Length; i++)
                {
                    sColumns = sColumns + aFields[i].ToString() + ",";
                }
                sColumns = sColumns.Remove(sColumns.Length - 1, 1);
            }

            // strOrderBy is appended as raw text after " ORDER BY ", and strTop is inserted as
            // "TOP n "; an empty string leaves either one out. Example: table "Items", no fields,
            // where {"Cat"}, order "Name", top "10" gives "SELECT TOP 10 * FROM Items WHERE Cat =
            // @Cat ORDER BY Name".
            if (strOrderBy.Length > 0) { strOrderBy = " ORDER BY " + strOrderBy; }
            if (sWhere.Length > 0 && sWhere != "") { sWhere = " WHERE " + sWhere; }

            OleDbConnection oConn = new OleDbConnection(strCon);
            string s = "SELECT ";
            if (strTop.Length > 0)
            {
                s = s + "TOP " + strTop + " ";
            }
            s = s + sColumns + " FROM " + strTable + sWhere + strOrderBy;

            OleDbCommand command = new OleDbCommand(s, oConn);

            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + aWhereFields[i].ToString(), aWhereValues[i].ToString());
                }
            }

            OleDbDataAdapter da = new OleDbDataAdapter(s, oConn);
            da.SelectCommand = command;
            DataSet ds = new DataSet();
            // Open is inside the try, so a failed open also closes and rethrows. The result table
            // is named with the generated SQL text.
            try
            {
                oConn.Open();
                da.SelectCommand.CommandTimeout = commandTimeoutInSeconds;//additional timeout parameter
                da.Fill(ds, s);
                oConn.Close();
            }
            catch
            {
                oConn.Close();
                throw;
            }
            return ds;
        }
    }

}
