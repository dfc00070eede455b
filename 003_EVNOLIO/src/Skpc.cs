/*
 * Builds a request XML document, hands it to the native OperateDisk export, parses the reply, and
 * retries failed replies before throwing. The call order is fixed: create a Skpc with a business
 * id and comment, add inputs with AddNode (plus AddChild or AddAttribute under them), call
 * Operate, and only then read outputs with GetNode or GetValue, because those read the reply that
 * Operate stores. OperateEventArgs carries the code, message and exception of a final failure to
 * handlers of the static SkpcOperateFailed event, which every Skpc instance shares.
 */
using System;
using System.Runtime.InteropServices ;
using System.Xml;
using System.IO;
using System.Text;

namespace EVNOLIO
{
    public class OperateEventArgs : EventArgs
    {
        public string ErrCode { get; set; }

        public string ErrMessage { get; set; }

        public Exception ExceptionInfo { get; set; }

        OperateEventArgs() : base() 
        {
            this.ErrCode=string.Empty;
            this.ErrMessage=string.Empty;
            this.ExceptionInfo = null;

        }

        /// <summary>
        /// The constructor is private, so code outside this class can create instances only through
        /// MakeArgs.
        /// </summary>
        public static OperateEventArgs MakeArgs(string errcode,string errmessage,Exception e)
        {
            OperateEventArgs retArgs = new OperateEventArgs();
            retArgs.ErrCode = errcode;
            retArgs.ErrMessage = errmessage;
            retArgs.ExceptionInfo = e;
            return retArgs;
        }
    }

    internal class Skpc
    {
        private static OperateEventHandler _skpcOperateFailed;

        [DllImport("NISEC_SKPC.dll", EntryPoint = "OperateDisk")]
        private static extern int OperateDisk(string xml, byte[] retXml);

        XmlDocument _doc;
        XmlDocument _retDoc;


        /// <summary>
        /// The event is static, so a handler added once hears final failures from every Skpc
        /// instance. add and remove fold handlers into the one shared delegate field.
        /// </summary>
        public static event OperateEventHandler SkpcOperateFailed
        {
            add { _skpcOperateFailed = (OperateEventHandler)Delegate.Combine(_skpcOperateFailed, value); }
            remove { _skpcOperateFailed = (OperateEventHandler)Delegate.Remove(_skpcOperateFailed, value); }
        }
        
        /// <summary>
        /// Reads the reply just stored in _retDoc; times is the number of retries already made. A
        /// message containing that DiskErr text allows 100 retries, the two listed codes (compared
        /// in upper case) allow none, and any other failure allows 20. Example: the first failure
        /// passes 0, so with a plain error the 21st failed attempt passes 20 and gets false.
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
        /// Builds business (with id and comment), then body (with yylxdm "1"), then input, under a
        /// gbk declaration. AddNode looks up that input path.
        /// </summary>
        internal Skpc(string id, string comment)
        {
            _doc = new XmlDocument();
            _doc.AppendChild(_doc.CreateXmlDeclaration("1.0", "gbk", null));
            XmlElement business = _doc.CreateElement("business");
            business.Attributes.Append(_doc.CreateAttribute("id")).Value = id;
            business.Attributes.Append(_doc.CreateAttribute("comment")).Value = comment;
            _doc.AppendChild(business);
            XmlElement body = _doc.CreateElement("body");
            body.Attributes.Append(_doc.CreateAttribute("yylxdm")).Value = "1";
            business.AppendChild(body);
            XmlElement input = _doc.CreateElement("input");
            body.AppendChild(input);
        }

        /// <summary>
        /// Appends to the single input element in call order; calling it twice with the same name
        /// gives two elements.
        /// </summary>
        internal XmlNode AddNode(string name, string value)
        {
            XmlNode input = _doc.SelectSingleNode("business/body/input");
            XmlNode node = input.AppendChild(_doc.CreateElement(name));
            node.InnerText = value;
            return node;
        }

        /// <summary>
        /// Nests an element under any node, for example one returned by AddNode, when an input
        /// needs inner structure.
        /// </summary>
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

        /// <summary>
        /// Passing false for triggerOperateFailed keeps handlers from running, but the final
        /// exception is still thrown.
        /// </summary>
        internal void Operate(bool triggerOperateFailed = true)
        {
            int retryTimes = 0;
            while(true)
            {
                // Allocates a new 4,194,304-byte buffer on each attempt for the native reply. The
                // whole buffer is decoded as GBK, and the trailing NUL characters are then
                // trimmed.
                byte[] rt = new byte[4194304];
                int r = OperateDisk(_doc.InnerXml, rt);
                string ret= Encoding.GetEncoding("GBK").GetString(rt).TrimEnd('\0');
                _retDoc = new XmlDocument();
                _retDoc.LoadXml(ret);
                XmlNode retcodeNode = _retDoc.SelectSingleNode("business/body/output/returncode");
                if (retcodeNode == null)
                {
                    throw new Exception("找不到returncode节点");
                }

                // Success requires the trimmed code to parse as an int equal to 0. So "0" and "00"
                // succeed, while "0000000A" does not parse and counts as a failure.
                if (!(int.TryParse(retcodeNode.InnerText.Trim(), out r) && r == 0))
                {
                    XmlNode retmsgNode = _retDoc.SelectSingleNode("business/body/output/returnmsg");
                    // The post-increment hands canRetry the count from before this failure, then
                    // raises the count for the log line.
                    if (canRetry(retryTimes++))
                    {
                        string msg = string.Format("{0}----retCode:{1},retmsg:{2},retry times:{3}\r\n",
                         DateTime.Now.ToString("yyyyMMdd HH:mm:ss"),
                             retcodeNode.InnerText,
                        retmsgNode.InnerText,
                          retryTimes);
                        // The path is relative, so the file lands under the process working
                        // directory, and AppendAllText throws if the log folder is missing. After
                        // logging, it waits 300 ms and resends the same _doc.
                        File.AppendAllText("log\\soltanor_skpc.txt", msg);
                        System.Threading.Thread.Sleep(300);
                        continue;
                    }
                    else
                    {
                        // The raw message and the trimmed code go into Data under BusinessMsg and
                        // BusinessCode. Handlers see the same exception through ExceptionInfo
                        // before it is thrown.
                        Exception retException = new Exception(retmsgNode.InnerText);
                        retException.Data["BusinessMsg"] = retmsgNode.InnerText;
                        retException.Data["BusinessCode"] = retcodeNode.InnerText.Trim();
                        if (triggerOperateFailed && _skpcOperateFailed != null)
                        {
                            OperateEventArgs e = OperateEventArgs.MakeArgs(retcodeNode.InnerText.Trim(), retmsgNode.InnerText, retException);
                            _skpcOperateFailed(this, e);
                        }
                        throw retException;
                    }
                }
                else { break; }
            }
        }

        /// <summary>
        /// Reads only the last reply, so it works only after Operate; it returns null when the
        /// output has no such element, and GetValue then fails on InnerText.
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
