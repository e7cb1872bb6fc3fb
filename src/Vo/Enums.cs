namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 运行模式
    /// </summary>
    public enum RunModels
    {
        Official,
        Private,
        Internal
    }

    /// <summary>
    /// 安装类型
    /// </summary>
    public enum SetupTypes
    {
        Setup,
        Update
    }

    /// <summary>
    /// 服务器连通类型
    /// </summary>
    public enum ServerLinkTypes
    {
        Both
    }

    /// <summary>
    /// 后台任务类型
    /// </summary>
    public enum BackWorkTypes
    {
        Download
    }
}
