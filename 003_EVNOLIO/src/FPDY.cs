/*
 * Sends one FPDY print request for an invoice, identified by type code, code and number, to the
 * named printer. The request uses fixed dylx "9" and dyfs "1", and nothing is read back from the
 * reply.
 */
namespace EVNOLIO
{
    class FPDY
    {
        /// <summary>
        /// 发票打印
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <param name="skpbh"></param>
        /// <param name="skpkl"></param>
        /// <param name="fplxdm"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <param name="printerName"></param>
        internal static void Operate(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm, string fpdm, string fphm, string printerName)
        {
            Skpc fpdy = new Skpc("FPDY", "发票打印");

            fpdy.AddNode("nsrsbh", nsrsbh);
            fpdy.AddNode("skpbh", skpbh);
            fpdy.AddNode("skpkl", skpkl);
            fpdy.AddNode("keypwd", certPassword);
            fpdy.AddNode("fplxdm", fplxdm);
            fpdy.AddNode("fpdm", fpdm);
            fpdy.AddNode("fphm", fphm);
            fpdy.AddNode("dylx", "9");
            fpdy.AddNode("dyfs", "1");
            fpdy.AddNode("dyjmc", printerName);

            // The method returns nothing after this call, so the caller gets no value from the
            // print reply.
            fpdy.Operate(true);
        }
    }
}
