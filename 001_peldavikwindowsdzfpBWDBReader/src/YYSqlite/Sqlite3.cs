/*
 * Opens one SQLite file per device, named <taxCode>.<skpbh>.db in a given directory, by calling
 * the native sqlite3 library through P/Invoke. It either reads a query into a DataTable of strings
 * or runs a list of statements as one transaction. Each public call opens its own connection
 * through Open and closes it in a finally block, so no handle is shared between calls. Strings go
 * to SQLite as NUL-terminated UTF-8. Native error text comes back through Check or PtrToUtf8.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using peldavik.windows.dzfp.BWDBReader;

namespace YYSqlite
{
    /// <summary>
    /// 通过 SQLite 的 C 接口访问每台税控设备的数据库文件 &lt;taxCode&gt;.&lt;skpbh&gt;.db
    /// </summary>
    public static class Sqlite3
    {
        const int SQLITE_OK = 0;

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern int sqlite3_open(byte[] filename, out IntPtr db);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern int sqlite3_close(IntPtr db);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, out IntPtr errmsg);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern int sqlite3_get_table(IntPtr db, byte[] sql, out IntPtr result, out int rows, out int columns, out IntPtr errmsg);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern void sqlite3_free_table(IntPtr result);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern void sqlite3_free(IntPtr ptr);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr sqlite3_errmsg(IntPtr db);

        /// <summary>
        /// Every column is typed string, because sqlite3_get_table returns all values as text. The
        /// parameter order is directory, taxCode, skpbh, which differs from ExecuteTransaction.
        /// </summary>
        public static DataTable GetJdcData(string directory, string taxCode, string skpbh, string sql)
        {
            IntPtr db = Open(directory, taxCode, skpbh);
            try
            {
                IntPtr result, errmsg;
                int rows, columns;
                Check(sqlite3_get_table(db, Utf8(sql), out result, out rows, out columns, out errmsg), errmsg);
                // The flat result holds a header row plus the data rows. With rows = 2 and columns
                // = 3 the array has 9 slots: 0–2 are column names, 3–5 are the first row and 6–8
                // are the second.
                string[] values = new string[(rows + 1) * columns];
                try
                {
                    // 第一行是列名，其后每 columns 个值为一行
                    BWDBHelper.PPCharToStrVec(result, values);
                }
                finally
                {
                    // The table's strings live in memory that SQLite owns, so they are copied into
                    // values before this frees them. The free runs even when the copy throws.
                    sqlite3_free_table(result);
                }
                DataTable dt = new DataTable();
                for (int c = 0; c < columns; c++)
                {
                    dt.Columns.Add(values[c], typeof(string));
                }
                for (int r = 1; r <= rows; r++)
                {
                    string[] row = new string[columns];
                    Array.Copy(values, r * columns, row, 0, columns);
                    dt.Rows.Add(row);
                }
                return dt;
            }
            finally
            {
                sqlite3_close(db);
            }
        }

        /// <summary>
        /// The parameter order is taxCode, name, directory, and name fills the skpbh part of the
        /// file name.
        /// </summary>
        public static void ExecuteTransaction(string taxCode, string name, string directory, List<string> sqls)
        {
            IntPtr db = Open(directory, taxCode, name);
            try
            {
                Exec(db, "BEGIN TRANSACTION");
                try
                {
                    foreach (string sql in sqls)
                    {
                        Exec(db, sql);
                    }
                    Exec(db, "COMMIT");
                }
                catch
                {
                    // Any failure, including one in COMMIT, rolls back. The rollback's own result
                    // and message are discarded, so the original exception is the one rethrown.
                    IntPtr errmsg;
                    sqlite3_exec(db, Utf8("ROLLBACK"), IntPtr.Zero, IntPtr.Zero, out errmsg);
                    sqlite3_free(errmsg);
                    throw;
                }
            }
            finally
            {
                sqlite3_close(db);
            }
        }

        static IntPtr Open(string directory, string taxCode, string skpbh)
        {
            // 本地 SQLite 不认反斜杠（非 Windows 时），按本机分隔符拼出文件路径
            string dir = directory.Replace('\\', Path.DirectorySeparatorChar);
            // For taxCode T and skpbh S, the file is T.S.db inside dir.
            string file = Path.Combine(dir, taxCode + "." + skpbh + ".db");
            IntPtr db;
            // SQLite usually hands back a handle even when opening fails, so the error text is
            // read from that handle and the handle is closed before throwing.
            if (sqlite3_open(Utf8(file), out db) != SQLITE_OK)
            {
                string msg = PtrToUtf8(sqlite3_errmsg(db));
                sqlite3_close(db);
                throw new Exception("打开数据库失败:" + file + " " + msg);
            }
            return db;
        }

        static void Exec(IntPtr db, string sql)
        {
            IntPtr errmsg;
            Check(sqlite3_exec(db, Utf8(sql), IntPtr.Zero, IntPtr.Zero, out errmsg), errmsg);
        }

        static void Check(int rc, IntPtr errmsg)
        {
            if (rc == SQLITE_OK)
            {
                return;
            }
            string msg = PtrToUtf8(errmsg);
            sqlite3_free(errmsg);
            throw new Exception(msg);
        }

        static byte[] Utf8(string s)
        {
            // The appended terminator makes the byte array a C string, because a byte[] is passed
            // to native code as a pointer to its first element.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        static string PtrToUtf8(IntPtr ptr)
        {
            string[] text = new string[1];
            if (ptr != IntPtr.Zero)
            {
                // Wrapping the single char* in a pinned one-element pointer array lets
                // PPCharToStrVec read it the way it reads the char** table above. Pinning stops
                // the array from moving while the native pointer is read.
                IntPtr[] slot = { ptr };
                GCHandle handle = GCHandle.Alloc(slot, GCHandleType.Pinned);
                try
                {
                    BWDBHelper.PPCharToStrVec(handle.AddrOfPinnedObject(), text);
                }
                finally
                {
                    handle.Free();
                }
            }
            return text[0] ?? "";
        }
    }
}
