/*
 * Receives the Code and Message children of a ServerMsg answer through XmlValueReader, which needs
 * these exact property names and public setters. Message carries the file list as XML text.
 */
namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 服务器应答：Code 为 "0" 表示成功，Message 为应答的 XML
    /// </summary>
    public class CBaseResponseResult
    {
        #region Private Variables

        private string _code;
        private string _message;

        #endregion

        #region Public Properties

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        #endregion
    }
}
