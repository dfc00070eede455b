/*
 * Queries a single invoice with a Skpc request of command FPCX. Both overloads add the same nodes:
 * taxpayer and device identifiers, key password, invoice type code, fixed cxfs and cxlx of "0",
 * and a cxtj string built from the invoice code and number. Each then submits with Operate(true)
 * and reads the reply back by path under fpxx/group. The first overload copies status, date,
 * amount, signature fields and check code onto an Fpxx it is given. The second builds a new Fpxx
 * with header, seller, buyer, totals, line items and an optional detail list. All nodes must be
 * added before Operate, and GetValue or GetNode are called only after it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using EVNOLIO.Print;

namespace EVNOLIO
{
    class FPCX
    {
        /// <summary>
        /// （票面比较）发票查询，重载函数
        /// </summary>
        /// <param name="fpxx"></param>
        public static void Operate(EVNOLIO.Print.Fpxx fpxx)
        {
            // This overload fills the passed Fpxx in place and returns nothing, so any field not
            // assigned below keeps the value the caller gave it.
            Skpc fpcx = new Skpc("FPCX", "发票查询");
            fpcx.AddNode("nsrsbh", fpxx.xfsh);
            fpcx.AddNode("skpbh", fpxx.Skpbh);
            fpcx.AddNode("skpkl", fpxx.skpkl);
            fpcx.AddNode("keypwd", fpxx.certPassword);
            fpcx.AddNode("fplxdm", fpxx.fplxdm);
            fpcx.AddNode("cxfs", "0");
            // The query condition is fpdm followed by fphm twice, joined with no separator.
            fpcx.AddNode("cxtj", fpxx.fpdm + fpxx.fphm + fpxx.fphm);
            fpcx.AddNode("cxlx", "0");

            //提交
            fpcx.Operate(true);

            // These paths come from the reply, so they are read only after Operate(true) has
            // returned.
            fpxx.fpzt = fpcx.GetValue("fpxx/group/fpzt");
            // Issue date and issue time are joined with no separator into one kprq string.
            fpxx.kprq = fpcx.GetValue("fpxx/group/kprq") + fpcx.GetValue("fpxx/group/kpsj");
            //发票金额，当发票状态为作废时则会返回负数
            fpxx.je = fpcx.GetValue("fpxx/group/hjje");
            //未知原因作废票会返回负数
            if (fpxx.isWaste && fpxx.fpzt == "1" && fpxx.je.StartsWith("-"))
            {
                // The leading minus is removed only when the caller marked the invoice with
                // isWaste, the returned status is "1" and the amount starts with "-". For example,
                // "-100.00" becomes "100.00"; any other negative amount is kept as returned.
                fpxx.je = fpxx.je.Remove(0, 1);
            }
            // The signature count and signature value are copied as returned for every invoice
            // type.
            fpxx.qmcs = fpcx.GetValue("fpxx/group/qmcs");
            fpxx.qmz = fpcx.GetValue("fpxx/group/qmz");
            // PTFP invoices get an empty check code; every other FPLX value takes jym from the
            // reply.
            if (fpxx.fplx != FPLX.PTFP)
            {
                fpxx.jym = fpcx.GetValue("fpxx/group/jym");
            }
            else
            {
                fpxx.jym = string.Empty;
            }
        }

        /// <summary>
        /// 发票查询
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <param name="skpbh"></param>
        /// <param name="skpkl"></param>
        /// <param name="certPassword"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <returns></returns>
        public static Fpxx Operate(string nsrsbh, string skpbh,string skpkl, string certPassword,string fplxdm, string fpdm, string fphm)
        {
            // Builds the same request as the in-place overload from separate arguments, and
            // returns a new Fpxx filled from the reply.
            Skpc fpcx = new Skpc("FPCX", "发票查询");
            fpcx.AddNode("nsrsbh", nsrsbh);
            fpcx.AddNode("skpbh", skpbh);
            fpcx.AddNode("skpkl", skpkl);
            fpcx.AddNode("keypwd", certPassword);
            fpcx.AddNode("fplxdm", fplxdm);
            fpcx.AddNode("cxfs", "0");
            fpcx.AddNode("cxtj", fpdm + fphm + fphm);
            fpcx.AddNode("cxlx", "0");

            //提交
            fpcx.Operate(true);

            Fpxx fpxx = new Fpxx();

            #region 发票种类
            // Maps fplxdm to FPLX: 007 to PTFP, 004 to ZYFP, 025 to JSFP and 026 to DZFP, and any
            // other code throws. This check runs after Operate(true), so the query has already
            // been sent when it throws.
            if (fplxdm == "007")
            {
                fpxx.fplx = FPLX.PTFP;
            }
            else if (fplxdm == "004")
            {
                fpxx.fplx = FPLX.ZYFP;
            }
            else if (fplxdm == "025")//卷式发票查询
            {
                fpxx.fplx = FPLX.JSFP;
            }
            else if (fplxdm == "026")//电子发票查询
            {
                fpxx.fplx = FPLX.DZFP;
            }
            else
            {
                throw new Exception("发票类型错误，目前发票查询仅支持普通发票、专用发票、电子发票和卷式发票");
            }
            #endregion

            #region 基础信息
            fpxx.fpdm = fpcx.GetValue("fpxx/group/fpdm");
            fpxx.fphm = fpcx.GetValue("fpxx/group/fphm");
            fpxx.fpzt = fpcx.GetValue("fpxx/group/fpzt");
            fpxx.scbz = fpcx.GetValue("fpxx/group/scbz");
            // Date and time are joined with no separator, the same as in the in-place overload.
            fpxx.kprq = fpcx.GetValue("fpxx/group/kprq") + fpcx.GetValue("fpxx/group/kpsj");
            fpxx.tspzbz = fpcx.GetValue("fpxx/group/tspz");
            fpxx.skpbh = fpcx.GetValue("fpxx/group/skpbh");
            fpxx.mw = fpcx.GetValue("fpxx/group/skm");

            // This uses the same check-code rule as the in-place overload: PTFP gets an empty jym.
            if (fpxx.fplx != FPLX.PTFP)
            {
                fpxx.jym = fpcx.GetValue("fpxx/group/jym");
            }
            else
            {
                fpxx.jym = string.Empty;
            }

            fpxx.xfsh = fpcx.GetValue("fpxx/group/xhdwsbh");
            fpxx.xfmc = fpcx.GetValue("fpxx/group/xhdwmc");
            fpxx.xfdzdh = fpcx.GetValue("fpxx/group/xhdwdzdh");
            fpxx.xfyhzh = fpcx.GetValue("fpxx/group/xhdwyhzh");

            fpxx.gfsh = fpcx.GetValue("fpxx/group/ghdwsbh");
            //测试中发现来自国税的返回值：20个0
            if (fpxx.gfsh == "00000000000000000000")
            {
                fpxx.gfsh = string.Empty;
            }

            fpxx.gfmc = fpcx.GetValue("fpxx/group/ghdwmc");
            fpxx.gfdzdh = fpcx.GetValue("fpxx/group/ghdwdzdh");
            fpxx.gfyhzh = fpcx.GetValue("fpxx/group/ghdwyhzh");

            fpxx.bmbbbh = fpcx.GetValue("fpxx/group/bmbbbh");
            fpxx.hsslbs = fpcx.GetValue("fpxx/group/hsslbs");
            #endregion

            #region 明细
            fpxx.Mxxx = new List<Dictionary<SPXX, string>>();
            XmlNode spNode = fpcx.GetNode("fpxx/group/fyxm");
            // The count attribute of fyxm drives the loop, and items are taken from ChildNodes by
            // position. A missing fyxm node, a missing or non-numeric count, or a count larger
            // than the number of child nodes therefore ends in an exception.
            int spNum = int.Parse(spNode.Attributes["count"].Value);
            for (int i = 0; i < spNum; i++)
            {
                Dictionary<SPXX, string> node = new Dictionary<SPXX, string>();
                // XH is a 1-based sequence number set here, not read from the reply: the item at i
                // = 0 gets "1".
                node[SPXX.XH] = (i + 1).ToString();
                // SelectSingleNode returns null when the child tag is absent, and reading
                // InnerText on that null throws, so every item must carry all of these tags.
                node[SPXX.FPHXZ] = spNode.ChildNodes[i].SelectSingleNode("fphxz").InnerText;
                node[SPXX.SPMC] = spNode.ChildNodes[i].SelectSingleNode("spmc").InnerText;
                node[SPXX.SPSM] = spNode.ChildNodes[i].SelectSingleNode("spsm").InnerText;
                node[SPXX.GGXH] = spNode.ChildNodes[i].SelectSingleNode("ggxh").InnerText;
                node[SPXX.JLDW] = spNode.ChildNodes[i].SelectSingleNode("dw").InnerText;
                node[SPXX.SL] = spNode.ChildNodes[i].SelectSingleNode("spsl").InnerText;
                node[SPXX.DJ] = spNode.ChildNodes[i].SelectSingleNode("dj").InnerText;
                node[SPXX.JE] = spNode.ChildNodes[i].SelectSingleNode("je").InnerText;
                node[SPXX.SLV] = spNode.ChildNodes[i].SelectSingleNode("sl").InnerText;
                if (node[SPXX.SLV].EndsWith("%"))
                {
                    // A percentage rate becomes a fraction: "13%" is trimmed to "13", parsed as
                    // 13, divided by 100 and stored as "0.13". A rate without % is kept as the
                    // reply text. Parse and ToString use the current culture.
                    node[SPXX.SLV] = (double.Parse(node[SPXX.SLV].TrimEnd('%')) / 100).ToString();
                }
                node[SPXX.SE] = spNode.ChildNodes[i].SelectSingleNode("se").InnerText;
                node[SPXX.HSJBZ] = spNode.ChildNodes[i].SelectSingleNode("hsbz").InnerText;
                node[SPXX.FLBM] = spNode.ChildNodes[i].SelectSingleNode("spbm").InnerText;
                node[SPXX.SPBH] = spNode.ChildNodes[i].SelectSingleNode("zxbm").InnerText;
                node[SPXX.XSYH] = spNode.ChildNodes[i].SelectSingleNode("yhzcbs").InnerText;
                node[SPXX.LSLVBS] = spNode.ChildNodes[i].SelectSingleNode("slbs").InnerText;
                node[SPXX.YHSM] = spNode.ChildNodes[i].SelectSingleNode("zzstsgl").InnerText;
                fpxx.Mxxx.Add(node);
            }
            #endregion

            #region 合计
            fpxx.Qtxm = new List<Dictionary<SPXX, string>>();
            fpxx.sLv = fpcx.GetValue("fpxx/group/zhsl");
            if (fpxx.sLv.EndsWith("%"))
            {
                // The overall rate zhsl gets the same percentage-to-fraction conversion as the
                // line items.
                fpxx.sLv = (double.Parse(fpxx.sLv.TrimEnd('%')) / 100).ToString();
            }
            // Totals are kept as the reply text; unlike the in-place overload, no sign is removed
            // here.
            fpxx.je = fpcx.GetValue("fpxx/group/hjje");
            fpxx.se = fpcx.GetValue("fpxx/group/hjse");
            fpxx.jshj = fpcx.GetValue("fpxx/group/jshj");
            fpxx.bz = fpcx.GetValue("fpxx/group/bz");
            fpxx.skr = fpcx.GetValue("fpxx/group/skr");
            fpxx.fhr = fpcx.GetValue("fpxx/group/fhr");
            fpxx.kpr = fpcx.GetValue("fpxx/group/kpr");
            fpxx.jmbbh = fpcx.GetValue("fpxx/group/jmbbh");
            fpxx.zyspmc = fpcx.GetValue("fpxx/group/zyspmc");
            fpxx.zyspsm = fpcx.GetValue("fpxx/group/spsm");
            #endregion

            #region 清单
            // The detail list is read only when qdbz is exactly "1"; otherwise this method does
            // not assign Qdxx.
            if (fpcx.GetValue("fpxx/group/qdbz") == "1")
            {
                fpxx.Qdxx = new List<Dictionary<SPXX, string>>();
                spNode = fpcx.GetNode("fpxx/group/qdxm");
                // The detail items are read with the same count-and-position rule as the line
                // items, but from qdxm into Qdxx, and XH starts again at 1.
                spNum = int.Parse(spNode.Attributes["count"].Value);
                for (int i = 0; i < spNum; i++)
                {
                    Dictionary<SPXX, string> node = new Dictionary<SPXX, string>();
                    node[SPXX.XH] = (i + 1).ToString();
                    node[SPXX.FPHXZ] = spNode.ChildNodes[i].SelectSingleNode("fphxz").InnerText;
                    node[SPXX.SPMC] = spNode.ChildNodes[i].SelectSingleNode("spmc").InnerText;
                    node[SPXX.SPSM] = spNode.ChildNodes[i].SelectSingleNode("spsm").InnerText;
                    node[SPXX.GGXH] = spNode.ChildNodes[i].SelectSingleNode("ggxh").InnerText;
                    node[SPXX.JLDW] = spNode.ChildNodes[i].SelectSingleNode("dw").InnerText;
                    node[SPXX.SL] = spNode.ChildNodes[i].SelectSingleNode("spsl").InnerText;
                    node[SPXX.DJ] = spNode.ChildNodes[i].SelectSingleNode("dj").InnerText;
                    node[SPXX.JE] = spNode.ChildNodes[i].SelectSingleNode("je").InnerText;
                    node[SPXX.SLV] = spNode.ChildNodes[i].SelectSingleNode("sl").InnerText;
                    if (node[SPXX.SLV].EndsWith("%"))
                    {
                        node[SPXX.SLV] = (double.Parse(node[SPXX.SLV].TrimEnd('%')) / 100).ToString();
                    }
                    node[SPXX.SE] = spNode.ChildNodes[i].SelectSingleNode("se").InnerText;
                    node[SPXX.HSJBZ] = spNode.ChildNodes[i].SelectSingleNode("hsbz").InnerText;
                    node[SPXX.FLBM] = spNode.ChildNodes[i].SelectSingleNode("spbm").InnerText;
                    node[SPXX.SPBH] = spNode.ChildNodes[i].SelectSingleNode("zxbm").InnerText;
                    node[SPXX.XSYH] = spNode.ChildNodes[i].SelectSingleNode("yhzcbs").InnerText;
                    node[SPXX.LSLVBS] = spNode.ChildNodes[i].SelectSingleNode("slbs").InnerText;
                    node[SPXX.YHSM] = spNode.ChildNodes[i].SelectSingleNode("zzstsgl").InnerText;
                    fpxx.Qdxx.Add(node);
                }
            }
            #endregion
            fpxx.ssyf = fpcx.GetValue("fpxx/group/ssyf");//卷式发票增加返回字段
            fpxx.kpjh = fpcx.GetValue("fpxx/group/kpjh");//卷式发票增加返回字段
            fpxx.blueFpdm = fpcx.GetValue("fpxx/group/yfpdm");
            fpxx.blueFphm = fpcx.GetValue("fpxx/group/yfphm");
            fpxx.zfsj = fpcx.GetValue("fpxx/group/zfrq");
            fpxx.zfr = fpcx.GetValue("fpxx/group/zfr");
            fpxx.qmcs = fpcx.GetValue("fpxx/group/qmcs");
            fpxx.qmz = fpcx.GetValue("fpxx/group/qmz");
            fpxx.ykfsje = fpcx.GetValue("fpxx/group/ykfsje");

            return fpxx;
        }
    }
}
