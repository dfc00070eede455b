/*
 * Parses an XML document into two header values and a list of groups, where each group is a
 * name-to-value dictionary. Load must run before the fields are read, and calling it again
 * replaces all three fields.
 */
using System.Xml;
using System.Collections.Generic;

namespace EVNOLIO
{
    //每组为一票
    class UploadState
    {
        internal string skpbh;
        internal string nsrsbh;
        internal List<Dictionary<string, string>> groupList;

        internal void Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            //全局标签
            XmlNode body = doc.SelectSingleNode("business/body");
            // Reads the attribute skph into skpbh. If either attribute is missing, the indexer
            // returns null and reading Value throws.
            this.skpbh = body.Attributes["skph"].Value;
            this.nsrsbh = body.Attributes["nsrsbh"].Value;
            //组标签
            XmlNodeList listGroup = doc.SelectNodes("business/body/group");
            this.groupList = new List<Dictionary<string, string>>();
            foreach (XmlNode nodeGroup in listGroup)
            {
                XmlNodeList listValue = nodeGroup.SelectNodes("data");
                Dictionary<string, string> dicValue = new Dictionary<string, string>();
                foreach (XmlNode nodeValue in listValue)
                {
                    string name = nodeValue.Attributes["name"].Value;
                    string value = nodeValue.Attributes["value"].Value;
                    // Add throws ArgumentException when one group repeats a name. The same name in
                    // different groups is allowed, because each group gets its own dictionary.
                    dicValue.Add(name, value);
                }
                groupList.Add(dicValue);
            }
        }
        //发票类型代码 fplxdm
        //发票代码 fpdm
        //单张发票起始号码 qshm
        //最后发票号码 zzhm
        //发票份数 fpfs
        //剩余份数 syfs
        //发票领购日期 lgrq
        //发票领购人员 lgry
    }



}
