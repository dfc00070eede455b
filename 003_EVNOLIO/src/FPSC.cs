/*
 * Two overloads send an FPSC upload request and wrap part of the reply in a new FPSC. The first
 * uses Skpc_Old, passes fpzs and czlx as given strings, and returns both the parsed fpzs and the
 * fpmx text. The second uses Skpc with key password and server address, sends fpzs from an int and
 * czlx as an empty string, and returns only fpzs.
 */
using System;

namespace EVNOLIO
{
    class FPSC
    {
        /// <summary>
        /// This is the invoice count parsed with int.Parse from the reply's fpzs, so a non-numeric
        /// value throws instead of producing a result.
        /// </summary>
        internal int fpzs;
        internal string fpmx;//实时上传返回发票明细

        internal static FPSC Operate(string nsrsbh, string skpbh, string skpkl, string fplxdm, string fpzs, string czlx)
        {
            try
            {
                Skpc_Old fpsc = new Skpc_Old("FPSC", "发票实时上传", "<ACCESS_KEY>");

                fpsc.AddNode("nsrsbh", nsrsbh);
                fpsc.AddNode("skpbh", skpbh);
                fpsc.AddNode("skpkl", skpkl);
                fpsc.AddNode("fplxdm", fplxdm);
                fpsc.AddNode("fpzs", fpzs);
                fpsc.AddNode("czlx", czlx);

                fpsc.Operate();

                return new FPSC { fpzs = int.Parse(fpsc.GetValue("fpzs")), fpmx = fpsc.GetValue("fpmx") };
            }
            catch (Exception e)
            {
                // Any failure, including a failed parse of fpzs, is rethrown as a plain Exception
                // that carries only the original message text with "(发票实时上传)" appended.
                throw new Exception(e.Message + "(发票实时上传)");
            }
        }

        /// <summary>
        /// 发票上传
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <param name="skpbh"></param>
        /// <param name="skpkl"></param>
        /// <param name="certPassword"></param>
        /// <param name="svrIp"></param>
        /// <param name="svrPort"></param>
        /// <param name="fplxdm"></param>
        /// <param name="fpzs"></param>
        /// <returns></returns>
        internal static FPSC Operate(string nsrsbh, string skpbh, string skpkl, string certPassword, string svrIp, string svrPort, string fplxdm, int fpzs)
        {
            Skpc fpsc = new Skpc("FPSC", "发票上传");

            fpsc.AddNode("nsrsbh", nsrsbh);
            fpsc.AddNode("skpbh", skpbh);
            fpsc.AddNode("skpkl", skpkl);
            fpsc.AddNode("keypwd", certPassword);
            fpsc.AddNode("svrIp", svrIp);
            fpsc.AddNode("svrPort", svrPort);
            fpsc.AddNode("fplxdm", fplxdm);
            fpsc.AddNode("fpzs", fpzs.ToString());
            fpsc.AddNode("czlx", "");

            fpsc.Operate(true);

            // This overload sets only fpzs, so fpmx stays null on the returned object.
            return new FPSC { fpzs = int.Parse(fpsc.GetValue("fpzs")) };
        }
    }
}
