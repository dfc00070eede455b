/*
 * Queries the disk with skpkl as the only input. One overload copies the reply into an existing
 * Fpxx; the other returns it as a new SKPXXCX. The two overloads read different sets of output
 * elements and report failures differently.
 */
using System;

namespace EVNOLIO
{
    class SKPXXCX
    {
        internal string nsrsbh;
        internal string skpbh;
        internal string fplxdm;
        internal string kpjh;
        
        /// <summary>
        /// Writes six output values into fpxx in place. On any failure, including a missing output
        /// element, it throws a plain Exception with the query label appended to the message; that
        /// exception has no inner exception and none of the Data entries.
        /// </summary>
        public static void Operate(EVNOLIO.Print.Fpxx fpxx)
        {
            try
            {
                Skpc skpc = new Skpc("SKPXXCX", "税控盘信息查询");
                skpc.AddNode("skpkl", fpxx.skpkl);
                skpc.Operate();

                fpxx.skpbh = skpc.GetValue("skpbh");
                fpxx.xfsh = skpc.GetValue("nsrsbh");
                fpxx.xfmc = skpc.GetValue("nsrmc");
                fpxx.kpjh = skpc.GetValue("kpjh");
                fpxx.swjgdm = skpc.GetValue("swjgdm");
                fpxx.swjgmc = skpc.GetValue("swjgmc");
            }
            catch (Exception excp)
            {
                throw new Exception(excp.Message + "(税控盘信息查询)");
            }
        }

        /// <summary>
        /// Unlike the overload above, exceptions pass through unwrapped, and passing false for
        /// triggerOperateFailed keeps the failure event silent.
        /// </summary>
        public static SKPXXCX Operate(string skpkl, bool triggerOperateFailed = true)
        {
            Skpc skpc = new Skpc("SKPXXCX", "税控盘信息查询");
            skpc.AddNode("skpkl", skpkl);
            skpc.Operate(triggerOperateFailed);
            return new SKPXXCX()
            {
                nsrsbh = skpc.GetValue("nsrsbh"),
                skpbh = skpc.GetValue("skpbh"),
                fplxdm = skpc.GetValue("fplxdm"),
                kpjh = skpc.GetValue("kpjh")
            };
        }
    }
}
