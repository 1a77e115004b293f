/*
 * Static helpers over ADO.NET SqlClient. They build parameterized INSERT, UPDATE, DELETE and
 * SELECT statements from parallel arrays of column names and values, run caller-written SQL and
 * stored procedures, and export database metadata as XML, either as text or as an XmlDocument. The
 * class has no fields, and nearly every method opens its own SqlConnection from the given
 * connection string and closes it before returning. Names and values are matched by array index,
 * and a first where-field or parameter-field of "" means no filter or parameters. Statement
 * helpers close the connection and rethrow on failure, while most stored-procedure helpers report
 * failure through return codes or out strings.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.Xml;
using System.Security.Cryptography;
using System.Collections;

namespace DatabaseHelper2008
{
    /// <summary>
    /// Stateless static wrapper. Callers pass the connection string on every call, so different
    /// calls may target different servers or databases.
    /// </summary>
    public class SQL
    {
        /// <summary>
        /// Reports whether a connection can be opened. Success means Open completed, and any
        /// exception thrown by Open is swallowed and reported as false. The connection is closed in
        /// the finally block on both paths, so nothing stays open after the probe.
        /// </summary>
        public static bool TestConnection(string strConn)
        {
            bool bReturn = false;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                bReturn = true;
            }
            catch
            {

            }
            finally
            {
                conn.Close();
            }

            return bReturn;
        }

        /// <summary>
        /// Turns a data-row field into a display string. DBNull becomes "", and anything else
        /// becomes its ToString result, so a value whose text is empty also comes back as "".
        /// </summary>
        public static string CheckDBNull(object oField)
        {
            if (oField == DBNull.Value)
            {
                return "";
            }

            try
            {
                if (oField.ToString() == "")
                {
                    return "";
                }
            }
            catch
            {

            }
            return oField.ToString();
        }

        /// <summary>
        /// Same as the five-argument overload with IDENTITY_INSERT left off, so the database
        /// supplies identity values.
        /// </summary>
        public static int insertCommand(string strTable, string[] aFields, object[] aValues, string strCon)
        {
            return insertCommand(strTable, aFields, aValues, strCon, false);
        }

        /// <summary>
        /// Inserts one row and returns the new identity when the connection reports one, otherwise
        /// the affected-row count. aFields and aValues are parallel by index, and each field name
        /// is used both as a column name and as a parameter name with "@" prefixed. aFields must
        /// have at least one element, because the trailing comma is trimmed with Remove(Length -
        /// 1), which throws on an empty string.
        /// </summary>
        public static int insertCommand(string strTable, string[] aFields, object[] aValues, string strCon, bool bSetIdentity)
        {
            string strVals = "";
            string strFlds = "";
            // Builds both lists in one pass. For {"Id","Name"} this gives strFlds "Id,Name," and
            // strVals "@Id,@Name,", and the next two lines trim the final comma from each.
            for (int i = 0; i < aFields.Length; i++)
            {
                strVals += "@" + aFields[i].ToString() + ",";
                strFlds += aFields[i].ToString() + ",";
            }

            strVals = strVals.Remove(strVals.Length - 1, 1);
            strFlds = strFlds.Remove(strFlds.Length - 1, 1);

            SqlConnection _conn = new SqlConnection(strCon);
            _conn.Open();

            string strComm = "";
            // With bSetIdentity the batch is wrapped in SET IDENTITY_INSERT ON and OFF, so
            // explicit values can be written to the identity column. Both switches run in the same
            // command on the same connection, which is the scope that setting applies to.
            if (bSetIdentity)
            {
                strComm = "SET IDENTITY_INSERT " + strTable + " ON;";
            }

            // Example with table T, no identity switch: " INSERT INTO T (Id,Name) VALUES
            // (@Id,@Name)". Only the values travel as parameters, while the table and column names
            // are spliced into the text.
            strComm += " INSERT INTO " + strTable + " (" + strFlds + ") VALUES (" + strVals + ")";

            // Turns the switch back off inside the same batch, so the setting ends with this
            // command.
            if (bSetIdentity)
            {
                strComm += "; SET IDENTITY_INSERT " + strTable + " OFF;";
            }

            // Every value is sent as a string or DBNull, and SQL Server converts it to the column
            // type. A null element of aValues throws on ToString.
            SqlCommand cmd = new SqlCommand(strComm, _conn);
            for (int j = 0; j < aFields.Length; j++)
            {
                // Value markers, compared case-insensitively. The text "null" becomes DBNull,
                // "empty" becomes an empty string, and any other value is sent as its ToString
                // text.
                if (aValues[j].ToString().ToLower() != "null" && aValues[j].ToString().ToLower() != "empty")
                {
                    cmd.Parameters.AddWithValue("@" + aFields[j].ToString(), aValues[j].ToString());
                }
                else if (aValues[j].ToString().ToLower() != null && aValues[j].ToString().ToLower() == "empty")
                {
                    // The "empty" marker lets a caller store a zero-length string, because "null"
                    // is already taken for DBNull.
                    cmd.Parameters.AddWithValue("@" + aFields[j].ToString(), "");
                }
                else
                {
                    // Reached only when the text is "null" in any casing.
                    cmd.Parameters.AddWithValue("@" + aFields[j].ToString(), DBNull.Value);
                }
            }

            // Holds the affected-row count first, and is then overwritten by the identity if one
            // can be read.
            int iRow;
            try
            {
                iRow = cmd.ExecuteNonQuery();
            }
            catch
            {
                // Closes the connection before rethrowing, so a failed insert does not keep it
                // open.
                _conn.Close();
                throw;
            }
            // @@identity is read on the same open connection right after the insert, so it
            // reflects the last identity generated in this session, including any produced by
            // triggers.
            cmd = new SqlCommand("select @@identity", _conn);
            try
            {
                // When the table has no identity column, @@identity is NULL and
                // Convert.ToInt32(DBNull.Value) throws InvalidCastException. The empty catch then
                // leaves iRow as the row count from ExecuteNonQuery, so a return of 1 can mean
                // either identity 1 or one row inserted.
                iRow = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch
            {
            }

            _conn.Close();

            return iRow;
        }

        /// <summary>
        /// Defaults to a 30-second timeout and no TOP limit.
        /// </summary>
        public static int deleteCommand(string strTable, string[] aWhereFields, string[] aWhereValues, string strCon)
        {
            return deleteCommand(strTable, aWhereFields, aWhereValues, 30, 0, strCon);
        }

        /// <summary>
        /// Same as the full overload with iTop = 0, so every matching row is deleted.
        /// </summary>
        public static int deleteCommand(string strTable, string[] aWhereFields, string[] aWhereValues, int commandTimeoutInSeconds, string strCon)
        {
            return deleteCommand(strTable, aWhereFields, aWhereValues, commandTimeoutInSeconds, 0, strCon);
        }

        /// <summary>
        /// Deletes rows matching all of the where-field equalities, joined with AND, and returns
        /// the affected-row count. When aWhereFields[0] is "", no WHERE clause is built and the
        /// statement targets the whole table, limited only by iTop. aWhereFields must have at least
        /// one element, because element 0 is read unconditionally.
        /// </summary>
        public static int deleteCommand(string strTable, string[] aWhereFields, string[] aWhereValues, int commandTimeoutInSeconds, int iTop, string strCon)
        {
            string strWheres = "";
            // Example: {"Id","Type"} builds "Id = @Id AND Type = @Type AND ", and the Remove below
            // strips the trailing five characters " AND ".
            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    strWheres = strWheres + aWhereFields[i].ToString() + " = @" + aWhereFields[i].ToString() + " AND ";
                }

                // Removing exactly 5 characters matches the length of " AND " appended on each
                // pass.
                strWheres = strWheres.Remove(strWheres.Length - 5, 5);

            }
            SqlConnection _conn = new SqlConnection(strCon);
            _conn.Open();
            string strCommand = "DELETE ";
            // iTop = 100 gives "DELETE TOP (100) FROM T ...". Zero or negative values add no TOP
            // clause.
            if (iTop > 0)
            {
                strCommand += "TOP (" + iTop.ToString() + ") ";
            }
            strCommand += "FROM " + strTable;
            // strWheres stays empty exactly when the first where field was "", so this check
            // mirrors the one at the top.
            if (strWheres.Length != 0)
            {
                strCommand += " WHERE " + strWheres;
            }

            SqlCommand cmd = new SqlCommand(strCommand, _conn);
            // Parameters are added under the same "@"+name scheme used in the WHERE text. Values
            // are matched to fields by index, so aWhereValues must be at least as long as
            // aWhereFields.
            if (aWhereFields[0].ToString() != "")
            {
                for (int j = 0; j < aWhereFields.Length; j++)
                {
                    cmd.Parameters.AddWithValue("@" + aWhereFields[j].ToString(), aWhereValues[j].ToString());
                }
            }

            // Applies the caller's timeout in seconds. By ADO.NET rules, 0 means wait
            // indefinitely.
            cmd.CommandTimeout = commandTimeoutInSeconds;
            int iRow;
            try
            {
                iRow = cmd.ExecuteNonQuery();
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();
            return iRow;
        }

        /// <summary>
        /// Runs arbitrary SQL with the default 30-second timeout.
        /// </summary>
        public static int deleteCustomCommand(string strCustomSqlCommand, string strCon)
        {
            return deleteCustomCommand(strCustomSqlCommand, 30, strCon);
        }

        /// <summary>
        /// Executes the given SQL text unchanged, with no parameters, and returns ExecuteNonQuery's
        /// count. The method name does not restrict the statement to deletes.
        /// </summary>
        public static int deleteCustomCommand(string strCustomSqlCommand, int commandTimeoutInSeconds, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(strCustomSqlCommand, _conn);

            _conn.Open();

            cmd.CommandTimeout = commandTimeoutInSeconds;
            int iNum;
            try
            {
                iNum = cmd.ExecuteNonQuery();
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();

            return iNum;
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static int updateCommand(string strTable, string[] aFields, object[] aValues, string[] aWhereFields, object[] aWhereValues, string strCon)
        {
            return updateCommand(strTable, aFields, aValues, aWhereFields, aWhereValues, 30, strCon);
        }

        /// <summary>
        /// Sets the listed columns on every row matching all where-field equalities and returns the
        /// affected-row count. SET and WHERE parameters share one namespace, "@"+column name, so a
        /// column that appears in both aFields and aWhereFields would produce two parameters with
        /// the same name.
        /// </summary>
        public static int updateCommand(string strTable, string[] aFields, object[] aValues, string[] aWhereFields, object[] aWhereValues, int commandTimeoutInSeconds, string strCon)
        {
            string strWheres = "";
            string strValues = "";
            for (int i = 0; i < aFields.Length; i++)
            {
                strValues = strValues + aFields[i].ToString() + " = @" + aFields[i].ToString() + ",";
            }
            // Example: {"Name","Age"} becomes "Name = @Name,Age = @Age" after the final comma is
            // trimmed. aFields must not be empty.
            strValues = strValues.Remove(strValues.Length - 1, 1);

            // A first where field of "" means no WHERE clause, so every row in the table is
            // updated.
            if (aWhereFields[0].ToString() != "")
            {
                for (int j = 0; j < aWhereFields.Length; j++)
                {
                    strWheres = strWheres + aWhereFields[j].ToString() + " = @" + aWhereFields[j].ToString() + " AND ";
                }

                strWheres = strWheres.Remove(strWheres.Length - 5, 5);
            }

            SqlConnection _conn = new SqlConnection(strCon);
            _conn.Open();

            string strCommand = "UPDATE " + strTable + " SET " + strValues;

            if (aWhereFields[0].ToString() != "")
            {
                strCommand += " WHERE " + strWheres;
            }

            SqlCommand cmd = new SqlCommand(strCommand, _conn);
            // Only the marker "null" (any casing) maps to DBNull here. Unlike insertCommand,
            // "empty" is sent as the literal text "empty".
            for (int k = 0; k < aFields.Length; k++)
            {
                if (aValues[k].ToString().ToLower() != "null")
                {
                    cmd.Parameters.AddWithValue("@" + aFields[k].ToString(), aValues[k].ToString());
                }
                else
                {
                    cmd.Parameters.AddWithValue("@" + aFields[k].ToString(), DBNull.Value);
                }
            }

            // WHERE values are always sent as strings, with no null marker, so the comparison is
            // plain equality against that text.
            if (aWhereFields[0].ToString() != "")
            {
                for (int l = 0; l < aWhereFields.Length; l++)
                {
                    cmd.Parameters.AddWithValue("@" + aWhereFields[l].ToString(), aWhereValues[l].ToString());
                }
            }

            cmd.CommandTimeout = commandTimeoutInSeconds;
            int iNumOfRows;
            try
            {
                iNumOfRows = cmd.ExecuteNonQuery();
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();
            return iNumOfRows;
        }

        /// <summary>
        /// Runs arbitrary SQL with the default 30-second timeout.
        /// </summary>
        public static int updateCustomCommand(string strUpdate, string strCon)
        {
            return updateCustomCommand(strUpdate, 30, strCon);
        }

        /// <summary>
        /// Executes the given SQL text unchanged, with no parameters, and returns the affected-row
        /// count. It works the same way as deleteCustomCommand.
        /// </summary>
        public static int updateCustomCommand(string strUpdate, int commandTimeoutInSeconds, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);

            _conn.Open();
            SqlCommand cmd = new SqlCommand(strUpdate, _conn);
            cmd.CommandTimeout = commandTimeoutInSeconds;
            int iNum;
            try
            {
                iNum = cmd.ExecuteNonQuery();
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();

            return iNum;
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static DataSet selectCommand(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strOrderBy, string strTop, string strCon)
        {
            return selectCommand(strTable, aFields, aWhereFields, aWhereValues, strOrderBy, strTop, 30, strCon);
        }

        public static DataSet selectCommand(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strOrderBy, string strTop, int commandTimeoutInSeconds, string strCon)
        {
            string strWheres = "";
            string strFlds = "";

            // Same AND-joining as deleteCommand, with the five-character " AND " suffix trimmed
            // afterwards.
            if (aWhereFields[0].ToString() != "")
            {
                for (int i = 0; i < aWhereFields.Length; i++)
                {
                    strWheres = strWheres + aWhereFields[i].ToString() + " = @" + aWhereFields[i].ToString() + " AND ";
                }
                if (strWheres.Length != 0)
                {
                    strWheres = strWheres.Remove(strWheres.Length - 5, 5);
                }
            }

            // Empty field list: {} gives "SELECT * ...", while {"Id","Name"} gives "SELECT Id,Name
            // ...".
            if (aFields.Length == 0)
            {
                strFlds = "*";
            }
            else
            {
                for (int j = 0; j < aFields.Length; j++)
                {
                    strFlds = strFlds + aFields[j].ToString() + ",";
                }
                strFlds = strFlds.Remove(strFlds.Length - 1, 1);
            }

            // The text is used as given after " ORDER BY ", for example "Name DESC, Id".
            if (strOrderBy.Length > 0)
            {
                strOrderBy = " ORDER BY " + strOrderBy;
            }

            if (strWheres.Length > 0 && strWheres != "")
            {
                strWheres = " WHERE " + strWheres;
            }

            SqlConnection _conn = new SqlConnection(strCon);
            string strCommand = "SELECT ";

            // strTop "10" gives "SELECT TOP 10 ...". The text is not validated as a number.
            if (strTop.Length > 0)
            {
                strCommand += "TOP " + strTop + " ";
            }

            // Example: table T, fields {"Id"}, where {"Type"}, order "Id", top "5" gives "SELECT
            // TOP 5 Id FROM T WHERE Type = @Type ORDER BY Id".
            strCommand += strFlds + " FROM " + strTable + strWheres + strOrderBy;

            SqlCommand cmd = new SqlCommand(strCommand, _conn);

            // Where values are always added as strings, matched to where fields by index.
            if (aWhereFields[0].ToString() != "")
            {
                for (int h = 0; h < aWhereFields.Length; h++)
                {
                    cmd.Parameters.AddWithValue("@" + aWhereFields[h].ToString(), aWhereValues[h].ToString());
                }
            }

            // The adapter is built from the SQL text and then given the prepared command, because
            // the text-only command it creates would not carry the parameters.
            SqlDataAdapter da = new SqlDataAdapter(strCommand, _conn);
            da.SelectCommand = cmd;
            // Opening the connection before Fill makes Fill leave it open. The explicit Close
            // calls below then end the connection on both the success and the failure path.
            _conn.Open();
            DataSet ds = new DataSet();

            da.SelectCommand.CommandTimeout = commandTimeoutInSeconds;
            try
            {
                // The result table is named after the full SQL text. Callers normally read it as
                // Tables[0].
                da.Fill(ds, strCommand);
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();

            return ds;
        }

        /// <summary>
        /// Returns every row and column of one table. The name is wrapped in square brackets, so
        /// names containing spaces or reserved words resolve as one identifier.
        /// </summary>
        public static DataSet GetTableRows(string strTable, string strCon)
        {
            SqlConnection myConnection = new SqlConnection(strCon);

            string strSQL = "SELECT * FROM [" + strTable + "]";
            SqlCommand cmd = new SqlCommand(strSQL, myConnection);
            SqlDataAdapter da = new SqlDataAdapter(strSQL, myConnection);
            da.SelectCommand = cmd;

            myConnection.Open();
            DataSet ds = new DataSet();
            try
            {
                da.Fill(ds, strSQL);
            }
            catch
            {
                myConnection.Close();
                throw;
            }
            myConnection.Close();

            return ds;
        }

        /// <summary>
        /// Rebuilds by default. See the five-argument overload.
        /// </summary>
        public static string reIndexTable(string strTable, int commandTimeoutInSeconds, string strCon, out bool bStatus)
        {
            return reIndexTable(strTable, commandTimeoutInSeconds, strCon, true, out bStatus);
        }

        /// <summary>
        /// Runs ALTER INDEX ALL ON table REBUILD, or REORGANIZE when rebuild is false, and never
        /// throws. bStatus reports success, and the returned string is either a success message or
        /// the exception message followed by its stack trace.
        /// </summary>
        public static string reIndexTable(string strTable, int commandTimeoutInSeconds, string strCon, bool rebuild, out bool bStatus)
        {
            bStatus = true;
            try
            {
                SqlConnection conn = new SqlConnection(strCon);
                conn.Open();
                // The leading space keeps the keyword separate from the table name when the two
                // are concatenated.
                string command = " REBUILD";
                if (!rebuild)
                {
                    command = " REORGANIZE";
                }

                string qstring = "ALTER INDEX ALL ON " + strTable + command;
                SqlCommand cmd = new SqlCommand(qstring, conn);
                cmd.CommandTimeout = commandTimeoutInSeconds;
                cmd.ExecuteNonQuery();
                conn.Close();

                // The message begins with the keyword, for example " REBUILD indexes on table
                // Orders successfully".
                return command + " indexes on table " + strTable + " successfully";
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to open the connection, ends up here, so
                // callers must check bStatus rather than catch exceptions.
                bStatus = false;
                return ex.Message + "\r\n" + ex.StackTrace;
            }
        }

        /// <summary>
        /// Returns the first column of the first row from selectCommand, with no TOP, or null when
        /// no row comes back. Exceptions from selectCommand propagate.
        /// </summary>
        public static object executeScalar(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strOrderBy, string strCon)
        {
            DataSet dsData = selectCommand(strTable, aFields, aWhereFields, aWhereValues, strOrderBy, "", strCon);
            if (dsData != null)
            {
                if (dsData.Tables.Count > 0)
                {
                    if (dsData.Tables[0].Rows.Count > 0)
                    {
                        // Only cell [0][0] is read. Ordering with strOrderBy decides which row
                        // counts as first when several match.
                        return dsData.Tables[0].Rows[0][0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Stored-procedure form of executeScalar. Because storedProcedureSelect swallows errors, a
        /// failed call also returns null, the same as an empty result.
        /// </summary>
        public static object executeScalar(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues)
        {
            DataSet dsData = storedProcedureSelect(storedProcedure, strCon, aParameterFields, aParameterValues);
            if (dsData != null)
            {
                if (dsData.Tables.Count > 0)
                {
                    if (dsData.Tables[0].Rows.Count > 0)
                    {
                        return dsData.Tables[0].Rows[0][0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses a 30-second timeout and discards the error text, so on failure the caller receives
        /// an empty DataSet with no explanation.
        /// </summary>
        public static DataSet storedProcedureSelect(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues)
        {
            string sError = "";
            return storedProcedureSelect(storedProcedure, strCon, aParameterFields, aParameterValues, 30, out sError);
        }

        /// <summary>
        /// Discards the error text. Use the out overload to find out why a DataSet came back empty.
        /// </summary>
        public static DataSet storedProcedureSelect(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues, int commandTimeoutInSeconds)
        {
            string sError = "";
            return storedProcedureSelect(storedProcedure, strCon, aParameterFields, aParameterValues, commandTimeoutInSeconds, out sError);
        }

        /// <summary>
        /// Runs a stored procedure through a data adapter and returns whatever result sets it
        /// produced. Errors are not thrown: strError receives the message and the DataSet returned
        /// may be empty or partly filled. Parameter names are passed exactly as given. A first name
        /// of "" means no parameters.
        /// </summary>
        public static DataSet storedProcedureSelect(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues, int commandTimeoutInSeconds, out string strError)
        {
            DataSet ds = new DataSet();
            strError = "";
            SqlConnection conn = new SqlConnection(strCon);
            try
            {
                SqlDataAdapter cmd = new SqlDataAdapter(storedProcedure, conn);
                // The adapter's constructor created SelectCommand from the procedure name, and
                // switching it to StoredProcedure makes SqlClient call that name rather than run
                // it as text.
                cmd.SelectCommand.CommandType = CommandType.StoredProcedure;

                if (aParameterFields[0].ToString() != "")
                {
                    for (int i = 0; i < aParameterFields.Length; i++)
                    {
                        object objValue;
                        // A null C# value is sent as DBNull. Unlike the scalar and update helpers,
                        // the text "null" is sent as the literal string here.
                        if (aParameterValues[i] == null)
                        {
                            objValue = DBNull.Value;
                        }
                        else
                        {
                            objValue = aParameterValues[i];
                        }
                        cmd.SelectCommand.Parameters.AddWithValue(aParameterFields[i], objValue);
                    }
                }

                conn.Open();
                cmd.SelectCommand.CommandTimeout = commandTimeoutInSeconds;
                // The first result set is named after the procedure. Any further result sets get
                // consecutive suffixed names in the same DataSet.
                cmd.Fill(ds, storedProcedure);
                conn.Close();
            }
            catch (Exception ex)
            {
                // Exceptions from parameter setup, Open or Fill all land here, so the caller
                // cannot tell them apart except by the message text.
                strError = "Stored Procedure Select Error: " + ex.Message;
            }
            finally
            {
                // The finally block ensures the connection is closed when an exception skipped the
                // Close inside the try.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return ds;
        }

        /// <summary>
        /// Runs a parameterless stored procedure for its side effects. It returns 0 on success or
        /// -1 with strError set on failure, and never throws from execution.
        /// </summary>
        public static int storedProcedureScaler(string storedProcedure, string strCon, int commandTimeoutInSeconds, out string strError)
        {
            SqlConnection conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(storedProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = commandTimeoutInSeconds;
            strError = "";
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();

                // The finally block still runs after this return, but it finds the connection
                // already closed.
                return 0;
            }
            catch (Exception ex)
            {
                strError = "Stored Procedure Scaler Error: " + ex.Message;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            // Reached only through the catch block.
            return -1;
        }

        /// <summary>
        /// Parameterized form with the same 0 / -1 contract. A parameter value that is null, or
        /// exactly the lowercase text "null", is sent as DBNull, and every other value is sent as
        /// its string. A first parameter name of "" means no parameters.
        /// </summary>
        public static int storedProcedureScaler(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues, int commandTimeoutInSeconds, out string strError)
        {
            SqlConnection conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(storedProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = commandTimeoutInSeconds;
            strError = "";
            try
            {
                if (aParameterFields[0].ToString() != "")
                {
                    for (int i = 0; i < aParameterFields.Length; i++)
                    {
                        // The comparison is case-sensitive, so "NULL" is sent as text. This
                        // differs from insertCommand and updateCommand, which lower-case the value
                        // first.
                        if ("null" == aParameterValues[i] || aParameterValues[i] == null)
                        {
                            cmd.Parameters.AddWithValue(aParameterFields[i].ToString(), DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(aParameterFields[i].ToString(), aParameterValues[i].ToString());
                        }
                    }
                }

                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();

                return 0;
            }
            catch (Exception ex)
            {
                strError = "Stored Procedure Scaler Error: " + ex.Message;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return -1;
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static int storedProcedureInsert(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues)
        {
            return storedProcedureInsert(storedProcedure, strCon, aParameterFields, aParameterValues, 30);
        }

        public static int storedProcedureInsert(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues, int commandTimeoutInSeconds)
        {
            SqlConnection conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(storedProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.CommandTimeout = commandTimeoutInSeconds;

            if (aParameterFields[0].ToString() != "")
            {
                for (int i = 0; i < aParameterFields.Length; i++)
                {
                    object objValue;
                    if (aParameterValues[i] == null)
                    {
                        objValue = DBNull.Value;
                    }
                    else
                    {
                        objValue = aParameterValues[i];
                    }

                    cmd.Parameters.AddWithValue(aParameterFields[i], objValue);
                }
            }

            // Added after the caller's parameters, so the caller must not also pass @Identity in
            // aParameterFields.
            SqlParameter returnParam = cmd.Parameters.Add("@Identity", SqlDbType.Int);
            returnParam.Direction = ParameterDirection.Output;

            conn.Open();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                conn.Close();
                throw;
            }
            conn.Close();

            int iIdentity = 0;
            try
            {
                // If the procedure leaves the output as NULL, the cast from DBNull throws and the
                // empty catch leaves the result at 0. A return of 0 therefore means no identity
                // was obtained.
                iIdentity = (int)cmd.Parameters["@IDENTITY"].Value;
            }
            catch
            {
            }

            return iIdentity;
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static int storedProcedureUpdate(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues)
        {
            return storedProcedureUpdate(storedProcedure, strCon, aParameterFields, aParameterValues, 30);
        }

        /// <summary>
        /// Executes a stored procedure and returns 0 on success or -1 on any execution failure, and
        /// the exception itself is discarded. The null handling matches the parameterized
        /// storedProcedureScaler: null or the exact text "null" becomes DBNull.
        /// </summary>
        public static int storedProcedureUpdate(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues, int commandTimeoutInSeconds)
        {
            SqlConnection conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(storedProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = commandTimeoutInSeconds;
            if (aParameterFields[0].ToString() != "")
            {
                for (int i = 0; i < aParameterFields.Length; i++)
                {
                    if ("null" == aParameterValues[i] || aParameterValues[i] == null)
                    {
                        cmd.Parameters.AddWithValue(aParameterFields[i].ToString(), DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue(aParameterFields[i].ToString(), aParameterValues[i].ToString());
                    }
                }
            }

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                // The connection is closed before the return on both paths.
                return 0;
            }
            catch
            {
                conn.Close();
                return -1;
            }
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static int storedProcedureDelete(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues)
        {
            return storedProcedureDelete(storedProcedure, strCon, aParameterFields, aParameterValues, 30);
        }

        /// <summary>
        /// Same 0 / -1 contract as storedProcedureUpdate. Every parameter value is sent through
        /// ToString with no null marker, so DBNull cannot be passed and a null element throws
        /// before the try block.
        /// </summary>
        public static int storedProcedureDelete(string storedProcedure, string strCon, string[] aParameterFields, string[] aParameterValues, int commandTimeoutInSeconds)
        {
            SqlConnection conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(storedProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = commandTimeoutInSeconds;

            if (aParameterFields[0].ToString() != "")
            {
                for (int i = 0; i < aParameterFields.Length; i++)
                {
                    // Parameter names are used as given, so callers must include any "@" the
                    // procedure expects.
                    cmd.Parameters.AddWithValue(aParameterFields[i].ToString(), aParameterValues[i].ToString());
                }
            }
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return 0;
            }
            catch
            {
                conn.Close();
                return -1;
            }
        }

        /// <summary>
        /// Runs arbitrary SQL with the default 30-second timeout.
        /// </summary>
        public static DataSet selectCustomCommand(string strCustomSqlCommand, string strCon)
        {
            return selectCustomCommand(strCustomSqlCommand, 30, strCon);
        }

        /// <summary>
        /// Fills a DataSet from caller-written SQL. The command text doubles as the result table
        /// name. The connection is closed on both paths, and errors are rethrown.
        /// </summary>
        public static DataSet selectCustomCommand(string strCustomSqlCommand, int commandTimeoutInSeconds, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(strCustomSqlCommand, _conn);
            SqlDataAdapter da = new SqlDataAdapter(strCustomSqlCommand, _conn);
            da.SelectCommand = cmd;
            _conn.Open();
            DataSet ds = new DataSet();

            da.SelectCommand.CommandTimeout = commandTimeoutInSeconds;
            try
            {
                da.Fill(ds, strCustomSqlCommand);
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();

            return ds;
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static DataSet selectLikeCommand(string strTable, string[] aFields, string[] aLikeFields, string[] aLikeValues, string strOrderBy, string strCon)
        {
            return selectLikeCommand(strTable, aFields, aLikeFields, aLikeValues, strOrderBy, 30, strCon);
        }

        /// <summary>
        /// Prefix search: each like-field is matched with LIKE value% and the conditions are joined
        /// with OR. aLikeFields must not be empty, because the " OR " trim would throw. An empty
        /// aFields selects every column.
        /// </summary>
        public static DataSet selectLikeCommand(string strTable, string[] aFields, string[] aLikeFields, string[] aLikeValues, string strOrderBy, int commandTimeoutInSeconds, string strCon)
        {
            string strWheres = "";
            for (int i = 0; i < aLikeFields.Length; i++)
            {
                // Parameters are numbered by position rather than named after the field, so the
                // same column can appear more than once. For {"Name","City"} the clause is "Name
                // Like @like0 OR City Like @like1".
                strWheres = strWheres + aLikeFields[i].ToString() + " Like @like" + i.ToString() + " OR ";
            }

            // Strips the final " OR ", four characters, left by the loop.
            strWheres = strWheres.Remove(strWheres.Length - 4, 4);

            string strFlds = "";
            for (int j = 0; j < aFields.Length; j++)
            {
                strFlds = strFlds + aFields[j].ToString() + ",";
            }
            // TrimEnd drops the trailing comma without throwing on an empty string, which is why
            // the empty case can be tested afterwards and replaced with " * ".
            strFlds = strFlds.TrimEnd(',');

            if (strFlds.Length == 0)
            {
                strFlds = " * ";
            }

            if (strOrderBy.Length > 0)
            {
                strOrderBy = " ORDER BY " + strOrderBy;
            }

            if (strWheres.Length > 0)
            {
                strWheres = " WHERE " + strWheres;
            }

            SqlConnection _conn = new SqlConnection(strCon);
            string strCommand = "SELECT " + strFlds + " FROM " + strTable + strWheres + strOrderBy;

            SqlCommand cmd = new SqlCommand(strCommand, _conn);
            for (int k = 0; k < aLikeFields.Length; k++)
            {
                // Only a trailing "%" is appended, so "Sm" matches "Smith" but not "Asmith".
                // Wildcard characters inside the value are passed through unchanged.
                cmd.Parameters.AddWithValue("@like" + k.ToString(), aLikeValues[k].ToString() + "%");
            }
            SqlDataAdapter da = new SqlDataAdapter(strCommand, _conn);
            da.SelectCommand = cmd;
            _conn.Open();
            DataSet ds = new DataSet();
            da.SelectCommand.CommandTimeout = commandTimeoutInSeconds;
            try
            {
                da.Fill(ds, strCommand);
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();

            return ds;
        }

        /// <summary>
        /// Empties the table with TRUNCATE TABLE and returns whatever ExecuteNonQuery reports.
        /// Errors close the connection and are rethrown.
        /// </summary>
        public static int truncateCommand(string strTable, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);

            _conn.Open();
            string strCommand = "TRUNCATE TABLE " + strTable;

            SqlCommand cmd = new SqlCommand(strCommand, _conn);
            int iNumOfRows;
            try
            {
                iNumOfRows = cmd.ExecuteNonQuery();
            }
            catch
            {
                _conn.Close();
                throw;
            }
            _conn.Close();

            return iNumOfRows;
        }

        /// <summary>
        /// Defaults to a 30-second timeout.
        /// </summary>
        public static bool doesItemExist(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strCon)
        {
            return doesItemExist(strTable, aFields, aWhereFields, aWhereValues, strCon, 30);
        }

        /// <summary>
        /// Returns true when selectCommand finds at least one matching row. The whole result is
        /// loaded, so a narrow aFields list keeps the query light. Exceptions from the query
        /// propagate.
        /// </summary>
        public static bool doesItemExist(string strTable, string[] aFields, string[] aWhereFields, string[] aWhereValues, string strCon, int commandTimeoutInSeconds)
        {
            DataSet dsData = selectCommand(strTable, aFields, aWhereFields, aWhereValues, "", "", commandTimeoutInSeconds, strCon);
            // Relies on Fill having created the first table. A query that fills no table would
            // make Tables[0] throw.
            if (dsData.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lists the column names of a table in result order by opening a reader on SELECT * and
        /// reading its schema table. Only the metadata is used. Each schema row describes one
        /// result column.
        /// </summary>
        public static ArrayList GetTableSchema(string strTable, string strCon)
        {
            ArrayList schemalist = new ArrayList();
            SqlConnection conn = new SqlConnection(strCon);
            conn.Open();
            SqlCommand cmd = new SqlCommand("SELECT * FROM " + strTable, conn);
            SqlDataReader rdr;
            try
            {
                rdr = cmd.ExecuteReader();
            }
            catch
            {
                conn.Close();
                throw;
            }
            // GetSchemaTable returns one row per result column, and the column named "ColumnName"
            // in that table holds the column's name.
            DataTable schemaTable = rdr.GetSchemaTable();
            foreach (DataRow myField in schemaTable.Rows)
            {
                foreach (DataColumn myProperty in schemaTable.Columns)
                {
                    // The inner loop scans the schema table's columns for "ColumnName", so exactly
                    // one value is added per schema row.
                    if (myProperty.ColumnName == "ColumnName")
                    {
                        schemalist.Add(myField[myProperty]);                        
                    }
                }
            }
            rdr.Close();
            conn.Close();

            return schemalist;
        }

        /// <summary>
        /// Returns the ADO.NET "Tables" schema collection restricted to catalog strDBName, with
        /// schema, table name and table type left unrestricted.
        /// </summary>
        public static DataTable GetTableNames(string strDBName, string strConn)
        {
            SqlConnection _conn = new SqlConnection(strConn);
            _conn.Open();
            // The four restrictions are catalog, schema, table name and table type. Null means no
            // restriction.
            DataTable schema = _conn.GetSchema("Tables", new string[4] { strDBName, null, null, null });
            _conn.Close();

            return schema;
        }

        /// <summary>
        /// Builds hand-written XML that groups the "Columns" schema rows under a TABLE element per
        /// table. Each COLUMN element holds the name, data type, maximum length, default and
        /// nullability. Values are inserted as plain text with no escaping.
        /// </summary>
        public static string GetXMLDatabaseSchema(string strDatabase, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);
            string[] restrictions = new string[4] { strDatabase, null, null, null };
            string strXMLSchema = "<DATABASE>\r\n" + "<NAME>" + strDatabase + "</NAME>\r\n";
            string strTableName = "";

            _conn.Open();
            DataTable schema;
            schema = _conn.GetSchema("Columns", restrictions);
            _conn.Close();

            // Grouping works on consecutive rows. A new TABLE starts whenever TABLE_NAME differs
            // from the previous row. For rows (A,x), (A,y), (B,z) the output is TABLE A with
            // columns x and y, then TABLE B with z. If a table's rows were not contiguous, it
            // would appear more than once.
            for (int i = 0; i < schema.Rows.Count; i++)
            {
                // The first branch opens a new TABLE element, closing the previous one if there
                // was one, and then writes the column. The else branch writes the same COLUMN
                // block inside the current table.
                if (strTableName == "" || strTableName != schema.Rows[i]["TABLE_NAME"].ToString().Trim())
                {
                    if (strTableName != "")
                    {
                        strXMLSchema += "</TABLE>\r\n";
                    }
                    strXMLSchema += "<TABLE>\r\n" + "<NAME>";
                    strXMLSchema += schema.Rows[i]["TABLE_NAME"].ToString().Trim() + "</NAME>\r\n";

                    strXMLSchema += "<COLUMN>\r\n" + "<COLUMN_NAME>";
                    strXMLSchema += schema.Rows[i]["COLUMN_NAME"].ToString().Trim() + "</COLUMN_NAME>\r\n";

                    strXMLSchema += "<DATA_TYPE>";
                    strXMLSchema += schema.Rows[i]["DATA_TYPE"].ToString().Trim() + "</DATA_TYPE>\r\n";

                    strXMLSchema += "<MAX_LENGTH>";
                    strXMLSchema += schema.Rows[i]["CHARACTER_MAXIMUM_LENGTH"].ToString().Trim() + "</MAX_LENGTH>\r\n";

                    strXMLSchema += "<DEFAULT_VALUE>";
                    strXMLSchema += schema.Rows[i]["COLUMN_DEFAULT"].ToString().Trim() + "</DEFAULT_VALUE>\r\n";

                    strXMLSchema += "<ALLOW_NULL>";
                    strXMLSchema += schema.Rows[i]["IS_NULLABLE"].ToString().Trim() + "</ALLOW_NULL>\r\n</COLUMN>\r\n";

                    strTableName = schema.Rows[i]["TABLE_NAME"].ToString().Trim();
                }
                else
                {
                    strXMLSchema += "<COLUMN>\r\n" + "<COLUMN_NAME>";
                    strXMLSchema += schema.Rows[i]["COLUMN_NAME"].ToString().Trim() + "</COLUMN_NAME>\r\n";

                    strXMLSchema += "<DATA_TYPE>";
                    strXMLSchema += schema.Rows[i]["DATA_TYPE"].ToString().Trim() + "</DATA_TYPE>\r\n";

                    strXMLSchema += "<MAX_LENGTH>";
                    strXMLSchema += schema.Rows[i]["CHARACTER_MAXIMUM_LENGTH"].ToString().Trim() + "</MAX_LENGTH>\r\n";

                    strXMLSchema += "<DEFAULT_VALUE>";
                    strXMLSchema += schema.Rows[i]["COLUMN_DEFAULT"].ToString().Trim() + "</DEFAULT_VALUE>\r\n";

                    strXMLSchema += "<ALLOW_NULL>";
                    strXMLSchema += schema.Rows[i]["IS_NULLABLE"].ToString().Trim() + "</ALLOW_NULL>\r\n</COLUMN>\r\n";
                }
            }
            // Closes the last open TABLE. When there were no rows, no TABLE element was ever
            // opened.
            if (strTableName != "")
            {
                strXMLSchema += "</TABLE>\r\n";
            }
            strXMLSchema += "</DATABASE>";
            return strXMLSchema;
        }

        /// <summary>
        /// Writes one PROCEDURE element per routine in the "Procedures" schema collection, with its
        /// name and source text. Each routine's source is fetched through GetStoredProcContent,
        /// which opens its own connection, so a database with many routines makes many round trips.
        /// </summary>
        public static string GetXMLStoredProcSchema(string strDatabase, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);
            string[] restrictions = new string[4] { strDatabase, null, null, null };
            string strXMLSchema = "<DATABASE>\r\n" + "<NAME>" + strDatabase + "</NAME>\r\n";

            _conn.Open();
            DataTable schema;
            schema = _conn.GetSchema("Procedures", restrictions);
            _conn.Close();

            for (int i = 0; i < schema.Rows.Count; i++)
            {
                strXMLSchema += "<PROCEDURE>\r\n" + "<NAME>";
                strXMLSchema += schema.Rows[i]["SPECIFIC_NAME"].ToString().Trim() + "</NAME>";
                // SecurityElement.Escape converts <, >, &, quotes and apostrophes into XML
                // entities, so procedure source can sit inside the CONTENT element as text.
                strXMLSchema += "\r\n<CONTENT>" + System.Security.SecurityElement.Escape(GetStoredProcContent(schema.Rows[i]["SPECIFIC_NAME"].ToString().Trim(), strCon));
                strXMLSchema += "</CONTENT>\r\n</PROCEDURE>\r\n";
            }
            strXMLSchema += "</DATABASE>";
            return strXMLSchema;
        }

        /// <summary>
        /// Returns a module's source by joining its syscomments text chunks in colid order. Each
        /// chunk is trimmed and has every square bracket removed, so the result is not
        /// byte-for-byte the stored definition. A name that matches no object yields "".
        /// </summary>
        private static string GetStoredProcContent(string strProcName, string strCon)
        {
            string strReturn = "";

            // syscomments stores long definitions in several rows, and ORDER BY colid puts them
            // back in sequence. The object id is looked up by name through sysobjects.
            string strCommand = "SELECT text FROM syscomments WHERE id = (SELECT id FROM sysobjects WHERE name = @name)ORDER BY colid";
            SqlConnection _conn = new SqlConnection(strCon);
            SqlCommand cmd = new SqlCommand(strCommand, _conn);
            cmd.Parameters.AddWithValue("@name", strProcName);
            SqlDataAdapter da = new SqlDataAdapter(strCommand, _conn);
            da.SelectCommand = cmd;
            _conn.Open();
            System.Data.DataSet ds = new System.Data.DataSet();
            da.Fill(ds, strCommand);
            _conn.Close();

            foreach (DataRow tr in ds.Tables[0].Rows)
            {
                // Trimming happens per chunk, so whitespace at a chunk boundary is lost when the
                // pieces are joined.
                strReturn += tr["text"].ToString().Trim().Replace("[", "").Replace("]", "");
            }

            return strReturn;
        }

        /// <summary>
        /// Same consecutive-row grouping as GetXMLDatabaseSchema, applied to the
        /// "ProcedureParameters" collection. One PROCEDURE element is written per SPECIFIC_NAME
        /// run, containing a PARAMETER element for each row.
        /// </summary>
        public static string GetXMLProcParametersSchema(string strDatabase, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);
            string[] restrictions = new string[4] { strDatabase, null, null, null };
            string strXMLSchema = "<DATABASE>\r\n" + "<NAME>" + strDatabase + "</NAME>\r\n";
            string strWorkingSPName = "";

            _conn.Open();
            DataTable schema;
            schema = _conn.GetSchema("ProcedureParameters", restrictions);
            _conn.Close();

            for (int i = 0; i < schema.Rows.Count; i++)
            {
                // A change of SPECIFIC_NAME closes the previous PROCEDURE and opens a new one, and
                // the else branch adds further parameters to the current one.
                if (strWorkingSPName == "" || strWorkingSPName != schema.Rows[i]["SPECIFIC_NAME"].ToString().Trim())
                {
                    if (strWorkingSPName != "")
                    {
                        strXMLSchema += "</PROCEDURE>\r\n";
                    }
                    strXMLSchema += "<PROCEDURE>\r\n" + "<NAME>";
                    strXMLSchema += schema.Rows[i]["SPECIFIC_NAME"].ToString().Trim() + "</NAME>\r\n";

                    strXMLSchema += "<PARAMETER>\r\n" + "<PARAMETER_NAME>";
                    strXMLSchema += schema.Rows[i]["PARAMETER_NAME"].ToString().Trim() + "</PARAMETER_NAME>\r\n";

                    strXMLSchema += "<DATA_TYPE>";
                    strXMLSchema += schema.Rows[i]["DATA_TYPE"].ToString().Trim() + "</DATA_TYPE>\r\n";

                    strXMLSchema += "<MAX_LENGTH>";
                    strXMLSchema += schema.Rows[i]["CHARACTER_MAXIMUM_LENGTH"].ToString().Trim() + "</MAX_LENGTH>\r\n";

                    strXMLSchema += "</PARAMETER>\r\n";

                    strWorkingSPName = schema.Rows[i]["SPECIFIC_NAME"].ToString().Trim();
                }
                else
                {
                    strXMLSchema += "<PARAMETER>\r\n" + "<PARAMETER_NAME>";
                    strXMLSchema += schema.Rows[i]["PARAMETER_NAME"].ToString().Trim() + "</PARAMETER_NAME>\r\n";

                    strXMLSchema += "<DATA_TYPE>";
                    strXMLSchema += schema.Rows[i]["DATA_TYPE"].ToString().Trim() + "</DATA_TYPE>\r\n";

                    strXMLSchema += "<MAX_LENGTH>";
                    strXMLSchema += schema.Rows[i]["CHARACTER_MAXIMUM_LENGTH"].ToString().Trim() + "</MAX_LENGTH>\r\n";

                    strXMLSchema += "</PARAMETER>\r\n";
                }
            }
            // Closes the last PROCEDURE when at least one parameter row was seen.
            if (strWorkingSPName != "")
            {
                strXMLSchema += "</PROCEDURE>\r\n";
            }
            strXMLSchema += "</DATABASE>";
            return strXMLSchema;
        }

        /// <summary>
        /// Groups the "ForeignKeys" collection by consecutive TABLE_NAME. Each FOREIGN_KEY element
        /// holds the constraint name and type, using the same open-and-close pattern as the column
        /// export.
        /// </summary>
        public static string GetXMLForeignKeysSchema(string strDatabase, string strCon)
        {
            SqlConnection _conn = new SqlConnection(strCon);
            string[] restrictions = new string[4] { strDatabase, null, null, null };
            string strXMLSchema = "<DATABASE>\r\n" + "<NAME>" + strDatabase + "</NAME>\r\n";
            string strTableName = "";

            _conn.Open();
            DataTable schema;
            schema = _conn.GetSchema("ForeignKeys", restrictions);
            _conn.Close();

            for (int i = 0; i < schema.Rows.Count; i++)
            {
                // A change of table closes the previous TABLE element. The else branch appends
                // another FOREIGN_KEY to the current table.
                if (strTableName == "" || strTableName != schema.Rows[i]["TABLE_NAME"].ToString().Trim())
                {
                    if (strTableName != "")
                    {
                        strXMLSchema += "</TABLE>\r\n";
                    }
                    strXMLSchema += "<TABLE>\r\n" + "<NAME>";
                    strXMLSchema += schema.Rows[i]["TABLE_NAME"].ToString().Trim() + "</NAME>\r\n";

                    strXMLSchema += "<FOREIGN_KEY>\r\n" + "<CONSTRAINT_NAME>";
                    strXMLSchema += schema.Rows[i]["CONSTRAINT_NAME"].ToString().Trim() + "</CONSTRAINT_NAME>\r\n";

                    strXMLSchema += "<CONSTRAINT_TYPE>";
                    strXMLSchema += schema.Rows[i]["CONSTRAINT_TYPE"].ToString().Trim() + "</CONSTRAINT_TYPE>\r\n";

                    strXMLSchema += "</FOREIGN_KEY>\r\n";

                    strTableName = schema.Rows[i]["TABLE_NAME"].ToString().Trim();
                }
                else
                {
                    strXMLSchema += "<FOREIGN_KEY>\r\n" + "<CONSTRAINT_NAME>";
                    strXMLSchema += schema.Rows[i]["CONSTRAINT_NAME"].ToString().Trim() + "</CONSTRAINT_NAME>\r\n";

                    strXMLSchema += "<CONSTRAINT_TYPE>";
                    strXMLSchema += schema.Rows[i]["CONSTRAINT_TYPE"].ToString().Trim() + "</CONSTRAINT_TYPE>\r\n";

                    strXMLSchema += "</FOREIGN_KEY>\r\n";
                }
            }
            if (strTableName != "")
            {
                strXMLSchema += "</TABLE>\r\n";
            }
            strXMLSchema += "</DATABASE>";
            return strXMLSchema;
        }

        /// <summary>
        /// Reads a trigger's source from syscomments using a connection owned by the caller, which
        /// this method neither opens nor closes. Unlike GetStoredProcContent, chunks are joined
        /// untouched, keeping brackets and inner whitespace, and only the combined text is trimmed.
        /// </summary>
        private static string GetTriggerContent(string strTriggerName, SqlConnection connection)
        {
            string strCommand = "SELECT text FROM syscomments WHERE id = (SELECT id FROM sysobjects WHERE name = @name)ORDER BY colid";
            SqlCommand cmd = new SqlCommand(strCommand, connection);
            cmd.Parameters.AddWithValue("@name", strTriggerName);
            SqlDataAdapter da = new SqlDataAdapter(strCommand, connection);
            
            da.SelectCommand = cmd;            
            DataSet ds = new DataSet();
            da.Fill(ds, strCommand);

            string strReturn = "";
            foreach (DataRow tr in ds.Tables[0].Rows)
            {
                // Concatenated raw, so a token split across two syscomments rows rejoins intact.
                strReturn += tr["text"].ToString();
            }
            return strReturn.Trim();
        }

        /// <summary>
        /// Produces a full layout of one database as XML text, covering tables with their columns,
        /// index columns and foreign keys, plus routines, user-defined types, indexes, views, view
        /// columns and triggers. Most lists are sorted by name, so two databases can be compared as
        /// text. One connection stays open for the whole export and is closed at the end.
        /// </summary>
        public static string GetXMLDatabaseLayout(string strDBName, string strVersion, string strConn)
        {
            string strXMLDatabase = "<database name='" + strDBName + "'>\r\n";
            strXMLDatabase += "<version number=\"" + strVersion + "\"/>\r\n";

            strXMLDatabase += "<tables>\r\n";
            SqlConnection connection = new SqlConnection(strConn);
            // This connection serves every GetSchema call and the trigger queries. Routine source
            // is read through GetStoredProcContent, which opens a separate connection per routine.
            connection.Open();
            DataTable tables = connection.GetSchema("Tables", new string[4] { strDBName, null, null, null });
            // Sorting through DefaultView and copying back with ToTable replaces the table with a
            // name-ordered copy. The same idiom is repeated for columns, indexes, keys, routines
            // and views.
            tables.DefaultView.Sort = string.Format("{0} {1}", "TABLE_NAME", "ASC");
            tables = tables.DefaultView.ToTable();
            foreach (DataRow trow in tables.Rows)
            {
                strXMLDatabase += "<table name=\"" + trow["TABLE_NAME"].ToString() + "\">\r\n";

                strXMLDatabase += "<columns>\r\n";
                // Three restrictions: catalog, schema left null, and table name, so only this
                // table's columns are returned.
                DataTable allcolumns = connection.GetSchema("Columns", new string[3] { strDBName, null, trow["TABLE_NAME"].ToString() });
                allcolumns.DefaultView.Sort = string.Format("{0} {1}", "COLUMN_NAME", "ASC");
                allcolumns = allcolumns.DefaultView.ToTable(); //Sort the columns ref: http://social.msdn.microsoft.com/Forums/en-US/csharplanguage/thread/ef3312be-19bb-47ff-9e6d-7cb575974889/
                                
                foreach (DataRow crow in allcolumns.Rows)
                {
                    strXMLDatabase += "<column name=\"" + crow["COLUMN_NAME"].ToString() + "\" ";
                    strXMLDatabase += "default-value=\"" + crow["COLUMN_DEFAULT"].ToString() + "\" ";
                    strXMLDatabase += "data-type=\"" + crow["DATA_TYPE"].ToString() + "\" ";
                    strXMLDatabase += "max-length=\"" + crow["CHARACTER_MAXIMUM_LENGTH"].ToString() + "\" ";
                    strXMLDatabase += "allow-null=\"" + crow["IS_NULLABLE"].ToString() + "\"/>\r\n";
                }
                strXMLDatabase += "</columns>\r\n";

                strXMLDatabase += "<indicies>\r\n";
                // IndexColumns returns one row per column in each index, so a two-column index
                // appears as two index elements with the same name.
                DataTable allindices = connection.GetSchema("IndexColumns", new string[3] { strDBName, null, trow["TABLE_NAME"].ToString() });
                allindices.DefaultView.Sort = string.Format("{0} {1}", "index_name", "ASC");
                allindices = allindices.DefaultView.ToTable();
                foreach (DataRow irow in allindices.Rows)
                {
                    strXMLDatabase += "<index name=\"" + irow["index_name"].ToString() + "\" ";
                    strXMLDatabase += "column-name=\"" + irow["column_name"].ToString() + "\"/>\r\n";
                }
                strXMLDatabase += "</indicies>\r\n";

                strXMLDatabase += "<foreign-keys>\r\n";
                DataTable allfkeys = connection.GetSchema("ForeignKeys", new string[3] { strDBName, null, trow["TABLE_NAME"].ToString() });
                allfkeys.DefaultView.Sort = string.Format("{0} {1}", "CONSTRAINT_NAME", "ASC");
                allfkeys = allfkeys.DefaultView.ToTable();
                foreach (DataRow frow in allfkeys.Rows)
                {
                    strXMLDatabase += "<foreign-key name=\"" + frow["CONSTRAINT_NAME"].ToString() + "\"/>\r\n";
                }
                strXMLDatabase += "</foreign-keys>\r\n";
                strXMLDatabase += "</table>\r\n";
            }
            strXMLDatabase += "</tables>\r\n";

            string strStoredProc = "<stored-procedures>\r\n";
            string strFunctions = "<functions>\r\n";

            // Procedures and functions come back in one collection and are split on ROUTINE_TYPE.
            // They are built into two separate strings, which are appended to the output one after
            // the other.
            DataTable storedproc = connection.GetSchema("Procedures", new string[3] { strDBName, null, null });
            storedproc.DefaultView.Sort = string.Format("{0} {1}", "ROUTINE_NAME", "ASC");
            storedproc = storedproc.DefaultView.ToTable();

            bool bIsFunction = false;
            foreach (DataRow prow in storedproc.Rows)
            {
                // Snapshots taken so that if any step for this routine throws, the catch can
                // restore both strings and the routine is left out entirely rather than
                // half-written.
                string strStoredProcBefore = strStoredProc;
                string strFunctionsBefore = strFunctions;
                try
                {
                    // Any ROUTINE_TYPE other than "procedure" is treated as a function.
                    if (prow["ROUTINE_TYPE"].ToString().ToLower() == "procedure")
                    {
                        strStoredProc += "<stored-procedure name=\"" + prow["ROUTINE_NAME"].ToString().Replace("[", "").Replace("]", "") + "\">\r\n";
                        strStoredProc += "<content>\r\n";
                        strStoredProc += "<![CDATA[";
                        // The source goes inside a CDATA section, so characters such as < and &
                        // need no escaping there.
                        strStoredProc += GetStoredProcContent(prow["ROUTINE_NAME"].ToString(), strConn).Trim() + "\r\n";
                        strStoredProc += "]]>\r\n";
                        strStoredProc += "</content>\r\n";
                        strStoredProc += "<parameters>\r\n";
                        bIsFunction = false;
                    }
                    else
                    {
                        strFunctions += "<function name=\"" + prow["ROUTINE_NAME"].ToString().Replace("[", "").Replace("]", "") + "\">\r\n";
                        strFunctions += "<content>\r\n";
                        strFunctions += "<![CDATA[";
                        strFunctions += GetStoredProcContent(prow["ROUTINE_NAME"].ToString(), strConn).Trim() + "\r\n";
                        strFunctions += "]]>\r\n";
                        strFunctions += "</content>\r\n";
                        strFunctions += "<parameters>\r\n";
                        bIsFunction = true;
                    }

                    // Parameters are fetched per routine by name and sorted by PARAMETER_NAME.
                    DataTable storedparam = connection.GetSchema("ProcedureParameters", new string[3] { strDBName, null, prow["ROUTINE_NAME"].ToString() });
                    storedparam.DefaultView.Sort = string.Format("{0} {1}", "PARAMETER_NAME", "ASC");
                    storedparam = storedparam.DefaultView.ToTable();
                    foreach (DataRow stRow in storedparam.Rows)
                    {
                        // For functions, the row flagged IS_RESULT = "yes" describes the return
                        // value and is written as a return-type entry instead of a named
                        // parameter.
                        if (bIsFunction && stRow["IS_RESULT"].ToString().ToLower() == "yes")
                        {
                            strFunctions += "<parameter ";
                            strFunctions += "return-type=\"" + stRow["DATA_TYPE"].ToString() + "\"/>\r\n";
                        }
                        else
                        {
                            strStoredProc += "<parameter ";
                            strStoredProc += "name=\"" + stRow["PARAMETER_NAME"].ToString() + "\" ";
                            strStoredProc += "data-type=\"" + stRow["DATA_TYPE"].ToString() + "\" ";
                            strStoredProc += "max-length=\"" + stRow["CHARACTER_MAXIMUM_LENGTH"].ToString() + "\" ";
                            strStoredProc += "direction=\"" + stRow["PARAMETER_MODE"].ToString() + "\"/>\r\n";
                        }
                    }

                    if (bIsFunction)
                    {
                        strFunctions += "</parameters>\r\n";
                        strFunctions += "</function>\r\n";
                    }
                    else
                    {
                        strStoredProc += "</parameters>\r\n";
                        strStoredProc += "</stored-procedure>\r\n";
                    }
                }
                catch
                {
                    // Rolls back this routine's partial output and continues with the next
                    // routine, so a single failing routine does not abort the export.
                    strStoredProc = strStoredProcBefore;
                    strFunctions = strFunctionsBefore;
                }
            }
            strStoredProc += "</stored-procedures>\r\n";
            strFunctions += "</functions>\r\n";
            strXMLDatabase += strStoredProc;
            strXMLDatabase += strFunctions;            

            // The column names "assemblies.name" and "types.assembly_class" are the names
            // SqlClient's UserDefinedTypes collection uses.
            DataTable allUserDefinedTypes = connection.GetSchema("UserDefinedTypes", new string[2] { strDBName, null});
            strXMLDatabase += "<userdefinedtypes>\r\n";
            foreach (DataRow td in allUserDefinedTypes.Rows)
            {
                strXMLDatabase += "<userdefinedtype name=\"" + td["assemblies.name"].ToString() + "\" ";
                strXMLDatabase += "udtname=\"" + td["types.assembly_class"].ToString() + "\"/>\r\n";
            }
            strXMLDatabase += "</userdefinedtypes>\r\n";

            // Two restrictions, catalog and schema, list index columns across every table in the
            // database. This list is not sorted.
            DataTable allindexes = connection.GetSchema("IndexColumns", new string[2] { strDBName, null });
            strXMLDatabase += "<indexes>\r\n";
            foreach (DataRow td in allindexes.Rows)
            {
                strXMLDatabase += "<index table-name=\"" + td["TABLE_NAME"].ToString() + "\" ";
                strXMLDatabase += "name=\"" + td["INDEX_NAME"].ToString() + "\" ";
                strXMLDatabase += "constraint-name=\"" + td["CONSTRAINT_NAME"].ToString() + "\"/>\r\n";
            }
            strXMLDatabase += "</indexes>\r\n";

            DataTable allviews = connection.GetSchema("Views", new string[2] { strDBName, null });
            allviews.DefaultView.Sort = string.Format("{0} {1}", "TABLE_NAME", "ASC");
            allviews = allviews.DefaultView.ToTable();
            strXMLDatabase += "<views>\r\n";
            foreach (DataRow td in allviews.Rows)
            {
                strXMLDatabase += "<view tablename=\"" + td["TABLE_NAME"].ToString() + "\" ";
                strXMLDatabase += "table-catalog=\"" + td["TABLE_CATALOG"].ToString() + "\"/>\r\n";
            }
            strXMLDatabase += "</views>\r\n";

            DataTable allviewcolumns = connection.GetSchema("ViewColumns", new string[2] { strDBName, null });
            allviewcolumns.DefaultView.Sort = string.Format("{0} {1}", "VIEW_NAME", "ASC");
            allviewcolumns = allviewcolumns.DefaultView.ToTable();
            strXMLDatabase += "<view-columns>\r\n";
            foreach (DataRow td in allviewcolumns.Rows)
            {
                strXMLDatabase += "<view-column name=\"" + td["VIEW_NAME"].ToString() + "\" ";
                strXMLDatabase += "view-catalog=\"" + td["VIEW_CATALOG"].ToString() + "\" ";
                strXMLDatabase += "column-name=\"" + td["COLUMN_NAME"].ToString() + "\"/>\r\n";
            }
            strXMLDatabase += "</view-columns>\r\n";

            // Triggers are read from sysobjects rows with xType 'TR', already ordered by name in
            // SQL. Their source is fetched on the same open connection through GetTriggerContent.
            string strCommand1 = "SELECT * FROM sysobjects WHERE xType = 'TR' order by name";
            SqlCommand cmd1 = new SqlCommand(strCommand1, connection);
            SqlDataAdapter da1 = new SqlDataAdapter(strCommand1, connection);
            da1.SelectCommand = cmd1;
            DataSet ds1 = new DataSet();
            da1.Fill(ds1, strCommand1);
            strXMLDatabase += "<triggers>\r\n";
            for (int i = 0; i < ds1.Tables[0].Rows.Count; i++)
            {
                strXMLDatabase += "<trigger name=\"" + ds1.Tables[0].Rows[i]["name"].ToString().Trim() + "\">\r\n";
                strXMLDatabase += "<content>\r\n";
                strXMLDatabase += "<![CDATA[";
                // The trigger text is placed inside CDATA without further escaping.
                strXMLDatabase += GetTriggerContent(ds1.Tables[0].Rows[i]["name"].ToString().Trim(), connection);
                strXMLDatabase += "]]>\r\n";
                strXMLDatabase += "</content>\r\n";
                strXMLDatabase += "</trigger>\r\n";
            }
            strXMLDatabase += "</triggers>\r\n";

            strXMLDatabase += "</database>\r\n";
            connection.Close();
            return strXMLDatabase;
        }

        /// <summary>
        /// Builds the same table and routine structure as GetXMLDatabaseLayout, but as an
        /// XmlDocument. Attribute values and CDATA content are serialized by the DOM rather than by
        /// string concatenation. Nothing is sorted, so elements follow the order of the schema
        /// collections. There is no per-routine recovery, so an exception from any routine leaves
        /// the method.
        /// </summary>
        public static XmlDocument GetXMLFullDatabaseSchema(string dbName, string connectionString)
        {
            XmlDocument xmlDBFile = new XmlDocument();

            // The declaration node must be appended before the root element to come first in the
            // document.
            XmlNode docNode = xmlDBFile.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDBFile.AppendChild(docNode);
            xmlDBFile.PreserveWhitespace = true;

            XmlNode mainNode = xmlDBFile.CreateElement("database");
            // Append returns the attribute it added, which lets the value be set in the same
            // expression.
            mainNode.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = dbName;
            xmlDBFile.AppendChild(mainNode);

            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            DataTable tables = connection.GetSchema("Tables", new string[4] { dbName, null, null, null });

            XmlNode xnTables = xmlDBFile.CreateElement("tables");
            mainNode.AppendChild(xnTables);
            
            foreach (DataRow trow in tables.Rows)
            {
                XmlNode xnTable = xmlDBFile.CreateElement("table");
                string strTable = trow["TABLE_NAME"].ToString();
                xnTable.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = strTable;
                xnTables.AppendChild(xnTable);

                XmlNode xnColumns = xmlDBFile.CreateElement("columns");
                xnTable.AppendChild(xnColumns);

                // Each table's columns, index columns and foreign keys are queried separately on
                // the shared open connection, using the table name as the third restriction.
                DataTable allcolumns = connection.GetSchema("Columns", new string[3] { dbName, null, strTable });
                foreach (DataRow crow in allcolumns.Rows)
                {
                    XmlNode xnColumn = xmlDBFile.CreateElement("column");
                    xnColumn.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = crow["COLUMN_NAME"].ToString();
                    xnColumn.Attributes.Append(xmlDBFile.CreateAttribute("default-value")).Value = crow["COLUMN_DEFAULT"].ToString();
                    xnColumn.Attributes.Append(xmlDBFile.CreateAttribute("data-type")).Value = crow["DATA_TYPE"].ToString();
                    xnColumn.Attributes.Append(xmlDBFile.CreateAttribute("max-length")).Value = crow["CHARACTER_MAXIMUM_LENGTH"].ToString();
                    xnColumn.Attributes.Append(xmlDBFile.CreateAttribute("allow-null")).Value = crow["IS_NULLABLE"].ToString();
                    xnColumns.AppendChild(xnColumn);
                }

                XmlNode xnIndices = xmlDBFile.CreateElement("indicies");
                xnTable.AppendChild(xnIndices);

                DataTable allindices = connection.GetSchema("IndexColumns", new string[3] { dbName, null, strTable });
                foreach (DataRow irow in allindices.Rows)
                {
                    XmlNode xnIndex = xmlDBFile.CreateElement("index");
                    xnIndex.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = irow["index_name"].ToString();
                    xnIndex.Attributes.Append(xmlDBFile.CreateAttribute("column-name")).Value = irow["column_name"].ToString();
                    xnIndices.AppendChild(xnIndex);
                }

                XmlNode xnForeignKeys = xmlDBFile.CreateElement("foreign-keys");
                xnTable.AppendChild(xnForeignKeys);

                DataTable allfkeys = connection.GetSchema("ForeignKeys", new string[3] { dbName, null, strTable });
                foreach (DataRow frow in allfkeys.Rows)
                {
                    XmlNode xnFKey = xmlDBFile.CreateElement("foreign-key");
                    xnFKey.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = frow["CONSTRAINT_NAME"].ToString();
                    xnForeignKeys.AppendChild(xnFKey);
                }                
            }

            XmlNode xnStoredproc = xmlDBFile.CreateElement("stored-procedures");
            XmlNode xnFunctions = xmlDBFile.CreateElement("functions");
            mainNode.AppendChild(xnStoredproc);
            mainNode.AppendChild(xnFunctions);

            // Procedures and functions are appended under their own container elements, both
            // created up front even when empty.
            DataTable storedproc = connection.GetSchema("Procedures", new string[3] { dbName, null, null });

            bool bIsFunction = false;
            foreach (DataRow prow in storedproc.Rows)
            {
                XmlNode xnSubprocedure = null;

                if (prow["ROUTINE_TYPE"].ToString().ToLower() == "procedure")
                {
                    xnSubprocedure = xmlDBFile.CreateElement("stored-procedure");
                    xnStoredproc.AppendChild(xnSubprocedure);
                    bIsFunction = false;
                }
                else
                {
                    xnSubprocedure = xmlDBFile.CreateElement("function");
                    xnFunctions.AppendChild(xnSubprocedure);
                    bIsFunction = true;
                }

                string strProcName = prow["ROUTINE_NAME"].ToString();
                xnSubprocedure.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = strProcName;
                // The text "content" given to CreateCDataSection is replaced on the next line by
                // the routine source fetched through GetStoredProcContent.
                XmlNode xnSPContent = xmlDBFile.CreateCDataSection("content");
                xnSPContent.Value = GetStoredProcContent(strProcName, connectionString);
                XmlNode xncontent = xmlDBFile.CreateElement("content");
                xncontent.AppendChild(xnSPContent);
                xnSubprocedure.AppendChild(xncontent);

                XmlNode xnSPParameters = xmlDBFile.CreateElement("parameters");
                xnSubprocedure.AppendChild(xnSPParameters);

                DataTable storedparam = connection.GetSchema("ProcedureParameters", new string[3] { dbName, null, strProcName });
                foreach (DataRow stRow in storedparam.Rows)
                {
                    XmlNode xnParameters = xmlDBFile.CreateElement("parameter");

                    // A function's result row sets a return-type attribute on the function element
                    // itself, while other rows fill the attributes of the parameter element.
                    if (bIsFunction && stRow["IS_RESULT"].ToString().ToLower() == "yes")
                    {
                        xnSubprocedure.Attributes.Append(xmlDBFile.CreateAttribute("return-type")).Value = stRow["DATA_TYPE"].ToString();
                    }
                    else
                    {
                        xnParameters.Attributes.Append(xmlDBFile.CreateAttribute("name")).Value = stRow["PARAMETER_NAME"].ToString();
                        xnParameters.Attributes.Append(xmlDBFile.CreateAttribute("data-type")).Value = stRow["DATA_TYPE"].ToString();
                        xnParameters.Attributes.Append(xmlDBFile.CreateAttribute("max-length")).Value = stRow["CHARACTER_MAXIMUM_LENGTH"].ToString();
                        xnParameters.Attributes.Append(xmlDBFile.CreateAttribute("direction")).Value = stRow["PARAMETER_MODE"].ToString();
                    }
                    xnSPParameters.AppendChild(xnParameters);
                }
            }
            connection.Close();
            return xmlDBFile;
        }
    }
}
