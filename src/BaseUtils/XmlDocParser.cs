/*
 * Parses XML text into an XmlDocument without throwing. On malformed text the error message goes
 * to the console, success() stays false and getDoc() returns the empty document, so callers must
 * check success() before trusting the result.
 */
using System;
using System.Xml;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// XML 文本解析
    /// </summary>
    public class XmlDocParser
    {
        #region Private Variables

        private XmlDocument _doc = new XmlDocument();
        private bool _success = false;

        #endregion

        public XmlDocParser(string xml)
        {
            try
            {
                _doc.LoadXml(xml);
                _success = true;
            }
            catch (XmlException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 是否解析成功
        /// </summary>
        public bool success()
        {
            return _success;
        }

        public XmlDocument getDoc()
        {
            return _doc;
        }
    }
}
