/*
 * Sends an FPSCJG upload-result request carrying device credentials, server address and invoice
 * type code, and returns the reply's fpjgzs as an int.
 */
namespace EVNOLIO
{
    class FPSCJG
    {
        internal int fpjgzs;

        /// <summary>
        /// 发票上传结果
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <param name="skpbh"></param>
        /// <param name="skpkl"></param>
        /// <param name="certPassword"></param>
        /// <param name="svrIp"></param>
        /// <param name="svrPort"></param>
        /// <param name="fplxdm"></param>
        /// <returns></returns>
        internal static FPSCJG Operate(string nsrsbh, string skpbh, string skpkl, string certPassword, string svrIp, string svrPort, string fplxdm)
        {
            Skpc fpscjg = new Skpc("FPSCJG", "发票上传结果");

            fpscjg.AddNode("nsrsbh", nsrsbh);
            fpscjg.AddNode("skpbh", skpbh);
            fpscjg.AddNode("skpkl", skpkl);
            fpscjg.AddNode("keypwd", certPassword);
            fpscjg.AddNode("svrIp", svrIp);
            fpscjg.AddNode("svrPort", svrPort);
            fpscjg.AddNode("fplxdm", fplxdm);

            fpscjg.Operate(true);
            // A reply fpjgzs that is not an integer makes int.Parse throw, so no FPSCJG is
            // returned.
            return new FPSCJG { fpjgzs = int.Parse(fpscjg.GetValue("fpjgzs")) };
        }
    }
}
