/*
 * Sends one query through Skpc with five inputs, then parses two output counts from the reply into
 * wscfpzs and wsczffpzs.
 */
namespace EVNOLIO
{
    class FPCXWSC
    {
        internal int wscfpzs;//未上传发票张数
        internal int wsczffpzs;//未上传作废发票张数

        internal static FPCXWSC Operate(string nsrsbh,string skpbh,string skpkl,string certPassword, string fplxdm, bool triggerOperateFailed = true)
        {
            Skpc skpc = new Skpc("FPCXWSC", "查询未上传发票数量");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("keypwd", certPassword);
            skpc.Operate(triggerOperateFailed);


            FPCXWSC fpcxwsc = new FPCXWSC();
            // int.Parse throws FormatException on an empty or non-numeric value. GetValue fails
            // when the output has no element with that name.
            fpcxwsc.wscfpzs = int.Parse(skpc.GetValue("wscfpzs"));
            fpcxwsc.wsczffpzs = int.Parse(skpc.GetValue("wsczffpzs"));

            return fpcxwsc;
        }
    }
}
