using EftUpdateAgent.Vo;

namespace EftUpdateAgent
{
    /// <summary>
    /// 下载进度变化的处理委托
    /// </summary>
    internal delegate void DownloadProgressChangedHandler(DownloadStatus status);
}
