/*
 * Declares four static P/Invoke entry points into the native TaxInFace.dll. Each takes one or two
 * strings and returns a string, using the runtime's default marshaling. The library must be
 * loadable from the process search path when a method is first called.
 */
using System.Runtime.InteropServices;

namespace EVNOLIO
{
    internal class TaxInFace
    {
        //客户端功能处理方法，返回处理结果XML字符串
        [DllImport(@"TaxInFace.dll", EntryPoint = "ClientToServer")]
        internal static extern string ClientToServer(string s1,string s2);

        //客户端加密方法，入参数据文件和边界参数返回处理结果XML字符串
        [DllImport(@"TaxInFace.dll", EntryPoint = "DataToHX")]
        internal static extern string DataToHX(string s1,string s2);

        //客户端解密方法，入参数据文件返回处理结果XML字符串
        [DllImport(@"TaxInFace.dll", EntryPoint = "DataDownOfHX")]
        internal static extern string DataDownOfHX(string s);

        //服务端功能处理方法，返回处理结果XML字符串
        [DllImport(@"TaxInFace.dll", EntryPoint = "ServerToClient")]
        internal static extern string ServerToClient(string s);

        
    }
} 
