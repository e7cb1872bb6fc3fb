/*
 * Holds a server address and its priority, both as text, filled by XmlValueReader from same-named
 * child elements. The priority is not converted to a number here.
 */
namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 服务器地址与优先级（File_Host 下的 Host_Info 节点）
    /// </summary>
    public class Host_Info
    {
        #region Private Variables

        private string _hostAddress;
        private string _hostPriority;

        #endregion

        #region Public Properties

        public string Host_address
        {
            get { return _hostAddress; }
            set { _hostAddress = value; }
        }

        public string Host_priority
        {
            get { return _hostPriority; }
            set { _hostPriority = value; }
        }

        #endregion
    }
}
