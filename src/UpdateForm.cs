/*
 * Shows a small fixed dialog whose label and progress bar follow the status reports of a
 * DownloadController, and starts that controller once the window is first shown. If the install
 * folder cannot be created, it reports the failure and closes, which ends Application.Run and so
 * the program.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EftUpdateAgent.BaseUtils;
using EftUpdateAgent.Vo;

namespace EftUpdateAgent
{
    /// <summary>
    /// 更新进度窗口：显示 DownloadController 报告的进度
    /// </summary>
    internal class UpdateForm : Form
    {
        #region private variable

        private Label _statusLabel = new Label();
        private ProgressBar _progressBar = new ProgressBar();
        private DownloadController _downloadController;

        #endregion

        #region ".Constructor"
        /// <summary>
        /// 构造函数
        /// </summary>
        public UpdateForm(DownloadController downloadController)
        {
            _downloadController = downloadController;
            _downloadController.ProgressChanged += new DownloadProgressChangedHandler(DownloadController_ProgressChanged);

            Text = CFileOper.GetResValueByName<string>("SoftWareChineseName");
            ClientSize = new Size(400, 70);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            _statusLabel.SetBounds(12, 10, 376, 20);
            _progressBar.SetBounds(12, 36, 376, 22);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
            Shown += new EventHandler(UpdateForm_Shown);
        }
        #endregion

        /// <summary>
        /// Sets the controls directly, so the event must arrive on the window's thread. Progress
        /// must lie between 0 and 100, the bar's default range, or setting Value throws.
        /// </summary>
        private void DownloadController_ProgressChanged(DownloadStatus status)
        {
            _statusLabel.Text = status.Message;
            _progressBar.Value = status.Progress;
        }

        /// <summary>
        /// 窗口显示后在界面线程上开始下载
        /// </summary>
        private void UpdateForm_Shown(object sender, EventArgs e)
        {
            string tempDir = string.Empty;
            // CreateDir also yields the temporary folder through tempDir, which Download then
            // receives along with the install folder.
            if (!DownloadController.CreateDir(SetupController.SetupFolder, ref tempDir))
            {
                MessageBox.Show("未能创建安装目录：" + SetupController.SetupFolder, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            _downloadController.Download(SetupController.SetupFolder, tempDir);
        }
    }
}
