/*
 * Wraps native functions of YYZssLd.dll for posting a package file to a server. SetParamWrapper
 * passes a module path found through the registry, the key password, and a certificate file under
 * a given directory. PostFileWrapper writes the package to a file, checks that the server at the
 * statically set address, port and path can be reached, posts the file and returns the text of the
 * reply file. Native failures become exceptions whose message is the GBK-decoded error buffer.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace EVNOLIO
{
    class ZssLd
    {
        /// <summary>
        /// PostFileWrapper compares the connectivity and post results against this value.
        /// SetParamWrapper instead treats only 0 as failure.
        /// </summary>
        internal const int ERROR_SUCCESS = 1;

        [System.Runtime.InteropServices.DllImport("YYZssLd.dll")]
        private static extern int PostFileToSSLAndSaveFileEx(string ip, int port, string path, string insslPath, string outsslPath, out int errCode, byte[] errmsg, int i1, int i2);
        [System.Runtime.InteropServices.DllImport("YYZssLd.dll")]
        internal static extern int SetParam(string modulePath, string rootCertPath, string certPassword, out int errCode, byte[] errmsg);
        [System.Runtime.InteropServices.DllImport("YYZssLd.dll")]
        private static extern int SetTimeOuts(int a1, int a2);
        [System.Runtime.InteropServices.DllImport("YYZssLd.dll")]
        private static extern int IsServerCanConnectEx(string ip, int port, string path, out int errCode, byte[] errmsg);

        /// <summary>
        /// The address, port and path are write-only static settings that every PostFileWrapper
        /// call reads, so they must be set before it runs; until then they hold null and 0.
        /// </summary>
        private static string _ip_address;
        /// <summary>
        /// IP地址
        /// </summary>
        internal static string IP_Address
        {
            set { _ip_address = value; }
        }
        private static int _port;
        /// <summary>
        /// 端口
        /// </summary>
        internal static int Port
        {
            set { _port = value; }
        }
        private static string _service_path;
        /// <summary>
        /// 服务器认证地址
        /// </summary>
        internal static string Service_Path
        {
            set { _service_path = value; }
        }

        private static string GetPKCSShellPath()
        {
            // Registry.GetValue returns null when the key or value is missing, and ToString then
            // throws NullReferenceException. The result is the directory of Image Path joined with
            // the fixed DLL name.
            string path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Cryptography\Defaults\Provider\NISEC CSP V1.0", "Image Path", null).ToString();
            string dir = Path.GetDirectoryName(path);
            return Path.Combine(dir, "NISEC_PKCSShell.dll");
        }

        /// <summary>
        /// 发送包裹
        /// </summary>
        /// <param name="tripPackage"></param>
        /// <param name="directory"></param>
        /// <returns></returns>
        internal static string PostFileWrapper(string tripPackage, string directory)
        {
            int errCode;
            byte[] errMsg = new byte[256];

            // The input and output files have fixed names inside the given directory, so calls
            // that share a directory reuse them. Both are deleted first so that a reply left by an
            // earlier call is never read back.
            string inssl = Path.Combine(directory, "_uploadfp_inssl.txt");
            string outssl = Path.Combine(directory, "_uploadfp_outssl.txt");
            File.Delete(inssl);
            File.Delete(outssl);
            File.WriteAllText(inssl, tripPackage);

            SetTimeOuts(60, 60);

            YYTaxDevice.uploadLog("ip_address:" + _ip_address);
            YYTaxDevice.uploadLog("port:" + _port);
            YYTaxDevice.uploadLog("servicePath:" + _service_path);

            int retx = IsServerCanConnectEx(_ip_address, _port, _service_path, out errCode, errMsg);
            YYTaxDevice.uploadLog("ZssLd.IsServerCanConnectEx returns:" + retx);
            YYTaxDevice.uploadLog("ZssLd.IsServerCanConnectEx errCode:" + errCode);
            // The log decodes errMsg with Encoding.Default and keeps the trailing NUL bytes, while
            // the exceptions below decode it as GBK.
            YYTaxDevice.uploadLog("ZssLd.IsServerCanConnectEx errMsg:" + Encoding.Default.GetString(errMsg));
            if (retx == ERROR_SUCCESS)
            {
                int ret = PostFileToSSLAndSaveFileEx(_ip_address, _port, _service_path, inssl, outssl, out errCode, errMsg, 1, 1);

                if (ret == ERROR_SUCCESS)
                {
                    // Only the output file is deleted after reading; the input file stays until
                    // the next call deletes it.
                    string recivePackage = File.ReadAllText(outssl);
                    File.Delete(outssl);
                    return recivePackage;
                }
                else
                {
                    // The 256-byte error buffer is decoded whole, and the trailing NUL bytes are
                    // trimmed so only the message text remains.
                    string str = Encoding.GetEncoding("GBK").GetString(errMsg);
                    throw new Exception(str.TrimEnd('\0'));
                }
            }
            else
            {
                string str = Encoding.GetEncoding("GBK").GetString(errMsg);
                throw new Exception(str.TrimEnd('\0'));
            }
        }

        internal static void SetParamWrapper(string directory, string certPassword)
        {
            int errCode;
            byte[] errMsg = new byte[256];

            YYTaxDevice.uploadLog("Before ZssLd.SetParam");

            string modulePath = GetPKCSShellPath();
            string rootCertPath = Path.Combine(directory, "cssssssign.cer");//2010-4-26最新的证书

            YYTaxDevice.uploadLog("modulePath:" + modulePath);
            YYTaxDevice.uploadLog("rootCertPath:" + rootCertPath);

            int ret = SetParam(modulePath, rootCertPath, certPassword, out errCode, errMsg);

            YYTaxDevice.uploadLog("After SetParam returns:" + ret);
            // Only 0 counts as failure here, unlike the ERROR_SUCCESS comparison in
            // PostFileWrapper.
            if (ret == 0)
            {
                string str = Encoding.GetEncoding("GBK").GetString(errMsg);
                throw new Exception(str.TrimEnd('\0'));
            }
        }
    }
}
