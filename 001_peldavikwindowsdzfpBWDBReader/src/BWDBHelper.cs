/*
 * Converts between DateTime and a fractional day count based at 1899-12-30 (the OLE Automation
 * date scheme), turns a native array of null-terminated UTF-8 strings into managed strings, and
 * wraps Sqlite3 queries and transactions. The wrappers catch any exception, write it to Trace, and
 * return false instead of throwing. The static constructor records the working directory once,
 * when the type is first used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using YYSqlite;
namespace peldavik.windows.dzfp.BWDBReader
{
    public static class BWDBHelper
    {
        public static double ToTimestamp(DateTime value)
        {
            // The fractional part carries the time of day, e.g. 1900-01-01 12:00 gives 2 days plus
            // 0.5, so 2.5.
            TimeSpan span = value - new DateTime(1899, 12, 30, 0, 0, 0, 0);
            return span.TotalDays;
        }

        public static DateTime ConvertTimestamp(double timestamp)
        {
            // This base must match ToTimestamp so that a round trip gives back the same DateTime.
            DateTime dt = new DateTime(1899, 12, 30, 0, 0, 0, 0);
            return dt.AddDays(timestamp);
        }


        const string strDBPwd = "<DB_PASSWORD>";
        static IntPtr _db = new IntPtr();

        static string _currentDir;

        static BWDBHelper()
        {
            // This is captured once, so later changes to the working directory are not seen here.
            _currentDir = Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// 执行查询的回调函数
        /// </summary>
        /// <param name="para">传入的第二个参数值</param>
        /// <param name="n_column">获取的数据列数</param>
        /// <param name="column_value">数据值</param>
        /// <param name="column_name">列名</param>
        /// <returns>返回非零值时中断SQL一执行</returns>

        static int QueryInfoCallback(IntPtr para, int n_column, ref IntPtr column_value, ref IntPtr column_name)
        {
            Console.WriteLine("\n");
            return 0;
        }

        //循环遍历内存中的数据，获取存储长度，遇到0结束，返回长度
        private static int GetNativeDataSize(IntPtr ptr)
        {
            int IntLen = 0;
            // ReadByte returns an unsigned byte, so the loop stops only at a zero byte. Bytes 41
            // 42 00 give 2. The count is in bytes, not characters, which is what Marshal.Copy
            // needs.
            while (Marshal.ReadByte(ptr, IntLen) > 0)
            {
                IntLen++;
            }
            return IntLen;
        }

        internal static unsafe void PPCharToStrVec(IntPtr intPtrResult, string[] strResult)
        {
            unsafe
            {
                // Only the pointer-sized entries p[i] are read. The caller must size strResult to
                // the number of entries, because that length alone bounds the loop.
                char** p = (char**)intPtrResult.ToPointer();
                for (int i = 0; i < strResult.Length; ++i)
                {

                    IntPtr rntPtrResult = (IntPtr)p[i];
                    // A null entry and a zero-length string both come back as "", so the two
                    // cannot be told apart afterwards.
                    if (rntPtrResult == IntPtr.Zero)
                    {
                        strResult[i] = "";
                    }
                    else
                    {
                        int num = GetNativeDataSize(rntPtrResult);
                        if (num == 0)
                        {
                            strResult[i] = "";
                        }
                        else
                        {
                            byte[] arrayByteTemp = new byte[num];//分配一个数组空间

                            //function description：Copies data from an unmanaged memory pointer to a managed 8-bit unsigned integer array
                            //args list------------------------------------------------------------
                            //1、system.intptr type,unmanaged memory pointer
                            //2、array of bytes type,managed 8 - bit unsigned integer array
                            //3、int32 type,the zero - based index into the destination array where copying begins
                            //4、 Int32 type,number of array elements to copy
                            Marshal.Copy(rntPtrResult, arrayByteTemp, 0, num);


                            //function description：this class could translate between utf-8 and unicode
                            //GetString(byte[]) method:Decodes all the bytes in a byte array into a string.
                            strResult[i] = Encoding.UTF8.GetString(arrayByteTemp);
                        }
                    }
                }
            }
        }
        public static bool QueryTable(string selectSQL, string directory, string taxCode, string skpbh, out DataTable dt)
        {
            try
            {
                // This makes sure the path ends in a backslash, e.g. "C:\data" becomes "C:\data\".
                if (!directory.EndsWith("\\"))
                {
                    directory += "\\";
                }
                dt = Sqlite3.GetJdcData(directory, taxCode, skpbh, selectSQL);
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError(string.Format("百旺查询数据库表失败，返回{0}", ex.ToString()));
                // The out parameter must be assigned on every path, so the failure path sets it to
                // null alongside false.
                dt = null;
                return false;
            }
        }

        public static bool ExecuteTransaction(string taxCode, string name, string directory, List<string> sqls)
        {
            try
            {
                // The directory is passed through as given, without the trailing-backslash step
                // that QueryTable applies.
                Sqlite3.ExecuteTransaction(taxCode, name, directory, sqls);
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("执行数据库事务失败:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
                return false;
            }
        }
    }
}
