/*
 * Builds an FPZF request from an already filled Fpxx, with zflx fixed to "1", sends it with
 * Operate(true), and stores the returned fpzt and zfrq back into that Fpxx as fpzt and zfsj.
 */
namespace EVNOLIO
{
    using EVNOLIO.Print;

    internal class FPZF
    {
        internal static void Operate(Fpxx fpxx)
        {
            Skpc skpc = new Skpc("FPZF", "发票作废");
            skpc.AddNode("nsrsbh", fpxx.xfsh);
            skpc.AddNode("skpbh", fpxx.skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("keypwd", fpxx.certPassword);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            skpc.AddNode("zflx", "1");
            skpc.AddNode("fpdm", fpxx.fpdm);
            skpc.AddNode("fphm", fpxx.fphm);
            skpc.AddNode("hjje", fpxx.je);
            skpc.AddNode("zfr", fpxx.zfr);
            skpc.AddNode("qmcs", fpxx.qmcs);
            skpc.Operate(true);
            fpxx.fpzt = skpc.GetValue("fpzt");
            fpxx.zfsj = skpc.GetValue("zfrq");
        }
    }
}
