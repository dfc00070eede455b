/*
 * Checks BWDBHelper's conversion between DateTime and day-count timestamps, and its transaction
 * and query calls against one database file per tax number and device number. Each test gets its
 * own empty temporary folder. The constructor creates it and Dispose deletes it with everything
 * inside, because xUnit builds a new class instance for every test. The transaction tests write
 * through ExecuteTransaction and read back through QueryTable with the same folder and numbers, so
 * both calls must resolve to the same file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using peldavik.windows.dzfp.BWDBReader;
using Xunit;

public class BWDBReaderTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "bwdb-" + Guid.NewGuid().ToString("N"));

    public BWDBReaderTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    [Fact]
    public void TimestampsConvertBothWays()
    {
        // The expected values fit days counted linearly from 1899-12-30 midnight. 2.5 days after
        // it is 1900-01-01 12:00, and 1.5 days before it is 1899-12-28 12:00, so the fraction
        // counts backwards too for negative values.
        Assert.Equal(2.5, BWDBHelper.ToTimestamp(new DateTime(1900, 1, 1, 12, 0, 0)));
        Assert.Equal(new DateTime(1900, 1, 1, 12, 0, 0), BWDBHelper.ConvertTimestamp(2.5));
        Assert.Equal(new DateTime(1899, 12, 28, 12, 0, 0), BWDBHelper.ConvertTimestamp(-1.5));
        Assert.Equal(-1.5, BWDBHelper.ToTimestamp(new DateTime(1899, 12, 28, 12, 0, 0)));
    }

    [Fact]
    public void TransactionWritesWhatQueryReadsBack()
    {
        Assert.True(BWDBHelper.ExecuteTransaction("91110000", "661000000001", dir, new List<string>
        {
            "CREATE TABLE fp (fphm TEXT, je REAL, bz TEXT)",
            "INSERT INTO fp VALUES ('00000001', 113.0, '办公用品')",
            "INSERT INTO fp VALUES ('00000002', 5.5, NULL)",
        }));
        // The file is named tax number, dot, device number, then .db, inside the folder passed in.
        Assert.True(File.Exists(Path.Combine(dir, "91110000.661000000001.db")));

        DataTable dt;
        Assert.True(BWDBHelper.QueryTable("SELECT fphm, je, bz FROM fp ORDER BY fphm", dir, "91110000", "661000000001", out dt));
        Assert.Equal(new[] { "fphm", "je", "bz" }, new[] { dt.Columns[0].ColumnName, dt.Columns[1].ColumnName, dt.Columns[2].ColumnName });
        Assert.Equal(2, dt.Rows.Count);
        // Every cell comes back as a string: the REAL 113.0 reads as "113.0" and 5.5 as "5.5",
        // while a NULL reads as an empty string rather than DBNull.
        Assert.Equal(new object[] { "00000001", "113.0", "办公用品" }, dt.Rows[0].ItemArray);
        Assert.Equal(new object[] { "00000002", "5.5", "" }, dt.Rows[1].ItemArray);
    }

    [Fact]
    public void FailingStatementRollsBackTheWholeTransaction()
    {
        Assert.True(BWDBHelper.ExecuteTransaction("9111", "66", dir, new List<string> { "CREATE TABLE t (id INTEGER PRIMARY KEY)" }));
        // The second INSERT names a table that does not exist, so the whole call returns false and
        // the first INSERT is undone as well, leaving t with no rows.
        Assert.False(BWDBHelper.ExecuteTransaction("9111", "66", dir, new List<string>
        {
            "INSERT INTO t VALUES (1)",
            "INSERT INTO missing VALUES (2)",
        }));
        DataTable dt;
        Assert.True(BWDBHelper.QueryTable("SELECT id FROM t", dir, "9111", "66", out dt));
        Assert.Equal(0, dt.Rows.Count);
    }

    [Fact]
    public void BadQueryReturnsFalseAndNoTable()
    {
        DataTable dt;
        // A query that fails returns false and sets the out table to null rather than an empty
        // table.
        Assert.False(BWDBHelper.QueryTable("SELECT * FROM nowhere", dir, "9111", "66", out dt));
        Assert.Null(dt);
    }
}
