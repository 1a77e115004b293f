// Part of the SQL Server stand-in (see TdsServer.cs): one client's connection to one SQLite database file.
// It runs T-SQL batches, sp_executesql and stored procedures (kept in the bookkeeping tables __procedures and
// __parameters), and shows SQLite's own catalog as the INFORMATION_SCHEMA views, sysobjects, syscomments and the
// sys procedures that SqlClient's GetSchema and DatabaseHelper2008's SQL class read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace StandIns.SqlServer
{
    public class Session : IDisposable
    {
        private const RegexOptions OPTIONS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// INFORMATION_SCHEMA_TABLE_CONSTRAINTS here lists only foreign keys, unlike SQL Server,
        /// which also lists primary key, unique and check constraints; every object is shown in the
        /// dbo schema.
        /// </summary>
        private const string CATALOG = @"
CREATE TABLE IF NOT EXISTS main.__procedures (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT, created TEXT);
CREATE TABLE IF NOT EXISTS main.__parameters (procedure TEXT COLLATE NOCASE, ordinal INTEGER, name TEXT, data_type TEXT, max_length INTEGER, mode TEXT);
CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT '{db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME,
  CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM main.sqlite_master WHERE type IN ('table', 'view') AND user_object(name);
CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT '{db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, c.name AS COLUMN_NAME,
  c.cid + 1 AS ORDINAL_POSITION, c.dflt_value AS COLUMN_DEFAULT, CASE WHEN c.""notnull"" OR c.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE,
  lower(trim(CASE WHEN instr(c.type, '(') THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END)) AS DATA_TYPE,
  CASE WHEN c.type LIKE '%char%(%' THEN CAST(substr(c.type, instr(c.type, '(') + 1) AS INTEGER) END AS CHARACTER_MAXIMUM_LENGTH
  FROM main.sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type IN ('table', 'view') AND user_object(m.name);
CREATE TEMP VIEW sys_index_columns AS SELECT '{db}' AS constraint_catalog, 'dbo' AS constraint_schema, CASE l.origin WHEN 'pk' THEN 'PK_' || m.name ELSE l.name END AS constraint_name,
  '{db}' AS table_catalog, 'dbo' AS table_schema, m.name AS table_name, i.name AS column_name, i.seqno + 1 AS ordinal_position,
  CASE l.origin WHEN 'pk' THEN 'PK_' || m.name ELSE l.name END AS index_name
  FROM main.sqlite_master m JOIN pragma_index_list(m.name) l JOIN pragma_index_info(l.name) i WHERE m.type = 'table' AND user_object(m.name)
  UNION ALL SELECT '{db}', 'dbo', 'PK_' || m.name, '{db}', 'dbo', m.name, c.name, c.pk, 'PK_' || m.name FROM main.sqlite_master m JOIN pragma_table_info(m.name) c
  WHERE m.type = 'table' AND c.pk > 0 AND user_object(m.name) AND NOT EXISTS (SELECT 1 FROM pragma_index_list(m.name) WHERE origin = 'pk');
CREATE TEMP VIEW INFORMATION_SCHEMA_TABLE_CONSTRAINTS AS SELECT '{db}' AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA,
  fk_name(m.sql, m.name, f.""from"", f.""table"") AS CONSTRAINT_NAME, '{db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME,
  'FOREIGN KEY' AS CONSTRAINT_TYPE, 'NO' AS IS_DEFERRABLE, 'NO' AS INITIALLY_DEFERRED
  FROM main.sqlite_master m JOIN pragma_foreign_key_list(m.name) f WHERE m.type = 'table' AND f.seq = 0 AND user_object(m.name);
CREATE TEMP VIEW INFORMATION_SCHEMA_ROUTINES AS SELECT '{db}' AS SPECIFIC_CATALOG, 'dbo' AS SPECIFIC_SCHEMA, name AS SPECIFIC_NAME, '{db}' AS ROUTINE_CATALOG,
  'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, 'PROCEDURE' AS ROUTINE_TYPE, created AS CREATED, created AS LAST_ALTERED FROM main.__procedures;
CREATE TEMP VIEW INFORMATION_SCHEMA_PARAMETERS AS SELECT '{db}' AS SPECIFIC_CATALOG, 'dbo' AS SPECIFIC_SCHEMA, procedure AS SPECIFIC_NAME, ordinal AS ORDINAL_POSITION,
  mode AS PARAMETER_MODE, 'NO' AS IS_RESULT, 'NO' AS AS_LOCATOR, name AS PARAMETER_NAME, data_type AS DATA_TYPE, NULL AS USER_DEFINED_TYPE_NAME,
  max_length AS CHARACTER_MAXIMUM_LENGTH, max_length * 2 AS CHARACTER_OCTET_LENGTH, NULL AS COLLATION_CATALOG, NULL AS COLLATION_SCHEMA, NULL AS COLLATION_NAME,
  NULL AS CHARACTER_SET_CATALOG, NULL AS CHARACTER_SET_SCHEMA, NULL AS CHARACTER_SET_NAME, NULL AS NUMERIC_PRECISION, NULL AS NUMERIC_PRECISION_RADIX,
  NULL AS NUMERIC_SCALE, NULL AS DATETIME_PRECISION, NULL AS INTERVAL_TYPE, NULL AS INTERVAL_PRECISION FROM main.__parameters;
CREATE TEMP VIEW INFORMATION_SCHEMA_VIEWS AS SELECT '{db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'NONE' AS CHECK_OPTION,
  'NO' AS IS_UPDATABLE FROM main.sqlite_master WHERE type = 'view';
CREATE TEMP VIEW INFORMATION_SCHEMA_VIEW_COLUMN_USAGE AS SELECT DISTINCT '{db}' AS VIEW_CATALOG, 'dbo' AS VIEW_SCHEMA, v.name AS VIEW_NAME, '{db}' AS TABLE_CATALOG,
  'dbo' AS TABLE_SCHEMA, t.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM main.sqlite_master v JOIN main.sqlite_master t JOIN pragma_table_info(t.name) c
  WHERE v.type = 'view' AND t.type = 'table' AND uses(v.sql, t.name) AND (uses(v.sql, c.name) OR c.name IN (SELECT name FROM pragma_table_info(v.name)));
CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' WHEN 'trigger' THEN 'TR' ELSE 'IX' END AS xtype
  FROM main.sqlite_master WHERE user_object(name) UNION ALL SELECT -rowid, name, 'P' FROM main.__procedures;
CREATE TEMP VIEW syscomments AS SELECT rowid AS id, 1 AS colid, sql AS text FROM main.sqlite_master WHERE sql IS NOT NULL AND user_object(name)
  UNION ALL SELECT -rowid, 1, definition FROM main.__procedures;
CREATE TEMP VIEW sys_assemblies AS SELECT NULL AS assembly_id, NULL AS name, NULL AS create_date, NULL AS permission_set_desc WHERE 0;
CREATE TEMP VIEW sys_assembly_types AS SELECT NULL AS assembly_id, NULL AS assembly_class, NULL AS is_fixed_length, NULL AS max_length WHERE 0;";

        // The sys procedures that SqlClient's GetSchema calls for the Columns and IndexColumns collections.
        private static readonly string[] SYS_PROCEDURES =
        {
            @"CREATE PROCEDURE sp_columns_managed @Catalog nvarchar(128), @Owner nvarchar(128), @Table nvarchar(128), @Column nvarchar(128), @SchemaType int AS
              SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE (TABLE_CATALOG = @Catalog OR @Catalog IS NULL) AND (TABLE_SCHEMA = @Owner OR @Owner IS NULL)
              AND (TABLE_NAME = @Table OR @Table IS NULL) AND (COLUMN_NAME = @Column OR @Column IS NULL) ORDER BY TABLE_NAME, ORDINAL_POSITION",
            @"CREATE PROCEDURE sp_indexcolumns_managed @Catalog nvarchar(128), @Owner nvarchar(128), @Table nvarchar(128), @ConstraintName nvarchar(128), @Column nvarchar(128) AS
              SELECT * FROM sys.index_columns WHERE (table_catalog = @Catalog OR @Catalog IS NULL) AND (table_schema = @Owner OR @Owner IS NULL)
              AND (table_name = @Table OR @Table IS NULL) AND (constraint_name = @ConstraintName OR @ConstraintName IS NULL)
              AND (column_name = @Column OR @Column IS NULL) ORDER BY table_name, index_name, ordinal_position"
        };

        private readonly SqliteConnection m_conn;

        public Session(string folder, string database)
        {
            // A missing database file is created on open, so any Initial Catalog logs in to a new
            // empty database, unlike SQL Server, which refuses a login to a database that does not
            // exist.
            m_conn = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".db") + ";Version=3");
            m_conn.Open();
            using (SqliteCommand cmd = new SqliteCommand(CATALOG.Replace("{db}", database.Replace("'", "''")), m_conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            m_conn.Close();
        }

        public void RunBatch(string strSql, TokenWriter reply)
        {
            try
            {
                Run(strSql, Variables(), reply, 0xFD);
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e.Message);
            }
        }

        public void RunRpc(RpcReader rpc, TokenWriter reply)
        {
            try
            {
                Dictionary<string, object> vars = Variables();
                if (rpc.Name == "sp_executesql")
                {
                    for (int i = 2; i < rpc.Parameters.Count; i++)
                    {
                        vars[rpc.Parameters[i].Name] = rpc.Parameters[i].Value;
                    }
                    Run((string)rpc.Parameters[0].Value, vars, reply, 0xFF);
                }
                else
                {
                    List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
                    foreach (RpcParameter p in rpc.Parameters)
                    {
                        args.Add(new KeyValuePair<string, object>(p.Name, p.Value));
                    }
                    vars = Call(rpc.Name, args, reply);
                    for (int i = 0; i < rpc.Parameters.Count; i++)
                    {
                        RpcParameter p = rpc.Parameters[i];
                        if (p.IsOutput)
                        {
                            reply.Byte(0xAC).Short(i).BVarChar(p.Name).Byte(1).Int(0).Short(0).Bytes(p.TypeInfo).Value(p.TypeInfo, vars[p.Name]);
                        }
                    }
                }
                // Only RETURNVALUE tokens for OUTPUT parameters come before this DONEPROC, and no
                // RETURNSTATUS token is sent, unlike SQL Server, which reports the return status
                // after an RPC.
                reply.Done(0xFE, 0, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e.Message);
            }
        }

        private static Dictionary<string, object> Variables()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        // Runs the statements one by one; each ends with a DONE (or DONEINPROC) token that says "more".
        private void Run(string strSql, Dictionary<string, object> vars, TokenWriter reply, int doneToken)
        {
            foreach (string statement in Split(strSql))
            {
                Match m;
                if ((m = Regex.Match(statement, @"^EXEC(?:UTE)?\s+([\w\.\[\]]+)\s*(.*)$", OPTIONS)).Success)
                {
                    Call(m.Groups[1].Value, Arguments(m.Groups[2].Value, vars), reply);
                }
                else if (Regex.IsMatch(statement, @"^CREATE\s+PROC", OPTIONS))
                {
                    CreateProcedure(statement);
                    reply.Done(doneToken, 0x01, 0, 0);
                }
                else if ((m = Regex.Match(statement, @"^SET\s+(@\w+)\s*=\s*(.*)$", OPTIONS)).Success)
                {
                    vars[m.Groups[1].Value] = Query("SELECT " + m.Groups[2].Value, vars).Rows[0][0];
                }
                else if ((m = Regex.Match(statement, @"^DECLARE\s+(@\w+)", OPTIONS)).Success)
                {
                    // Only the first name is taken and it starts as NULL, so DECLARE @x int = 5
                    // leaves @x NULL here, unlike SQL Server, which sets it to 5 and declares
                    // every variable in a comma list.
                    vars[m.Groups[1].Value] = DBNull.Value;
                }
                else if (!Regex.IsMatch(statement, @"^SET\s", OPTIONS))
                {
                    // Any other SET statement, such as SET NOCOUNT ON, is skipped with no effect,
                    // whereas SQL Server applies it (NOCOUNT there would drop the row counts sent
                    // below).
                    Result result = Query(statement, vars);
                    if (result.Columns.Count > 0)
                    {
                        reply.ResultSet(result.Columns, result.Rows).Done(doneToken, 0x11, 0xC1, result.Rows.Count);
                    }
                    else
                    {
                        bool counted = Regex.IsMatch(statement, @"^(INSERT|UPDATE|DELETE|TRUNCATE)\s", OPTIONS);
                        reply.Done(doneToken, counted ? 0x11 : 0x01, 0, counted ? result.Affected : 0);
                    }
                }
            }
        }

        private class Result
        {
            public List<string> Columns = new List<string>();
            public List<object[]> Rows = new List<object[]>();
            public int Affected;
        }

        private Result Query(string statement, Dictionary<string, object> vars)
        {
            Result result = new Result();
            using (SqliteCommand cmd = new SqliteCommand(Rewrite(statement), m_conn))
            {
                foreach (KeyValuePair<string, object> var in vars)
                {
                    cmd.Parameters.AddWithValue(var.Key, var.Value ?? DBNull.Value);
                }
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        result.Columns.Add(reader.GetName(i));
                    }
                    while (reader.FieldCount > 0 && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.Rows.Add(row);
                    }
                    result.Affected = reader.RecordsAffected;
                }
            }
            return result;
        }

        // The T-SQL forms that SQL.cs and SqlClient send and SQLite lacks.
        private static string Rewrite(string statement)
        {
            string s = SqlRewrite.ToSqlite(statement);
            // In SQLite, DELETE FROM fires any DELETE triggers, unlike SQL Server's TRUNCATE
            // TABLE, which fires none.
            s = Regex.Replace(s, @"^TRUNCATE\s+TABLE\s+", "DELETE FROM ", OPTIONS);
            s = Regex.Replace(s, @"^ALTER\s+INDEX\s+ALL\s+ON\s+(\S+)\s+(REBUILD|REORGANIZE)\s*$", "REINDEX $1", OPTIONS);
            // last_insert_rowid() gives 0 when the connection has inserted nothing and keeps its
            // value across batches, whereas SCOPE_IDENTITY() gives NULL outside the scope of an
            // identity insert.
            s = Regex.Replace(s, @"SCOPE_IDENTITY\(\)", "last_insert_rowid()", OPTIONS);
            s = Regex.Replace(s, @"\b(INFORMATION_SCHEMA|sys)\.", "$1_", OPTIONS);
            return Regex.Replace(s, @"\bN'", "'");
        }

        // Statements split at semicolons outside quotes; a CREATE PROCEDURE or CREATE TRIGGER is its batch's only statement.
        private static List<string> Split(string strSql)
        {
            List<string> statements = new List<string>();
            if (Regex.IsMatch(strSql, @"^\s*CREATE\s+(PROC|TRIGGER)", OPTIONS))
            {
                statements.Add(strSql.Trim());
                return statements;
            }
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in strSql + ";")
            {
                quoted ^= c == '\'';
                if (c == ';' && !quoted)
                {
                    if (current.ToString().Trim().Length > 0)
                    {
                        statements.Add(current.ToString().Trim());
                    }
                    current.Length = 0;
                }
                else
                {
                    current.Append(c);
                }
            }
            return statements;
        }

        // EXEC's arguments: @variables, NULL, numbers and strings, by position or as @name = value.
        private static List<KeyValuePair<string, object>> Arguments(string text, Dictionary<string, object> vars)
        {
            List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
            foreach (Match m in Regex.Matches(text, @"\s*(?:(@\w+)\s*=\s*)?(N?'(?:[^']|'')*'|[^,]+?)(?:\s+OUT(?:PUT)?)?\s*(?:,|$)", OPTIONS))
            {
                string value = m.Groups[2].Value.Trim();
                object arg;
                double number;
                if (value.StartsWith("@"))
                {
                    arg = vars.ContainsKey(value) ? vars[value] : DBNull.Value;
                }
                else if (value.EndsWith("'"))
                {
                    arg = value.Substring(value.IndexOf('\'') + 1, value.Length - value.IndexOf('\'') - 2).Replace("''", "'");
                }
                else if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                {
                    arg = number == Math.Floor(number) ? (object)(long)number : number;
                }
                else
                {
                    arg = DBNull.Value;
                }
                args.Add(new KeyValuePair<string, object>(m.Groups[1].Success ? m.Groups[1].Value : null, arg));
            }
            return args;
        }

        private class Procedure
        {
            public string Name;
            public string Body;
            public List<string[]> Parameters = new List<string[]>(); // name, data type, max length, mode
        }

        private static Procedure Parse(string definition)
        {
            Match m = Regex.Match(definition, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w\.\[\]]+)(.*?)\bAS\b(.*)$", OPTIONS);
            Procedure proc = new Procedure();
            proc.Name = BareName(m.Groups[1].Value);
            proc.Body = Regex.Replace(m.Groups[3].Value, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", "$1", OPTIONS);
            foreach (string text in Regex.Split(m.Groups[2].Value.Trim().Trim('(', ')'), @",\s*(?=@)"))
            {
                Match p = Regex.Match(text, @"^\s*(@\w+)\s+(\w+)\s*(?:\(\s*(\w+)[^)]*\))?.*?(\bOUT(?:PUT)?\b)?\s*$", OPTIONS);
                if (p.Success)
                {
                    string length = p.Groups[3].Value.ToLower() == "max" ? "-1" : p.Groups[3].Value;
                    proc.Parameters.Add(new[] { p.Groups[1].Value, p.Groups[2].Value.ToLower(), length, p.Groups[4].Success ? "INOUT" : "IN" });
                }
            }
            return proc;
        }

        private static string BareName(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        private void CreateProcedure(string definition)
        {
            Procedure proc = Parse(definition);
            Dictionary<string, object> vars = Variables();
            vars["@name"] = proc.Name;
            vars["@definition"] = definition;
            Query("INSERT OR REPLACE INTO main.__procedures (name, definition, created) VALUES (@name, @definition, datetime('now'))", vars);
            Query("DELETE FROM main.__parameters WHERE procedure = @name", vars);
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                vars["@ordinal"] = i + 1;
                vars["@pname"] = proc.Parameters[i][0];
                vars["@type"] = proc.Parameters[i][1];
                vars["@length"] = proc.Parameters[i][2] == "" ? (object)DBNull.Value : proc.Parameters[i][2];
                vars["@mode"] = proc.Parameters[i][3];
                Query("INSERT INTO main.__parameters VALUES (@name, @ordinal, @pname, @type, @length, @mode)", vars);
            }
        }

        // Runs a stored procedure's body with its parameters; gives back their values at the end (for OUTPUT parameters).
        private Dictionary<string, object> Call(string name, List<KeyValuePair<string, object>> args, TokenWriter reply)
        {
            Procedure proc = null;
            foreach (string definition in SYS_PROCEDURES)
            {
                Procedure sys = Parse(definition);
                if (sys.Name.Equals(BareName(name), StringComparison.OrdinalIgnoreCase))
                {
                    proc = sys;
                }
            }
            if (proc == null)
            {
                Dictionary<string, object> lookup = Variables();
                lookup["@name"] = BareName(name);
                Result stored = Query("SELECT definition FROM main.__procedures WHERE name = @name", lookup);
                if (stored.Rows.Count == 0)
                {
                    // The text matches SQL Server's message, but it goes out with the single error
                    // number that TokenWriter.Error gives every error, not SQL Server's own number
                    // for this case.
                    throw new Exception("Could not find stored procedure '" + name + "'.");
                }
                proc = Parse((string)stored.Rows[0][0]);
            }

            Dictionary<string, object> vars = Variables();
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                string pname = proc.Parameters[i][0];
                // Parse drops any default written in the definition, so a parameter that is left
                // out is NULL, where SQL Server would use its default or raise an error if it has
                // none. Arguments beyond the parameter list, or with an unknown name, are ignored
                // here, where SQL Server raises an error.
                vars[pname] = DBNull.Value;
                for (int j = 0; j < args.Count; j++)
                {
                    if ((args[j].Key == null && j == i) || pname.Equals(args[j].Key, StringComparison.OrdinalIgnoreCase))
                    {
                        vars[pname] = args[j].Value;
                    }
                }
            }
            Run(proc.Body, vars, reply, 0xFF);
            return vars;
        }

        #region SQLite functions that the catalog views call

        public static void RegisterFunctions()
        {
            SqliteFunction.RegisterFunction(typeof(UserObjectFunction));
            SqliteFunction.RegisterFunction(typeof(UsesFunction));
            SqliteFunction.RegisterFunction(typeof(ForeignKeyNameFunction));
            SqliteFunction.RegisterFunction(typeof(AssemblyPropertyFunction));
        }

        // user_object(name): not SQLite's own object nor the stand-in's bookkeeping.
        [SqliteFunction(Name = "user_object", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class UserObjectFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                string name = args[0].ToString();
                return !name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("__");
            }
        }

        // uses(sql, name): the name stands in the text as a whole word.
        [SqliteFunction(Name = "uses", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class UsesFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return Regex.IsMatch(args[0].ToString(), @"(?<![\w])" + Regex.Escape(args[1].ToString()) + @"(?![\w])", RegexOptions.IgnoreCase);
            }
        }

        // fk_name(sql, table, column, referenced table): the CONSTRAINT name that the table's definition gives the
        // foreign key, else FK_table_referenced.
        [SqliteFunction(Name = "fk_name", Arguments = 4, FuncType = FunctionType.Scalar)]
        private class ForeignKeyNameFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                string column = Regex.Escape(args[2].ToString());
                string pattern = @"CONSTRAINT\s+\[?(\w+)\]?\s+FOREIGN\s+KEY\s*\(\s*\[?" + column + @"\b|\b" + column + @"\]?\s[^,]*?CONSTRAINT\s+\[?(\w+)\]?\s+REFERENCES";
                Match m = Regex.Match(args[0].ToString(), pattern, RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value + m.Groups[2].Value : "FK_" + args[1] + "_" + args[3];
            }
        }

        [SqliteFunction(Name = "ASSEMBLYPROPERTY", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class AssemblyPropertyFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Always NULL for any assembly and property, unlike SQL Server, which gives the
                // value of that property for a registered assembly.
                return null;
            }
        }

        #endregion
    }
}
