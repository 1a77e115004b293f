/*
 * Tests the Access and SQL CE helpers on fresh database files in the temp folder. NewDb creates a
 * file through the Access helper, and the CE tests open that same file by putting "Data Source="
 * before its path. The asserts trace counts, identities and values through whole sequences of
 * inserts, updates, selects and deletes.
 */
using System;
using System.Data;
using System.IO;
using DatabaseHelper2008;
using Xunit;

public class AccessAndCeTests
{
    static string NewDb(string strCreate)
    {
        // A new Guid per file keeps each test's tables apart; the files stay in the temp folder.
        string strFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        Access.updateCustomCommand(strCreate, Access.GetAccessConn(strFile));
        return strFile;
    }

    [Fact]
    public void AccessInsertUpdateSelectDelete()
    {
        string strCon = Access.GetAccessConn(NewDb("CREATE TABLE People (Id INTEGER PRIMARY KEY, Name TEXT, Age INTEGER)"));
        Assert.Equal(1, Access.insertCommand("People", new[] { "Name", "Age" }, new object[] { "Ann", 30 }, strCon));
        // The string "null" is expected to store a NULL Age rather than text, and the Id still
        // advances to 2.
        Assert.Equal(2, Access.insertCommand("People", new[] { "Name", "Age" }, new object[] { "Bob", "null" }, strCon));
        Assert.Equal(3, Access.insertCommand("People", new[] { "Name", "Age" }, new object[] { "Cid", 50 }, strCon));

        Assert.Equal(1, Access.updateCommand("People", new[] { "Age" }, new object[] { 41 }, new[] { "Name" }, new object[] { "Bob" }, strCon));
        Assert.Equal(1, Access.updateCommand("People", new[] { "Name" }, new object[] { "Cy" }, new[] { "Id" }, new object[] { 3 }, 10, strCon));
        // Ages go from 30, 41, 50 to 31, 42, 51, and the next run gives 32, 43, 52; all three rows
        // count both times.
        Assert.Equal(3, Access.updateCustomCommand("UPDATE People SET Age = Age + 1", strCon));
        Assert.Equal(3, Access.updateCustomCommand("UPDATE People SET Age = Age + 1", 10, strCon));

        // Age DESC with limit "2" returns Cy (52) and then Bob (43).
        DataTable dt = Access.selectCommand("People", new[] { "Name", "Age" }, new[] { "" }, new string[0], "Age DESC", "2", strCon).Tables[0];
        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal("Cy", dt.Rows[0]["Name"]);
        // Convert.ToInt64 accepts whichever integer type the provider returns for Age.
        Assert.Equal(43L, Convert.ToInt64(dt.Rows[1]["Age"]));
        dt = Access.selectCommand("People", new string[0], new[] { "Name" }, new[] { "Ann" }, "", "", 10, strCon).Tables[0];
        // Ann's 30 has gone up twice, to 32.
        Assert.Equal(32L, Convert.ToInt64(dt.Rows[0]["Age"]));

        Assert.Equal(1, Access.deleteCustomCommand("DELETE FROM People WHERE Id = 1", 10, strCon));
        // COUNT(*) is expected as a long, 2L, after Ann (Id 1) is deleted.
        Assert.Equal(2L, Access.selectCustomCommand("SELECT COUNT(*) FROM People", strCon).Tables[0].Rows[0][0]);
        // With Id 1 gone, Bob holds the lowest Id.
        Assert.Equal("Bob", Access.selectCustomCommand("SELECT Name FROM People ORDER BY Id", 10, strCon).Tables[0].Rows[0][0]);
    }

    [Fact]
    public void AccessNullValueAndNoWhereAndBadQuery()
    {
        string strCon = Access.GetAccessConn(NewDb("CREATE TABLE T (Id INTEGER PRIMARY KEY, Name TEXT)"));
        Access.insertCommand("T", new[] { "Name" }, new object[] { "x" }, strCon);
        Access.insertCommand("T", new[] { "Name" }, new object[] { "y" }, strCon);
        // A lone "" where column with no values updates both rows, and upper-case "NULL" is also
        // stored as a database NULL.
        Assert.Equal(2, Access.updateCommand("T", new[] { "Name" }, new object[] { "NULL" }, new[] { "" }, new object[0], strCon));
        Assert.Equal(DBNull.Value, Access.selectCustomCommand("SELECT Name FROM T", strCon).Tables[0].Rows[1][0]);

        // A select on a missing table must throw instead of returning an empty set.
        Assert.ThrowsAny<Exception>(() => Access.selectCommand("Missing", new string[0], new[] { "" }, new string[0], "", "", strCon));
    }

    [Fact]
    public void CeInsertSelectDelete()
    {
        string strCon = "Data Source=" + NewDb("CREATE TABLE [Items] (Id INTEGER PRIMARY KEY, Name NVARCHAR(20), Note NVARCHAR(20))");
        Assert.Equal(1, SQLCE.insertCommand("Items", new[] { "Name", "Note" }, new object[] { "a", "null" }, strCon));
        Assert.Equal(2, SQLCE.insertCommand("Items", new[] { "Name", "Note" }, new object[] { "b", "empty" }, strCon));
        // The trailing true lets an explicit Id be inserted, and the helper then returns that Id,
        // 10.
        Assert.Equal(10, SQLCE.insertCommand("Items", new[] { "Id", "Name", "Note" }, new object[] { 10, "a", "n" }, strCon, true));

        // Name "a" matches Ids 1 and 10; Id DESC with limit "1" keeps only 10, which comes back as
        // a long.
        DataTable dt = SQLCE.selectCommand("Items", new[] { "Id", "Note" }, new[] { "Name" }, new[] { "a" }, "Id DESC", "1", strCon).Tables[0];
        Assert.Equal(1, dt.Rows.Count);
        Assert.Equal(10L, dt.Rows[0]["Id"]);
        dt = SQLCE.selectCustomCommand("SELECT Note FROM Items ORDER BY Id", strCon).Tables[0];
        // Row 1 was given "null" (stored as NULL), and row 2 was given "empty" (stored as an empty
        // string).
        Assert.Equal(DBNull.Value, dt.Rows[0][0]);
        Assert.Equal("", dt.Rows[1][0]);

        // A limit of 1 removes one of the two "a" rows, and 0 is expected to remove the rest, here
        // the single "a" row left; a blank where column then removes the "b" row.
        Assert.Equal(1, SQLCE.deleteCommand("Items", new[] { "Name" }, new[] { "a" }, 1, strCon));
        Assert.Equal(1, SQLCE.deleteCommand("Items", new[] { "Name" }, new[] { "a" }, 0, strCon));
        Assert.Equal(1, SQLCE.deleteCommand("Items", new[] { "" }, new string[0], 0, strCon));
    }

    [Fact]
    public void CeInsertFailureIsThrown()
    {
        string strCon = "Data Source=" + NewDb("CREATE TABLE Items (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL)");
        // "null" in a NOT NULL column must surface as an exception, not as a return value.
        Assert.ThrowsAny<Exception>(() => SQLCE.insertCommand("Items", new[] { "Name" }, new object[] { "null" }, strCon));
    }
}
