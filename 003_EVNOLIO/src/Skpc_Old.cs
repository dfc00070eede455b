/*
 * Runs the same build, send, retry and read cycle as Skpc, but through the yyskpc.dll exports. The
 * differences are these: the request gets a verify element next to body, SetVerifyFlagX(0) runs
 * before every attempt, and the reply arrives as a pointer read as a UTF-16 string instead of a
 * GBK buffer. Also, success needs the code text to be exactly "0", retries wait 1000 ms and log to
 * their own file, and a final failure always reaches SkpcOperateFailed handlers. Its event field
 * is separate from the one in Skpc.
 */
using System;
using System.Runtime.InteropServices ;
using System.Xml;
using System.IO;
using System.Threading;

namespace EVNOLIO
{
    internal class Skpc_Old
    {
        private static OperateEventHandler _skpcOperateFailed;

        /// <summary>
        /// Declared internal, so other classes can call it too; Operate sets it to 0 before each
        /// attempt.
        /// </summary>
        [DllImport("yyskpc.dll", EntryPoint = "SetVerifyFlagX")]
        internal static extern int SetVerifyFlagX(int flag);
        [DllImport("yyskpc.dll", EntryPoint = "OperateDiskF")]
        private static extern IntPtr OperateDiskF(string xml);

        XmlDocument _doc;
        XmlDocument _retDoc;


        /// <summary>
        /// This is a separate static event: handlers on Skpc.SkpcOperateFailed never hear this
        /// class's failures, and handlers here never hear Skpc's.
        /// </summary>
        public static event OperateEventHandler SkpcOperateFailed
        {
            add { _skpcOperateFailed = (OperateEventHandler)Delegate.Combine(_skpcOperateFailed, value); }
            remove { _skpcOperateFailed = (OperateEventHandler)Delegate.Remove(_skpcOperateFailed, value); }
        }

        /// <summary>
        /// Uses the same limits as Skpc.canRetry: 100 retries for the DiskErr text, none for the
        /// two codes, and 20 otherwise. Here each retry costs a second, so a plain error takes
        /// about 20 s of waits before it throws.
        /// </summary>
        bool canRetry(int times)
        {
            var retCode = _retDoc.SelectSingleNode("business/body/output/returncode").InnerText.ToUpper();
            var retMsg = _retDoc.SelectSingleNode("business/body/output/returnmsg").InnerText;

            if (retMsg.Contains("DiskErr:09c000"))
            {
                return times < 100;
            }

            if (retCode == "0000000A" || retCode == "00000006")
            {
                return false;
            }

            return times < 20;
        }

        /// <summary>
        /// verify is appended to business after body, so the request holds business, then body,
        /// then input, plus a verify element directly under business.
        /// </summary>
        internal Skpc_Old(string id, string comment, string verify)
        {
            _doc = new XmlDocument();
            _doc.AppendChild( _doc.CreateXmlDeclaration("1.0","gbk",null) );
            XmlElement business = _doc.CreateElement("business");
            business.Attributes.Append( _doc.CreateAttribute("id")).Value = id;
            business.Attributes.Append(_doc.CreateAttribute("comment")).Value = comment;
            _doc.AppendChild( business );
            XmlElement body = _doc.CreateElement("body");
            body.Attributes.Append(_doc.CreateAttribute("yylxdm")).Value = "1";
            business.AppendChild(body);
            XmlElement input = _doc.CreateElement("input");
            body.AppendChild( input );
            business.AppendChild( _doc.CreateElement( "verify") ).InnerText = verify;
        }

        internal XmlNode AddNode(string name, string value)
        {
            XmlNode input = _doc.SelectSingleNode( "business/body/input");
            XmlNode node = input.AppendChild( _doc.CreateElement(name) );
            node.InnerText = value;
            return node;
        }

        internal XmlNode AddChild(XmlNode node,string name, string value)
        {
            XmlNode newNode = node.AppendChild( _doc.CreateElement(name) );
            newNode.InnerText = value;
            return newNode;
        }

        internal void AddAttribute(XmlNode node,string name,string value)
        {
            node.Attributes.Append( _doc.CreateAttribute(name)).Value =value;
        }

        internal void Operate()
        {
            int retryTimes = 0;
            while (true)
            {
                SetVerifyFlagX(0);
                // The native call returns a pointer, which is read as a NUL-terminated UTF-16
                // string before parsing.
                string ret = Marshal.PtrToStringUni(OperateDiskF(_doc.InnerXml));
                _retDoc = new XmlDocument();
                _retDoc.LoadXml(ret);
                XmlNode retcodeNode = _retDoc.SelectSingleNode("business/body/output/returncode");
                if (retcodeNode == null)
                {
                    throw new Exception("找不到returncode节点");
                }

                // This is an exact, untrimmed text comparison, so " 0" and "00" count as failures
                // here, unlike in Skpc.
                if (retcodeNode.InnerText != "0")
                {
                    XmlNode retmsgNode = _retDoc.SelectSingleNode("business/body/output/returnmsg");
                    // The first failure passes 0 to canRetry. Each allowed retry is logged, waits
                    // a second, and resends the same _doc.
                    if (canRetry(retryTimes++))
                    {
                        string msg = string.Format("{0}----retCode:{1},retmsg:{2},retry time:{3}\r\n",
                            DateTime.Now.ToString("yyyyMMdd HH:mm:ss"),
                            retcodeNode.InnerText,
                            retmsgNode.InnerText,
                            retryTimes);
                        File.AppendAllText( "log\\soltanor_skpc_old.txt",msg);
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    else
                    {
                        Exception retException = new Exception(retmsgNode.InnerText);
                        retException.Data["BusinessMsg"] = retmsgNode.InnerText;
                        retException.Data["BusinessCode"] = retcodeNode.InnerText.Trim();
                        // There is no triggerOperateFailed switch here, so any attached handlers
                        // always run before the throw.
                        if (_skpcOperateFailed != null)
                        {
                            OperateEventArgs e = OperateEventArgs.MakeArgs(retcodeNode.InnerText.Trim(),retmsgNode.InnerText,retException);
                            _skpcOperateFailed(this, e);
                        }
                        throw retException;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads from the last reply; before any Operate call, _retDoc is still null.
        /// </summary>
        internal XmlNode GetNode(string name)
        {
            return _retDoc.SelectSingleNode( "business/body/output/"+name);
        }

        internal string GetValue(string name)
        {
            return GetNode(name).InnerText ;
        }
    }
}
