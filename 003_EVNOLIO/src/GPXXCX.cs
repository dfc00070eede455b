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
        internal List<Dictionary<string, string>> fpdxx = new List<Dictionary<string, string>>();

        /// <summary>
        /// Queries purchased invoice stock for one invoice type and returns the device's reply as a
        /// new object.
        /// </summary>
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
            // The loop trusts the count attribute rather than the number of group nodes found; if
            // count exceeds the list length, list[i] is null and reading it throws.
            int count = int.Parse(node.Attributes["count"].Value);
            System.Xml.XmlNodeList list = node.SelectNodes("group");
            for (int i = 0; i < count; i++)
            {
                System.Xml.XmlNode node2 = list[i];
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // Each field must be present in every group, since SelectSingleNode returns null
                // for a missing child and InnerText then throws.
                dictionary["fpdm"] = node2.SelectSingleNode("fpdm").InnerText;
                dictionary["qshm"] = node2.SelectSingleNode("qshm").InnerText;
                dictionary["zzhm"] = node2.SelectSingleNode("zzhm").InnerText;
                dictionary["fpfs"] = node2.SelectSingleNode("fpfs").InnerText;
                dictionary["syfs"] = node2.SelectSingleNode("syfs").InnerText;
                dictionary["lgrq"] = node2.SelectSingleNode("lgrq").InnerText;
                dictionary["lgry"] = node2.SelectSingleNode("lgry").InnerText;
                gpxxcx.fpdxx.Add(dictionary);
            }
            return gpxxcx;
        }
    }
}
