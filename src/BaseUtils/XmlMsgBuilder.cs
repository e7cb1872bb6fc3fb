/*
 * Starts a client request message with its handler, method and session id. The caller appends the
 * body and the closing ClientMsg tag, and must pass values that need no XML escaping, since they
 * are inserted as raw text.
 */
using System.Text;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 客户端请求报文
    /// </summary>
    public static class XmlMsgBuilder
    {
        /// <summary>
        /// 报文头：XML 声明及未闭合的 ClientMsg，含处理类、方法与会话标识
        /// </summary>
        public static StringBuilder getXmlHead(string handler, string method, string sessionId)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            xml.Append("<ClientMsg>");
            xml.Append("<Handler>" + handler + "</Handler>");
            xml.Append("<Method>" + method + "</Method>");
            xml.Append("<SessionId>" + sessionId + "</SessionId>");
            return xml;
        }
    }
}
