/*
 * Holds process-wide setup state. Program fills it from the arguments, and the window, HttpUtil
 * and the shortcut code read it afterwards. It also writes the desktop shortcut to the installed
 * program.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EftUpdateAgent.BaseUtils;

namespace EftUpdateAgent
{
    /// <summary>
    /// 安装设置：安装目录、是否自动运行及桌面快捷方式
    /// </summary>
    internal static class SetupController
    {
        #region private variable

        /// <summary>
        /// Defaults to Application.StartupPath, so without a folder argument the agent installs
        /// into, and reads its config from, its own directory.
        /// </summary>
        private static string _setupFolder = Application.StartupPath;
        private static bool _autoRun = false;

        #endregion

        #region public variable

        /// <summary>
        /// 安装目录，默认为 Update.exe 所在目录
        /// </summary>
        internal static string SetupFolder
        {
            get { return _setupFolder; }
            set { _setupFolder = value; }
        }

        /// <summary>
        /// 安装完成后是否启动软件
        /// </summary>
        internal static bool AutoRun
        {
            get { return _autoRun; }
            set { _autoRun = value; }
        }

        #endregion

        /// <summary>
        /// 创建桌面快捷方式，指向安装目录下的软件启动程序
        /// </summary>
        internal static void CreateShortcut()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // CreateDirectory does nothing when the folder exists. An existing .lnk of the same
            // name is overwritten, since Shortcut.Save uses File.Create.
            Directory.CreateDirectory(desktop);
            Shortcut shortcut = new Shortcut();
            shortcut.Path = Path.Combine(SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");
            shortcut.Save(Path.Combine(desktop, CFileOper.GetResValueByName<string>("SoftWareShortcutName") + ".lnk"));
        }
    }
}
