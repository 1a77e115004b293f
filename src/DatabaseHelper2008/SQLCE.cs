/*
 * Builds and runs insert, select and delete statements against a SQL Server Compact database
 * through the SqlCe classes. Each call opens a new connection from the passed string and closes it
 * before returning or rethrowing. Table names are wrapped in square brackets, and values are bound
 * as "@column" parameters built from parallel name and value arrays. Insert can switch
 * IDENTITY_INSERT on around the statement so explicit key values are accepted, and returns the new
 * identity when it can be read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Data.SqlClient;
using System.Data;
 
namespace DatabaseHelper2008
{
    public class SQLCE
    {
        // aFields - column in table we want to insert into
        // aValues - values we want to insert into respective columns

        public static int insertCommand(string strTable, string[] aFields, object[] aValues, string strCon)
        {
            // Inserts without turning IDENTITY_INSERT on.
            return insertCommand(strTable, aFields, aValues, strCon, false);
        }


        public static int insertCommand(string strTable, string[] aFields, object[] aValues, string strCon, bool bSetIdentity)
        {
            // Joins the placeholders and column names, then trims the trailing commas. An empty
            // aFields makes Remove throw ArgumentOutOfRangeException.
            string sParameters = "";
            string sColumns = "";
            for (int i = 0; i < aFields.Length; i++)
            {
                sParameters = sParameters + "@" + aFields[i].ToString() + ",";
                sColumns = sColumns + aFields[i].ToString() + ",";
            }
            sParameters = sParameters.Remove(sParameters.Length - 1, 1);
            sColumns = sColumns.Remove(sColumns.Length - 1, 1);

            SqlCeConnection sqlConn = new SqlCeConnection(strCon);
            sqlConn.Open();

            // Completed with "ON" or "OFF" below; for example, table "Orders" gives "SET
            // IDENTITY_INSERT [Orders] ON".
            string sIdentity = "SET IDENTITY_INSERT [" + strTable + "] ";
            
            string s = "INSERT INTO [" + strTable + "] (" + sColumns + ") VALUES (" + sParameters + ")";

            SqlCeCommand command = new SqlCeCommand(s, sqlConn);
        
            // Each value's text is compared in lower case. "null" gives DBNull, "empty" gives an
            // empty string, and anything else is sent as its string form.
            for (int i = 0; i < aFields.Length; i++)
            {
                if (aValues[i].ToString().ToLower()!="null" && aValues[i].ToString().ToLower()!="empty")
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), aValues[i].ToString());                    
                }
                else if (aValues[i].ToString().ToLower() != null && aValues[i].ToString().ToLower() == "empty")
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), "");                    
                }
                else
                {
                    command.Parameters.AddWithValue("@" + aFields[i].ToString(), System.DBNull.Value);                    
                }
            }

            int i2 = 0;
            try
            {
                // Identity insert is turned on just around this one INSERT on this connection. If
                // the INSERT throws, the OFF statement is not reached before the connection is
                // closed and the exception rethrown.
                if (bSetIdentity == true)
                {
                    new SqlCeCommand(sIdentity + "ON", sqlConn).ExecuteNonQuery();
                }
                i2 = command.ExecuteNonQuery();
                if (bSetIdentity == true)
                {
                    new SqlCeCommand(sIdentity + "OFF", sqlConn).ExecuteNonQuery();
                }
                // @@identity on the same connection returns the generated key. If it is NULL or
                // the query fails, Convert or ExecuteScalar throws inside the inner catch, and the
                // row count from ExecuteNonQuery stays as the return value.
                command = new SqlCeCommand("select @@identity", sqlConn);
                try
                {
                    i2 = Convert.ToInt32(command.ExecuteScalar());
                }
                catch
                {
                }
            }
            catch
            {
                sqlConn.Close();
                throw;
            }
            sqlConn.Close();
            return i2;
        }

        public static DataSet selectCommand(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strOrderBy, string strTop, string strCon)
        {
            //if aFields is empty then select all columns from the table
            string sColumns = "";
            string sWhere = "";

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
            if (aFields.Length==0)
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

            if (strOrderBy.Length > 0) { strOrderBy = " ORDER BY " + strOrderBy; }
            if (sWhere.Length > 0 && sWhere != "") { sWhere = " WHERE " + sWhere; }            

            SqlCeConnection sqlConn = new SqlCeConnection(strCon);
            string s = "SELECT ";
            if (strTop.Length > 0)
            {
                s = s + "TOP (" + strTop + ") ";
            }
            s = s + sColumns + " FROM [" + strTable + "] " + sWhere + strOrderBy;

            SqlCeCommand command = new SqlCeCommand(s, sqlConn);
            
            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + aWhereFields[i].ToString(), aWhereValues[i].ToString());
                }
            }

            SqlCeDataAdapter da = new SqlCeDataAdapter(s, sqlConn);
            da.SelectCommand = command;
            DataSet ds = new DataSet();
            sqlConn.Open();
            try
            {
                // Fill is given no table name, so the result lands in the adapter's default table
                // "Table".
                da.Fill(ds);
            }
            catch
            {
                sqlConn.Close();
                throw;
            }
            sqlConn.Close();
            return ds;
        }

        /// <summary>
        /// Runs caller-written SQL as is and returns its rows in a table named with the SQL text.
        /// </summary>
        public static DataSet selectCustomCommand(string strCustomSqlCommand, string strCon)
        {
            SqlCeConnection sqlConn = new SqlCeConnection(strCon);
            SqlCeCommand command = new SqlCeCommand(strCustomSqlCommand, sqlConn);
            SqlCeDataAdapter da = new SqlCeDataAdapter(strCustomSqlCommand, sqlConn);
            da.SelectCommand = command;
            sqlConn.Open();
            DataSet ds = new DataSet();
            try
            {
                da.Fill(ds, strCustomSqlCommand);
            }
            catch
            {
                sqlConn.Close();
                throw;
            }
            sqlConn.Close();
            return ds;           
        }

        /// <summary>
        /// Deletes rows that match every equality condition and returns the affected count. An iTop
        /// above 0 adds "TOP (n)", while 0 or less leaves it out. A first where-field of "" builds
        /// no WHERE clause, so every row is targeted.
        /// </summary>
        public static int deleteCommand(string strTable, string[] aWhereFields, string[] aWhereValues, int iTop, string strCon)
        {
            string sWhere = "";
            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    sWhere = sWhere + aWhereFields[i].ToString() + " = @" + aWhereFields[i].ToString() + " AND ";
                }
                sWhere = sWhere.Remove(sWhere.Length - 5, 5);
            }

            SqlCeConnection sqlConn = new SqlCeConnection(strCon);
            sqlConn.Open();

            string s = "DELETE ";
            if (iTop > 0)
            {
                s = s + "TOP (" + iTop.ToString() + ") ";
            }
            s = s + "FROM [" + strTable + "]";
            if (sWhere.Length != 0)
            {
                s = s + " WHERE " + sWhere;
            }

            SqlCeCommand command = new SqlCeCommand(s, sqlConn);             

            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + aWhereFields[i].ToString(), aWhereValues[i].ToString());
                }
            }
            int i2;
            try
            {
                i2 = command.ExecuteNonQuery();
            }
            catch
            {
                sqlConn.Close();
                throw;
            }
            sqlConn.Close();
            return i2;
        }
    }

}
