/*
 * Sends one JKSJCX request through Skpc and returns an empty JKSJCX. Reaching the return only
 * tells the caller that Operate did not throw.
 */
namespace EVNOLIO
{
    class JKSJCX
    {
        internal static JKSJCX Operate(string nsrsbh, string skpbh,
            string skpkl, string certPassword, string fplxdm, bool triggerOperateFailed = true)
        {
            Skpc skpc = new Skpc("JKSJCX", "监控数据查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("keypwd", certPassword);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.Operate(triggerOperateFailed);

            return new JKSJCX();
        }
    }
}
