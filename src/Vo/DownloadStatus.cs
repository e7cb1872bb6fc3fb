/*
 * Carries one immutable progress report from DownloadController to the window: a percentage shown
 * on a progress bar (so kept within 0 to 100), a message for the label, and an error that the
 * two-argument constructor leaves null.
 */
using System;

namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 下载进度：百分比、提示信息及错误
    /// </summary>
    public class DownloadStatus
    {
        #region Private Variables

        private int _progress;
        private string _message;
        private Exception _error;

        #endregion

        #region ".Constructor"

        public DownloadStatus(int progress, string message)
            : this(progress, message, null)
        {
        }

        public DownloadStatus(int progress, string message, Exception error)
        {
            _progress = progress;
            _message = message;
            _error = error;
        }

        #endregion

        #region Public Properties

        public int Progress
        {
            get { return _progress; }
        }

        public string Message
        {
            get { return _message; }
        }

        public Exception Error
        {
            get { return _error; }
        }

        #endregion
    }
}
