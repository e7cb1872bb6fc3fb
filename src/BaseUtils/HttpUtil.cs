/*
 * Carries the agent's HTTP traffic: it posts XML request messages to an update server, reads the
 * ServerMsg answer into a CBaseResponseResult, and downloads files to disk. Every request is built
 * by CreateRequest, which applies the proxy held in the shared static _proxy.
 * DifferentiateProxyType must run before the first request for the proxy setting to take effect,
 * and each later call replaces it. The two default server addresses are read once from appSettings
 * when the class is first used, and are null when the keys are absent.
 */
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using EftUpdateAgent.Vo;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 与更新服务器、文件服务器的 HTTP 通讯。
    /// 更新服务器的应答：&lt;ServerMsg&gt;&lt;Code&gt;0&lt;/Code&gt;&lt;Message&gt;文件列表 XML&lt;/Message&gt;&lt;/ServerMsg&gt;
    /// </summary>
    internal static class HttpUtil
    {
        #region public variable

        /// <summary>
        /// 默认更新服务器（App.config：DefaultServer）
        /// </summary>
        public static readonly string DEFAULT_SERVER = ConfigurationManager.AppSettings["DefaultServer"];

        /// <summary>
        /// 默认文件服务器（App.config：DefaultFileServer）
        /// </summary>
        public static readonly string DEFAULT_FILE_SERVER = ConfigurationManager.AppSettings["DefaultFileServer"];

        #endregion

        #region private variable

        /// <summary>
        /// Null means a direct connection, since HttpWebRequest.Proxy set to null bypasses any
        /// proxy. It stays null when no config file exists or the type is None.
        /// </summary>
        private static IWebProxy _proxy = null;

        #endregion

        /// <summary>
        /// 按安装目录下的 config\ProxyConfig.xml 确定此后各请求的连接方式：直连、系统默认代理或所设代理
        /// </summary>
        public static void DifferentiateProxyType()
        {
            // Reset first, so a removed config file or a None setting falls back to a direct
            // connection rather than keeping an earlier proxy.
            _proxy = null;
            string proxyConfigFile = Path.Combine(SetupController.SetupFolder, "config\\ProxyConfig.xml");
            if (!File.Exists(proxyConfigFile))
            {
                return;
            }
            ENetProxy netProxy;
            using (FileStream stream = File.OpenRead(proxyConfigFile))
            {
                netProxy = (ENetProxy)new XmlSerializer(typeof(ENetProxy)).Deserialize(stream);
            }
            if (netProxy.ProxyType == ProxyTypes.Default)
            {
                _proxy = WebRequest.GetSystemWebProxy();
            }
            else if (netProxy.ProxyType == ProxyTypes.Custom)
            {
                _proxy = netProxy.HttpProxy;
            }
        }

        /// <summary>
        /// POST 请求报文，读取服务器应答；连不上或 HTTP 错误时抛出异常
        /// </summary>
        public static CBaseResponseResult HttpPostResultBase(string url, string data, Encoding encoding)
        {
            HttpWebRequest request = CreateRequest(url, 0);
            request.Method = "POST";
            // The same encoding names the charset here, encodes the body and decodes the answer
            // below, whatever charset the server declares.
            request.ContentType = "text/xml; charset=" + encoding.WebName;
            byte[] body = encoding.GetBytes(data);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                XmlDocParser parser = new XmlDocParser(reader.ReadToEnd());
                // The first ServerMsg element anywhere in the answer is taken. Text that does not
                // parse, or has no ServerMsg, yields an empty list, so indexing [0] throws.
                return XmlValueReader.fetchObject(parser.getDoc(), new CBaseResponseResult(), null, "ServerMsg")[0] as CBaseResponseResult;
            }
        }

        /// <summary>
        /// 下载文件，timeout 为毫秒，0 为默认；任何失败都抛出异常
        /// </summary>
        public static void DownloadFile(string url, string saveFile, int timeout)
        {
            using (WebResponse response = CreateRequest(url, timeout).GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = File.Create(saveFile))
            {
                stream.CopyTo(file);
            }
        }

        private static HttpWebRequest CreateRequest(string url, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = _proxy;
            if (timeout > 0)
            {
                request.Timeout = timeout;
            }
            return request;
        }
    }
}
