/*
 * Reads and writes single values in a device's Config.xml, found under data.Directory in a folder
 * named NSRSBH.SKPBH. Each value sits in a "value" attribute on a child of the document's first
 * node and is stored as Base64 of UTF-16 text. Both methods log and swallow any failure.
 */
using System;
using System.IO;
using System.Xml;
using peldavik.windows.dzfp.Common;

namespace peldavik.windows.dzfp.BillingAssistant
{
    class HXConfig
    {
        public static String Get(DeviceInfoData data, String key)
        {
            // Stays empty when the file, node or attribute is missing or the text is not valid
            // Base64, so callers cannot tell a failure from an empty value.
            String ret = "";
            try
            {
                string cfgFile = $@"{data.Directory}\{data.NSRSBH}.{data.SKPBH}\Config\Common\Config.xml";
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps Load from fetching external DTDs or entities named in the
                // file.
                doc.XmlResolver = null;
                doc.Load(cfgFile);
                string ret_val = doc.FirstChild.SelectSingleNode(key).Attributes["value"].Value;
                ret = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(ret_val));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("HXConfig.Get:" + ex.Message + " StackTrace:" + ex.StackTrace
                                                    + " InnerException:" + ex.InnerException);
            }

            return ret;
        }

        /// <summary>
        /// 设置Config.xml的值
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void Set(DeviceInfoData data, String key, String value)
        {
            try
            {
                string cfgFile = $@"{data.Directory}\{data.NSRSBH}.{data.SKPBH}\Config\Common\Config.xml";
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(cfgFile);
                // key is used as an XPath relative to the first node, so a plain name finds a
                // direct child; a missing node gets a new element of that name, which requires key
                // to be a valid element name.
                XmlElement x = (XmlElement)doc.FirstChild.SelectSingleNode(key);
                if (x != null)
                {
                    x.SetAttribute("value", Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(value)));
                }
                else
                {
                    XmlElement e = doc.CreateElement(key);
                    e.SetAttribute("value", Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(value)));
                    doc.FirstChild.AppendChild(e);
                }
                doc.Save(cfgFile);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("HXConfig.Set:" + ex.Message + " StackTrace:" + ex.StackTrace
                                                    + " InnerException:" + ex.InnerException);
            }
        }
    }
}
