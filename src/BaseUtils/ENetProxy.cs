/*
 * Holds proxy settings as plain strings plus a proxy type, and turns them into a WebProxy for HTTP
 * use. The type is stored but not consulted when the WebProxy is built. Clone gives a separate
 * copy whose fields can be reassigned without touching the original.
 */
using System.Net;
using System.Xml.Serialization;

namespace EftUpdateAgent.BaseUtils
{
    public class ENetProxy
    {
        #region Private Variables

        private ProxyTypes _proxyType;
        private string _ip = string.Empty;
        private string _port = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private string _domain = string.Empty;

        #endregion

        #region Public Properties

        public ProxyTypes ProxyType
        {
            get { return _proxyType; }
            set { _proxyType = value; }
        }

        public string Ip
        {
            get { return _ip; }
            set { _ip = value; }
        }

        public string Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// MemberwiseClone is enough here because every field is a string or an enum value, so
        /// reassigning a property on the copy leaves the source unchanged.
        /// </summary>
        public ENetProxy Clone()
        {
            return this.MemberwiseClone() as ENetProxy;
        }

        #endregion
        /// <summary>
        /// 获取WebProxy
        /// </summary>
        public WebProxy HttpProxy
        {
            get
            {
                // Starts from the address alone and is rebuilt with the port when Port is set;
                // int.Parse throws FormatException for text such as 80a.
                WebProxy result = new WebProxy(_ip);
                if (!string.IsNullOrEmpty(_port))
                {
                    result = new WebProxy(_ip, int.Parse(_port));
                }
                // Credentials are attached only when a user name is given, and an empty Domain
                // yields a two-part NetworkCredential.
                if (!string.IsNullOrEmpty(_userName))
                {
                    if (string.IsNullOrEmpty(_domain))
                    {
                        result.Credentials = new NetworkCredential(_userName, _password);
                    }
                    else
                    {
                        result.Credentials = new NetworkCredential(_userName, _password, _domain);
                    }
                }
                return result;
            }
        }
    }
}
