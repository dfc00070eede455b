/*
 * Command-line driver for BWDBHelper. It returns 2 for too few arguments and 0 otherwise, even
 * when statements fail, and reports failures on the console only.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using peldavik.windows.dzfp.BWDBReader;

// Usage: BWDBReaderExample.exe <directory> <taxCode> <skpbh> <sql> [<sql> ...]
// Statements other than SELECT run as one transaction; each SELECT is queried and printed.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("usage: BWDBReaderExample <directory> <taxCode> <skpbh> <sql> [<sql> ...]");
            return 2;
        }
        string directory = args[0], taxCode = args[1], skpbh = args[2];
        var sqls = args.Skip(3).ToList();
        // All writes run before any SELECT, whatever the argument order, so each SELECT sees
        // committed changes. If the transaction fails, the SELECTs still run.
        var writes = sqls.Where(s => !IsSelect(s)).ToList();
        if (writes.Count > 0)
        {
            bool ok = BWDBHelper.ExecuteTransaction(taxCode, skpbh, directory, writes);
            Console.WriteLine(ok ? "transaction: " + writes.Count + " statement(s) committed" : "transaction: failed");
        }
        foreach (string select in sqls.Where(IsSelect))
        {
            DataTable dt;
            if (!BWDBHelper.QueryTable(select, directory, taxCode, skpbh, out dt))
            {
                Console.WriteLine(select + ": failed");
                continue;
            }
            Console.WriteLine(select);
            Console.WriteLine(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in dt.Rows)
            {
                Console.WriteLine(string.Join(" | ", row.ItemArray));
            }
        }
        return 0;
    }

    static bool IsSelect(string sql)
    {
        // Leading whitespace is skipped and case is ignored. Anything not starting with select,
        // such as a WITH query, goes into the transaction.
        return sql.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase);
    }
}
