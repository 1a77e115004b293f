/*
 * Tests the SQL Server helper over TCP against a TdsServer. The server is built with port 0 and a
 * fresh temp folder, and its actual port is read back through Server.Port. NewDb opens a new,
 * uniquely named catalog for each test, so no test sees another's rows. In each catalog, Ann, Bob
 * and Cid get Ids 1 to 3 and Note 'x' from the column default. Orders has a foreign key, an index
 * and an insert trigger, and there is a view and three procedures. The asserts trace identities,
 * row counts, procedure results and the XML exports through that data.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using DatabaseHelper2008;
using StandIns.SqlServer;
using Xunit;

public class SqlTests
{
    /// <summary>
    /// Static, so one server is shared by every test in the class.
    /// </summary>
    static readonly TdsServer Server = new TdsServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    static readonly string[] None = { "" };

    // A new database with two tables, a foreign key, an index, a view, a trigger and three procedures.
    static string NewDb()
    {
        // A Guid in N format gives each call its own catalog name, made of letters and digits
        // only.
        string strCon = "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=db" + Guid.NewGuid().ToString("N") + ";User ID=sa;Password=pw";
        // One batch of several statements separated by semicolons creates both tables, the foreign
        // key, the index and the view.
        SQL.updateCustomCommand("CREATE TABLE People (Id INTEGER PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Note NVARCHAR(20) DEFAULT 'x');"
            + "CREATE TABLE Orders (OrderId INTEGER PRIMARY KEY, PersonId INT, Total INT, CONSTRAINT FK_Orders_People FOREIGN KEY (PersonId) REFERENCES People (Id));"
            + "CREATE INDEX IX_Orders_Total ON Orders (Total); CREATE VIEW PeopleNames AS SELECT Name FROM People", strCon);
        // After each Orders insert, the trigger sets the Note of the matching person to 'buyer',
        // reading the new row as new.
        SQL.updateCustomCommand("CREATE TRIGGER trgOrders AFTER INSERT ON Orders BEGIN UPDATE People SET Note = 'buyer' WHERE Id = new.PersonId; END", strCon);
        // AddPerson hands the new Id back through its OUTPUT parameter; the procedure test expects
        // storedProcedureInsert to return it.
        SQL.updateCustomCommand("CREATE PROCEDURE AddPerson @Name nvarchar(50), @Identity int OUTPUT AS INSERT INTO People (Name) VALUES (@Name); SET @Identity = SCOPE_IDENTITY()", strCon);
        SQL.updateCustomCommand("CREATE PROCEDURE GetPeople @Name nvarchar(50) AS SELECT Id, Name FROM People WHERE Name LIKE @Name ORDER BY Id", strCon);
        SQL.updateCustomCommand("CREATE PROCEDURE RenamePerson @Id int, @Name nvarchar(50) AS BEGIN UPDATE People SET Name = @Name WHERE Id = @Id; END", strCon);
        // These inserts run in this order, so the people get Ids 1, 2, 3, and later asserts rely
        // on that.
        foreach (string strName in new[] { "Ann", "Bob", "Cid" })
        {
            SQL.insertCommand("People", new[] { "Name" }, new object[] { strName }, strCon);
        }
        return strCon;
    }

    [Fact]
    public void TestConnectionAndCheckDBNull()
    {
        Assert.True(SQL.TestConnection(NewDb()));
        // Nothing answers on port 1, and Connect Timeout=3 keeps the failed attempt short.
        Assert.False(SQL.TestConnection("Data Source=127.0.0.1,1;Initial Catalog=x;User ID=sa;Password=pw;Connect Timeout=3"));
        // CheckDBNull turns DBNull into an empty string and any other value into its text.
        Assert.Equal("", SQL.CheckDBNull(DBNull.Value));
        Assert.Equal("5", SQL.CheckDBNull(5));
    }

    [Fact]
    public void InsertGivesIdentityAndKeepsNullAndEmpty()
    {
        string strCon = NewDb();
        // After three seeded rows the next identities are 4 and 5. "null" stores NULL, and
        // upper-case "EMPTY" is expected to store an empty string.
        Assert.Equal(4, SQL.insertCommand("People", new[] { "Name", "Note" }, new object[] { "Dan", "null" }, strCon));
        Assert.Equal(5, SQL.insertCommand("People", new[] { "Name", "Note" }, new object[] { "Eve", "EMPTY" }, strCon));
        // With the trailing true, the explicit Id is kept, and the helper returns 40 instead of a
        // generated identity.
        Assert.Equal(40, SQL.insertCommand("People", new[] { "Id", "Name" }, new object[] { 40, "Fay" }, strCon, true));
        DataTable dt = SQL.selectCustomCommand("SELECT Note FROM People WHERE Id IN (4, 5) ORDER BY Id", strCon).Tables[0];
        Assert.Equal(DBNull.Value, dt.Rows[0][0]);
        Assert.Equal("", dt.Rows[1][0]);
    }

    [Fact]
    public void UpdateCommands()
    {
        string strCon = NewDb();
        // Renames Id 2 to Bo and sets its Note to NULL, one row in all.
        Assert.Equal(1, SQL.updateCommand("People", new[] { "Name", "Note" }, new object[] { "Bo", "null" }, new[] { "Id" }, new object[] { 2 }, strCon));
        // None, a lone "" where column, means no filter, so all three rows are updated.
        Assert.Equal(3, SQL.updateCommand("People", new[] { "Note" }, new object[] { "all" }, None, new object[0], 10, strCon));
        // Only Ids 2 and 3 satisfy Id > 1.
        Assert.Equal(2, SQL.updateCustomCommand("UPDATE People SET Note = 'n' WHERE Id > 1", strCon));
        // Reading Id 2's Name back shows the first update kept "Bo" even though later updates ran.
        Assert.Equal("Bo", SQL.executeScalar("People", new[] { "Name" }, new[] { "Id" }, new[] { "2" }, "", strCon));
    }

    [Fact]
    public void DeleteCommands()
    {
        string strCon = NewDb();
        // After Ann goes, the unfiltered delete is expected to remove only one of Bob and Cid, and
        // the next line expects Cid to have survived it.
        Assert.Equal(1, SQL.deleteCommand("People", new[] { "Name" }, new[] { "Ann" }, strCon));
        Assert.Equal(1, SQL.deleteCommand("People", None, new string[0], 10, 1, strCon));
        Assert.Equal(1, SQL.deleteCustomCommand("DELETE FROM People WHERE Name = 'Cid'", strCon));
        // This order has no PersonId, so the trigger's UPDATE matches no person.
        SQL.insertCommand("Orders", new[] { "Total" }, new object[] { 5 }, strCon);
        SQL.truncateCommand("Orders", strCon);
        // Truncate empties Orders, and the three deletes have emptied People, so the two counts
        // add to 0.
        Assert.Equal(0, SQL.GetTableRows("Orders", strCon).Tables[0].Rows.Count + SQL.GetTableRows("People", strCon).Tables[0].Rows.Count);
    }

    [Fact]
    public void SelectCommands()
    {
        string strCon = NewDb();
        // Every seeded row keeps Note 'x', and Id DESC with limit "2" yields Cid (3) and then Bob.
        DataTable dt = SQL.selectCommand("People", new[] { "Id", "Name" }, new[] { "Note" }, new[] { "x" }, "Id DESC", "2", strCon).Tables[0];
        // Id and COUNT(*) come back as int here, where the file-based helpers give long.
        Assert.Equal(new object[] { 3, "Cid" }, dt.Rows[0].ItemArray);
        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal(3, SQL.GetTableRows("People", strCon).Tables[0].Rows.Count);
        Assert.Equal(3, SQL.selectCustomCommand("SELECT COUNT(*) FROM People", strCon).Tables[0].Rows[0][0]);
        // No Note is like "q", yet Bob is returned, so the like conditions across columns are
        // expected to be joined with OR.
        dt = SQL.selectLikeCommand("People", new string[0], new[] { "Name", "Note" }, new[] { "B", "q" }, "Id", strCon).Tables[0];
        Assert.Equal("Bob", ((DataRow)Assert.Single(dt.Rows))["Name"]);
        // No match gives null, not DBNull.
        Assert.Null(SQL.executeScalar("People", new[] { "Id" }, new[] { "Name" }, new[] { "Zed" }, "", strCon));
        // Both conditions hold for Ann, whose Id is passed as the string "1".
        Assert.True(SQL.doesItemExist("People", new string[0], new[] { "Name", "Id" }, new[] { "Ann", "1" }, strCon));
        Assert.False(SQL.doesItemExist("People", new string[0], new[] { "Name" }, new[] { "Zed" }, strCon));
    }

    [Fact]
    public void ReIndexTable()
    {
        string strCon = NewDb();
        bool bStatus;
        // The success message begins with a space, and bStatus reports the outcome separately.
        Assert.Equal(" REBUILD indexes on table Orders successfully", SQL.reIndexTable("Orders", 10, strCon, out bStatus));
        Assert.True(bStatus);
        SQL.reIndexTable("Orders", 10, strCon, false, out bStatus);
        Assert.True(bStatus);
        // For a missing table, the message carries the server's error text and bStatus turns
        // false.
        Assert.Contains("unable to identify the object to be reindexed", SQL.reIndexTable("Missing", 10, strCon, out bStatus));
        Assert.False(bStatus);
    }

    [Fact]
    public void StoredProcedures()
    {
        string strCon = NewDb();
        string strError;
        // With three seeded rows, Dan gets Id 4 through AddPerson's OUTPUT parameter.
        Assert.Equal(4, SQL.storedProcedureInsert("AddPerson", strCon, new[] { "@Name" }, new[] { "Dan" }));
        // The procedure helpers return 0 after a run that works, even when a row changed, and -1
        // when the call fails, as StoredProcedureErrors checks.
        Assert.Equal(0, SQL.storedProcedureUpdate("RenamePerson", strCon, new[] { "@Id", "@Name" }, new[] { "4", "Don" }));
        // "D%" matches only Don, the name after the rename.
        DataTable dt = SQL.storedProcedureSelect("GetPeople", strCon, new[] { "@Name" }, new[] { "D%" }, 10, out strError).Tables[0];
        Assert.Equal("", strError);
        Assert.Equal(new object[] { 4, "Don" }, ((DataRow)Assert.Single(dt.Rows)).ItemArray);
        // With a procedure name, executeScalar returns the first column of the first row: Ann's
        // Id, 1.
        Assert.Equal(1, SQL.executeScalar("GetPeople", strCon, new[] { "@Name" }, new[] { "A%" }));
        // "null" fills the OUTPUT parameter; Eve takes Id 5.
        Assert.Equal(0, SQL.storedProcedureScaler("AddPerson", strCon, new[] { "@Name", "@Identity" }, new[] { "Eve", "null" }, 10, out strError));
        SQL.updateCustomCommand("CREATE PROCEDURE ClearOrders AS DELETE FROM Orders", strCon);
        // This overload calls a procedure that takes no parameters.
        Assert.Equal(0, SQL.storedProcedureScaler("ClearOrders", strCon, 10, out strError));
        // The delete helper runs whatever procedure it is given: here RenamePerson turns Id 5,
        // Eve, into Eva, which the next line reads back.
        Assert.Equal(0, SQL.storedProcedureDelete("RenamePerson", strCon, new[] { "@Id", "@Name" }, new[] { "5", "Eva" }));
        Assert.Equal("Eva", SQL.executeScalar("People", new[] { "Name" }, new[] { "Id" }, new[] { "5" }, "", strCon));
    }

    [Fact]
    public void StoredProcedureErrors()
    {
        string strCon = NewDb();
        string strError;
        // A missing procedure gives a DataSet with no tables and the server's message in strError,
        // not an exception.
        Assert.Empty(SQL.storedProcedureSelect("Nope", strCon, None, null, 10, out strError).Tables);
        Assert.StartsWith("Stored Procedure Select Error: Could not find stored procedure 'Nope'.", strError);
        Assert.Equal(-1, SQL.storedProcedureScaler("Nope", strCon, 10, out strError));
        Assert.StartsWith("Stored Procedure Scaler Error: ", strError);
        Assert.Equal(-1, SQL.storedProcedureUpdate("Nope", strCon, None, null));
        Assert.Equal(-1, SQL.storedProcedureDelete("Nope", strCon, new[] { "@Id" }, new[] { "1" }));
    }

    [Fact]
    public void TableSchemaAndNames()
    {
        string strCon = NewDb();
        // Column names come back in declaration order.
        Assert.Equal(new object[] { "Id", "Name", "Note" }, SQL.GetTableSchema("People", strCon).ToArray());
        // With null as the first argument, every table and the view are listed; sorting
        // DefaultView fixes the order for the compare.
        DataTable dt = SQL.GetTableNames(null, strCon);
        dt.DefaultView.Sort = "TABLE_NAME";
        // The view PeopleNames is listed among the tables.
        Assert.Equal(new[] { "Orders", "People", "PeopleNames" }, Array.ConvertAll(dt.DefaultView.ToTable().Select(), r => (string)r["TABLE_NAME"]));
    }

    [Fact]
    public void XmlSchemaExports()
    {
        string strCon = NewDb();
        string strDb = new System.Data.SqlClient.SqlConnectionStringBuilder(strCon).InitialCatalog;
        string strXml = SQL.GetXMLDatabaseSchema(strDb, strCon);
        // The export separates elements with \r\n and gives data types in lower case even where
        // the DDL wrote INTEGER.
        Assert.Contains("<TABLE>\r\n<NAME>People</NAME>\r\n<COLUMN>\r\n<COLUMN_NAME>Id</COLUMN_NAME>\r\n<DATA_TYPE>integer</DATA_TYPE>", strXml);
        // The default keeps its quotes, and Note allows null because it was declared without NOT
        // NULL.
        Assert.Contains("<COLUMN_NAME>Note</COLUMN_NAME>\r\n<DATA_TYPE>nvarchar</DATA_TYPE>\r\n<MAX_LENGTH>20</MAX_LENGTH>\r\n<DEFAULT_VALUE>'x'</DEFAULT_VALUE>\r\n<ALLOW_NULL>YES</ALLOW_NULL>", strXml);
        SQL.updateCustomCommand("CREATE PROCEDURE SmallOrders @Total int AS SELECT OrderId FROM Orders WHERE Total < @Total", strCon);
        string strProcs = SQL.GetXMLStoredProcSchema(strDb, strCon);
        Assert.Contains("<NAME>GetPeople</NAME>\r\n<CONTENT>CREATE PROCEDURE GetPeople @Name", strProcs);
        XmlDocument doc = new XmlDocument();
        // The < in SmallOrders' body must be escaped in the export, or LoadXml would throw.
        doc.LoadXml(strProcs);
        Assert.Contains("WHERE Total < @Total", doc.InnerText);
        Assert.Contains("<PARAMETER_NAME>@Name</PARAMETER_NAME>\r\n<DATA_TYPE>nvarchar</DATA_TYPE>\r\n<MAX_LENGTH>50</MAX_LENGTH>",
            SQL.GetXMLProcParametersSchema(strDb, strCon));
        Assert.Contains("<NAME>Orders</NAME>\r\n<FOREIGN_KEY>\r\n<CONSTRAINT_NAME>FK_Orders_People</CONSTRAINT_NAME>\r\n<CONSTRAINT_TYPE>FOREIGN KEY</CONSTRAINT_TYPE>",
            SQL.GetXMLForeignKeysSchema(strDb, strCon));
    }

    [Fact]
    public void XmlLayoutExports()
    {
        string strCon = NewDb();
        string strDb = new System.Data.SqlClient.SqlConnectionStringBuilder(strCon).InitialCatalog;
        string strXml = SQL.GetXMLDatabaseLayout(strDb, "1.2", strCon);
        // The Orders primary key appears as an index named PK_Orders, and AddPerson's OUTPUT
        // parameter appears with direction INOUT.
        foreach (string strPart in new[] { "<table name=\"Orders\">", "<column name=\"Total\" default-value=\"\" data-type=\"int\" max-length=\"\" allow-null=\"YES\"/>",
            "<index name=\"IX_Orders_Total\" column-name=\"Total\"/>", "<index name=\"PK_Orders\" column-name=\"OrderId\"/>", "<foreign-key name=\"FK_Orders_People\"/>",
            "<stored-procedure name=\"RenamePerson\">", "<parameter name=\"@Identity\" data-type=\"int\" max-length=\"\" direction=\"INOUT\"/>",
            "<view tablename=\"PeopleNames\" table-catalog=\"" + strDb + "\"/>", "<view-column name=\"PeopleNames\" view-catalog=\"" + strDb + "\" column-name=\"Name\"/>",
            "<trigger name=\"trgOrders\">\r\n<content>\r\n<![CDATA[CREATE TRIGGER trgOrders AFTER INSERT" })
        {
            Assert.Contains(strPart, strXml);
        }

        // The same layout, returned as an XmlDocument, is queried with XPath, using the element
        // names the export uses, indicies among them.
        XmlDocument doc = SQL.GetXMLFullDatabaseSchema(strDb, strCon);
        Assert.Equal("NO", doc.SelectSingleNode("/database/tables/table[@name='People']/columns/column[@name='Name']/@allow-null").Value);
        Assert.NotNull(doc.SelectSingleNode("/database/tables/table[@name='Orders']/indicies/index[@name='IX_Orders_Total'][@column-name='Total']"));
        Assert.NotNull(doc.SelectSingleNode("/database/tables/table[@name='Orders']/foreign-keys/foreign-key[@name='FK_Orders_People']"));
        Assert.Contains("SET @Identity = SCOPE_IDENTITY()", doc.SelectSingleNode("/database/stored-procedures/stored-procedure[@name='AddPerson']/content").InnerText);
        Assert.NotNull(doc.SelectSingleNode("/database/stored-procedures/stored-procedure[@name='GetPeople']/parameters/parameter[@name='@Name'][@direction='IN']"));
    }

    [Fact]
    public void XmlLayoutExportsReleaseTheirConnection()
    {
        // Max Pool Size=1 allows one pooled connection. If either export kept its connection,
        // TestConnection would wait for it and fail after Connect Timeout=2.
        string strCon = "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=db" + Guid.NewGuid().ToString("N") + ";User ID=sa;Password=pw;Max Pool Size=1;Connect Timeout=2";
        SQL.updateCustomCommand("CREATE TABLE T (Id INTEGER PRIMARY KEY)", strCon);
        string strDb = new System.Data.SqlClient.SqlConnectionStringBuilder(strCon).InitialCatalog;
        SQL.GetXMLDatabaseLayout(strDb, "1", strCon);
        SQL.GetXMLFullDatabaseSchema(strDb, strCon);
        Assert.True(SQL.TestConnection(strCon));
    }
}
