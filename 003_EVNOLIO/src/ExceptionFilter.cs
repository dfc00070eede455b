/*
 * Sorts exceptions by message text into restart, reinvoice or neither, using two phrase lists read
 * from an XML file. CreateInstance builds one shared instance under a lock and loads
 * config\SpecialException.xml from the executing assembly's folder. Filter then throws
 * NeedRestartException, NeedReinvoiceException or the exception it was given. The lists are read
 * only once per process, so later edits to the file take effect only when the process starts
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;


namespace EVNOLIO
{
    class ExceptionFilter
    {
        /// <summary>
        /// volatile works with the double-checked test in CreateInstance, so a thread reading
        /// outside the lock sees only a fully loaded instance.
        /// </summary>
        static volatile ExceptionFilter _instance;//对象实例

        static readonly object padlock = new object();//锁

        List<string> _knownRestartExceptionMessages;

        List<string> _knownReinvoiceExceptionMessages;

        ExceptionFilter()
        { }

        void loadConfig()
        {
            // Resolved against the assembly's folder, not the working directory. If the file is
            // missing or malformed, XmlDocument.Load throws, and that exception escapes
            // CreateInstance.
            string configFilePath = Path.Combine( Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"config\\SpecialException.xml");
            XmlDocument configFile = new XmlDocument();
            configFile.Load(configFilePath);
            XmlNodeList nodeList = configFile.SelectNodes("SpecialException/NeedRestartException/Message");
            _knownRestartExceptionMessages = new List<string>();
            foreach (XmlNode node in nodeList)
            {
                // Trimmed so that whitespace around each Message text is ignored. An empty Message
                // element matches every exception, because Contains("") is true.
                _knownRestartExceptionMessages.Add(node.InnerText.Trim());
            }

            nodeList = configFile.SelectNodes("SpecialException/NeedReinvoiceException/Message");
            _knownReinvoiceExceptionMessages = new List<string>();
            foreach (XmlNode node in nodeList)
            {
                _knownReinvoiceExceptionMessages.Add(node.InnerText.Trim());
            }
        }

        bool isNeedReinvoiceException(Exception ex)
        {
            foreach (var msg in _knownReinvoiceExceptionMessages)
            {
                // This is a case-sensitive substring test. For example, an entry "timeout" matches
                // "read timeout on port" but not "Timeout".
                if (ex.Message.Contains(msg))
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// Filter tests this list first, so a message that matches both lists becomes a
        /// NeedRestartException.
        /// </summary>
        bool isNeedRestartException(Exception ex)
        {
            foreach (var msg in _knownRestartExceptionMessages)
            {
                if (ex.Message.Contains(msg))
                    return true;
            }
            return false;
        }
        


        internal static ExceptionFilter CreateInstance()
        {
            if (_instance == null)
            {
                lock (padlock)
                {
                    if (_instance == null)
                    {
                        // Published only once its lists are loaded; if loading throws, the next call tries again.
                        ExceptionFilter instance = new ExceptionFilter();
                        instance.loadConfig();
                        _instance = instance;
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Always throws: a NeedRestartException on a restart match, else a NeedReinvoiceException
        /// on a reinvoice match, otherwise the original exception.
        /// </summary>
        internal void Filter(Exception ex)
        {
            if (isNeedRestartException(ex))
            {
                throw new NeedRestartException(ex.Message);
            }
            else if (isNeedReinvoiceException(ex))
            {
                throw new NeedReinvoiceException(ex.Message);
            }
            else
            {
                throw ex;
            }
        }
    }
}
