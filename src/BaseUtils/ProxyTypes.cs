namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 网络连接方式
    /// </summary>
    public enum ProxyTypes
    {
        /// <summary>
        /// 直接连接
        /// </summary>
        None,
        /// <summary>
        /// 系统默认代理
        /// </summary>
        Default,
        /// <summary>
        /// ENetProxy 所设代理
        /// </summary>
        Custom
    }
}
