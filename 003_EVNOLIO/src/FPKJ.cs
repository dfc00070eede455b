/*
 * Builds an FPKJ request from the seller, buyer, total and signing fields of an Fpxx, nests one
 * group per Mxxx line item under fyxm, and sends it with Operate(true). It then writes the
 * returned fpdm, fphm, kprq and skm back into the same Fpxx. The Fpxx is therefore both input and
 * output, and callers read the resulting code, number and date from it after the call. Each line
 * item is indexed by SPXX members to pick the values it sends.
 */
namespace EVNOLIO
{
    using System;
    using EVNOLIO.Print;

    internal class FPKJ
    {
        internal static void Operate(Fpxx fpxx)
        {
            Skpc skpc = new Skpc("FPKJ", "发票开具");
            skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("keypwd", fpxx.certPassword);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            skpc.AddNode("jqbh", fpxx.skpbh);
            skpc.AddNode("kplx", fpxx.kplx);
            skpc.AddNode("tspz", fpxx.tspzbz);
            skpc.AddNode("xhdwsbh", fpxx.xfsh);
            skpc.AddNode("xhdwmc", fpxx.xfmc);
            skpc.AddNode("xhdwdzdh", fpxx.xfdzdh);
            skpc.AddNode("xhdwyhzh", fpxx.xfyhzh);
            skpc.AddNode("ghdwsbh", fpxx.gfsh);
            skpc.AddNode("ghdwmc", fpxx.gfmc);
            skpc.AddNode("ghdwdzdh", fpxx.gfdzdh);
            skpc.AddNode("ghdwyhzh", fpxx.gfyhzh);
            skpc.AddNode("bmbbbh", fpxx.bmbbbh);
            skpc.AddNode("hsslbs", fpxx.hsslbs);
            // fyxm is added with empty text and acts as the parent of the line items. Its count
            // attribute must match the number of group children, so both come from Mxxx.Count.
            System.Xml.XmlNode belongNode = skpc.AddNode("fyxm", "");
            skpc.AddAttribute(belongNode, "count", fpxx.Mxxx.Count.ToString());
            for (int i = 0; i < fpxx.Mxxx.Count; i++)
            {
                System.Xml.XmlNode node = skpc.AddChild(belongNode, "group", "");
                // xh is 1-based: the first item (i = 0) gets xh "1", the second gets "2".
                skpc.AddAttribute(node, "xh", (i + 1).ToString());
                skpc.AddChild(node, "fphxz", fpxx.Mxxx[i][SPXX.FPHXZ]);
                skpc.AddChild(node, "spmc", fpxx.Mxxx[i][SPXX.SPMC]);
                skpc.AddChild(node, "spsm", fpxx.Mxxx[i][SPXX.SPSM]);
                skpc.AddChild(node, "ggxh", fpxx.Mxxx[i][SPXX.GGXH]);
                skpc.AddChild(node, "dw", fpxx.Mxxx[i][SPXX.JLDW]);
                skpc.AddChild(node, "spsl", fpxx.Mxxx[i][SPXX.SL]);
                skpc.AddChild(node, "dj", fpxx.Mxxx[i][SPXX.DJ]);
                skpc.AddChild(node, "je", fpxx.Mxxx[i][SPXX.JE]);
                // kcje is written only when hsslbs is exactly "2"; for any other value the item's
                // KCE field is not read at all.
                if (fpxx.hsslbs == "2")
                {
                    skpc.AddChild(node, "kcje", fpxx.Mxxx[i][SPXX.KCE]);
                }
                skpc.AddChild(node, "sl", fpxx.Mxxx[i][SPXX.SLV]);
                skpc.AddChild(node, "se", fpxx.Mxxx[i][SPXX.SE]);
                skpc.AddChild(node, "hsbz", fpxx.Mxxx[i][SPXX.HSJBZ]);
                skpc.AddChild(node, "spbm", fpxx.Mxxx[i][SPXX.FLBM]);
                skpc.AddChild(node, "zxbm", fpxx.Mxxx[i][SPXX.SPBH]);
                skpc.AddChild(node, "yhzcbs", fpxx.Mxxx[i][SPXX.XSYH]);
                skpc.AddChild(node, "slbs", fpxx.Mxxx[i][SPXX.LSLVBS]);
                skpc.AddChild(node, "zzstsgl", fpxx.Mxxx[i][SPXX.YHSM]);
            }
            skpc.AddNode("zhsl", fpxx.sLv);
            skpc.AddNode("hjje", fpxx.je);
            skpc.AddNode("hjse", fpxx.se);
            skpc.AddNode("jshj", fpxx.jshj);
            skpc.AddNode("bz", fpxx.bz);
            skpc.AddNode("skr", fpxx.skr);
            skpc.AddNode("fhr", fpxx.fhr);
            skpc.AddNode("kpr", fpxx.kpr);
            skpc.AddNode("jmbbh", fpxx.jmbbh);
            skpc.AddNode("zyspmc", fpxx.zyspmc);
            skpc.AddNode("spsm", fpxx.zyspsm);
            skpc.AddNode("qdbz", "0");
            // ssyf is first set from the local clock in yyyyMM form, six digits, and that value is
            // what the request carries.
            fpxx.ssyf = DateTime.Now.ToString("yyyyMM");
            skpc.AddNode("ssyf", fpxx.ssyf);
            skpc.AddNode("kpjh", fpxx.kpjh);
            skpc.AddNode("tzdbh", fpxx.tzdbh);
            skpc.AddNode("yfpdm", fpxx.blueFpdm);
            skpc.AddNode("yfphm", fpxx.blueFphm);
            skpc.AddNode("qmcs", fpxx.qmcs);
            skpc.Operate(true);
            fpxx.fpdm = skpc.GetValue("fpdm");
            fpxx.fphm = skpc.GetValue("fphm");
            fpxx.kprq = skpc.GetValue("kprq");
            // After the call, ssyf is replaced by the first six characters of the returned kprq,
            // so the returned date wins over the local clock. A kprq shorter than six characters
            // makes Substring throw.
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
            fpxx.mw = skpc.GetValue("skm");
        }
    }
}
