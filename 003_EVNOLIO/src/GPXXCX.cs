/*
 * Sends a GPXXCX query built from five caller values and turns the response into a new GPXXCX
 * instance. Five scalar fields come from GetValue, and each group under the fpdxx node becomes one
 * dictionary.
 */
namespace EVNOLIO
{
    using System.Collections.Generic;

    internal class GPXXCX
    {
        internal string fplxdm;
        internal string fplgbw;
        internal string dqfpdm;
        internal string dqfphm;
        internal string zsyfs;
        /// <summary>
        /// Holds one entry per fpdxx group, each keyed by the seven child element names copied in
        /// the loop below.
        /// </summary>
        internal List<Dictionary<string, string>> fpdxx = new List<Dictionary<string, string>>();

        internal static GPXXCX Operate(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm)
        {
            Skpc skpc = new Skpc("GPXXCX", "购票信息查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("keypwd", certPassword);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.Operate(true);

            GPXXCX gpxxcx = new GPXXCX();
            gpxxcx.fplxdm = skpc.GetValue("fplxdm");
            gpxxcx.fplgbw = skpc.GetValue("fplgbw");
            gpxxcx.dqfpdm = skpc.GetValue("dqfpdm");
            gpxxcx.dqfphm = skpc.GetValue("dqfphm");
            gpxxcx.zsyfs = skpc.GetValue("zsyfs");
            System.Xml.XmlNode node = skpc.GetNode("fpdxx");
            // The loop runs to the count attribute, not list.Count. If count exceeds the group
            // nodes present, list[i] is null and the next access throws; groups beyond count are
            // ignored. A non-integer count makes int.Parse throw.
            int count = int.Parse(node.Attributes["count"].Value);
            System.Xml.XmlNodeList list = node.SelectNodes("group");
            for (int i = 0; i < count; i++)
            {
                System.Xml.XmlNode group = list[i];
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // Each child element must exist, because a missing one makes SelectSingleNode
                // return null and the InnerText access throw.
                dictionary["fpdm"] = group.SelectSingleNode("fpdm").InnerText;
                dictionary["qshm"] = group.SelectSingleNode("qshm").InnerText;
                dictionary["zzhm"] = group.SelectSingleNode("zzhm").InnerText;
                dictionary["fpfs"] = group.SelectSingleNode("fpfs").InnerText;
                dictionary["syfs"] = group.SelectSingleNode("syfs").InnerText;
                dictionary["lgrq"] = group.SelectSingleNode("lgrq").InnerText;
                dictionary["lgry"] = group.SelectSingleNode("lgry").InnerText;
                gpxxcx.fpdxx.Add(dictionary);
            }
            return gpxxcx;
        }
    }
}
