/*
 * Drives one install or update run on a BackgroundWorker. Download stores the target and temporary
 * folders and starts the worker. The worker then loads saved request servers from the encrypted
 * version config, asks the update servers for the file list, downloads the files whose name and
 * version are not in that config into a hidden temporary folder, checks MD5 codes where given,
 * copies everything into the target and writes the config back. Progress travels as DownloadStatus
 * through ProgressChanged, and the completion handler reports errors or launches the installed
 * program before exiting the application. The lists are never cleared, so reusing an instance
 * would append to earlier results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Windows.Forms;
using System.Data;
using System.Security.Cryptography;
using System.Collections;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using EftUpdateAgent.Vo;
using EftUpdateAgent.BaseUtils;
using EftUpdateAgent.ZIP;
using System.Net.NetworkInformation;

namespace EftUpdateAgent
{
    internal class DownloadController
    {
        #region private variable

        /// <summary>
        /// Sent to the server as FrameworkVersion; GetFrameworkVersion sets it to the same value
        /// again.
        /// </summary>
        private string _compileEnvironment = "4.0";
        private BackgroundWorker _bkWorker = new BackgroundWorker();
        /// <summary>
        /// Every file the server listed; SaveServerInfoToConfig records all of them as the
        /// installed versions, not just the downloaded ones.
        /// </summary>
        private List<Etax_File> _serverFiles = new List<Etax_File>();//服务器文件列表
        /// <summary>
        /// The subset of the server list that CompareVersion found missing or at another version;
        /// only these are fetched.
        /// </summary>
        private List<Etax_File> _downloadFiles = new List<Etax_File>();//本地需要下载的文件列表
        /// <summary>
        /// Server files that carry an MD5 code. After copying, each one is checked again in the
        /// target folder, including files that were not downloaded this run.
        /// </summary>
        private List<Etax_File> _compareMd5CodeFiles = new List<Etax_File>();//需要md5码核对的文件列表
        /// <summary>
        /// Tried in priority order by RoundDownloadFile. It starts with built-in hosts and gains
        /// the hosts returned by the server.
        /// </summary>
        private List<Host_Info> _downFileServer = new List<Host_Info>();//文件服务器列表
        /// <summary>
        /// Request servers read from the saved config. RoundPostData puts the default server first,
        /// and this list is what gets saved back.
        /// </summary>
        private List<Host_Info> _etaxServer = new List<Host_Info>();   //客户端请求数据服务器列表
        private RunModels _runModel = RunModels.Official;
        private SetupTypes _setupType = SetupTypes.Update;
        private BackWorkTypes _currentBackWorkType;
        /// <summary>
        /// Hidden temporary folder made by CreateDir; the worker deletes it when it finishes, on
        /// success or failure.
        /// </summary>
        private string _downloadDir = string.Empty;
        private string _targetDir = string.Empty;

        #endregion
        internal event DownloadProgressChangedHandler ProgressChanged;

        #region public variable

           
        /// <summary>
        /// Same relative path that GetBaseRunModelFromConfig reads, but rooted at the setup folder
        /// rather than the startup folder.
        /// </summary>
        private string SystemConfigFile
        {
            get
            {

                return Path.Combine(SetupController.SetupFolder, "config\\VersionConfig.xml");
            }
        }


        #endregion

        #region ".Constructor"
        /// <summary>
        /// 构造函数
        /// </summary>
        public DownloadController(SetupTypes setupType, RunModels runModel)
        {
            // When Download is called from the UI thread, ProgressChanged and RunWorkerCompleted
            // are raised back on that thread, so the MessageBox calls in them run there.
            _bkWorker.WorkerReportsProgress = true;
            _bkWorker.WorkerSupportsCancellation = false;
            _bkWorker.DoWork += new DoWorkEventHandler(DownLoadWorker_DoWork);
            _bkWorker.ProgressChanged += new ProgressChangedEventHandler(DownLoadWorker_ProgressChanged);
            _bkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DownLoadWorker_RunWorkerCompleted);

            _setupType = setupType;
            _runModel = runModel;

            // The default file server gets priority 9. In Official mode a mirror with priority 8
            // is inserted ahead of it, and because priorities compare as strings, 8 sorts first.
            Host_Info localServer = new Host_Info();
            localServer.Host_address = HttpUtil.DEFAULT_FILE_SERVER;
            localServer.Host_priority = "9";

            _downFileServer.Add(localServer);
            if (_runModel == Vo.RunModels.Official)
            {
                Host_Info calstarServer = new Host_Info();
                calstarServer.Host_address = "http://download.mirror.example/download/files";
                calstarServer.Host_priority = "8";
                _downFileServer.Insert(0,calstarServer);
            }
            GetFrameworkVersion();            
        }
        #endregion


        private void DownLoadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is cast with as, so a state of any other type reaches subscribers as null.
            if (ProgressChanged != null)
            {
                ProgressChanged(e.UserState as DownloadStatus);
            }
        }

        private void DownLoadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The branches are exclusive. An error only shows its message, a manual setup shows a
            // success box, and an auto-run setup or a successful update renames old shortcuts and
            // starts the installed program. Application.Exit runs in every case.
            if (e.Error != null)
            {
                string msg="安装失败";
                if (_setupType == SetupTypes.Update)
                {
                    msg = "更新失败";
                }
                MessageBox.Show(e.Error.Message, msg, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (_setupType == SetupTypes.Setup && !SetupController.AutoRun)
            {
                MessageBox.Show(string.Format("您已成功安装{0}。", CFileOper.GetResValueByName<string>("SoftWareChineseName")), "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (_setupType == SetupTypes.Setup && SetupController.AutoRun || _setupType == SetupTypes.Update)
            {
                RenameLinkFileName();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(SetupController.SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");
                StringBuilder arguments = new StringBuilder();
                // The arguments are 1 followed by the lowercased run model, e.g. 1 official for
                // RunModels.Official.
                arguments.Append("1 ");
                arguments.Append(_runModel.ToString().ToLower());
                psi.Arguments = arguments.ToString();
                // A missing program file only shows an error; the application still exits below.
                if (File.Exists(psi.FileName))
                {
                    Process.Start(psi);
                }
                else
                {
                    string errorMsg = string.Format("更新安装失败，未能找到软件启动程序“{0}”。", psi.FileName);
                    MessageBox.Show(errorMsg, "开启软件", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            Application.Exit();
        }

        #region "Work"
        /// <summary>
        /// 执行下载更新
        /// </summary>
        private void DownLoadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _bkWorker.ReportProgress(0, new DownloadStatus(2, "正在连接服务器"));

                HttpUtil.DifferentiateProxyType();

                // Saved servers must be loaded before the request because RoundPostData walks
                // _etaxServer. A failure in either step is reported and rethrown as a generic
                // connection error, which ends the run.
                try
                {
                    GetServerInfoFromConfig();
                    GetServerRequestInfo();
                }
                catch(Exception ex)
                {
                    _bkWorker.ReportProgress(0, new DownloadStatus(100, "未能连接到服务器，请检查网络设置。 ", ex)); 
                    throw new Exception("未能连接到服务器，请检查网络设置。");
                }

                // Progress per file is current / count * 100, with current starting at 0.2. For 4
                // files the reports are 5, 30, 55 and 80, so the bar stays below 100 during
                // downloads.
                float current = 0.2f;
                int processBar = 0;

                // With more than two files the default connection limit becomes twice the file
                // count, e.g. 10 files allow 20 connections.
                if (_downloadFiles != null && _downloadFiles.Count > 2)
                {
                   ServicePointManager.DefaultConnectionLimit = _downloadFiles.Count*2;
                }

                foreach (Etax_File etaxFile in _downloadFiles)
                {
                    processBar = (int)(current / (_downloadFiles.Count) * 100);
                    current++;
                    _bkWorker.ReportProgress(processBar, new DownloadStatus(processBar, "正在下载: " + Path.GetFileNameWithoutExtension(etaxFile.File_name)));
                    // Server names use forward slashes; they are turned into Windows separators
                    // and joined under the temporary folder.
                    string file = Path.Combine(_downloadDir, etaxFile.File_name.Replace("/", "\\"));
                    // Rejects any name that resolves outside the temporary folder, such as one
                    // climbing out with .., before a directory is created for it.
                    if (!IsPathInsideDirectory(_downloadDir, file))
                    {
                        _bkWorker.ReportProgress(99, new DownloadStatus(100, "更新出现错误"));
                        throw new Exception("更新文件路径无效：" + etaxFile.File_name);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file));                   
                    // A false result means every file server failed for this file, and that ends
                    // the whole run.
                    if (!RoundDownloadFile(etaxFile, file))
                    {
                        _bkWorker.ReportProgress(99,new DownloadStatus( 100, "更新出现错误"));
                        throw new Exception( "未能连接到软件相关文件，请检查网络是否存在问题。");
                    }
                    // For an archive, RoundDownloadFile has already extracted and deleted the zip,
                    // so the hash is taken from the extracted file with the same base name, e.g.
                    // bin\app.dll for bin/app.zip.
                    string downloadedFile = IsZipFile(file) ? FindSameNameFile(_downloadDir, etaxFile.File_name) : file;
                    // The check is skipped when no MD5 is given. Otherwise a missing file, or an
                    // empty path when no file matched, fails just as a wrong hash does.
                    if (!string.IsNullOrEmpty(etaxFile.File_md5code) && (!File.Exists(downloadedFile) || GetMD5HashFromFile(downloadedFile) != etaxFile.File_md5code))
                    {
                        _bkWorker.ReportProgress(99, new DownloadStatus(100, "更新出现错误"));
                        throw new Exception(CFileOper.GetResValueByName<string>("SoftWareChineseName") + "：" + etaxFile.File_name + "\n" + downloadedFile + "\n不是最新文件或相关文件已被外部程序修改，请重新下载安装。");
                    }
                    if (_runModel == RunModels.Internal)
                    {
                        Thread.Sleep(30);
                    }
                }

                _bkWorker.ReportProgress(99, new DownloadStatus(100, "更新文件下载完毕"));
                _bkWorker.ReportProgress(99, new DownloadStatus(100, "正在应用更新"));
                // Any exception from CopyFiles is replaced here by a message asking the user to
                // make sure the files are not in use, so the original detail is lost.
                try
                {
                    CopyFiles(_downloadDir, _targetDir);
                }
                catch (Exception)
                {
                    throw new Exception("未能成功应用更新的文件，请确定相关文件未被占用。");
                }
                // A shortcut is created only for a fresh setup, after the files are in place.
                if (_setupType == SetupTypes.Setup)
                {
                    SetupController.CreateShortcut();
                }

                string localFileMd5Code = string.Empty;
                string md5File = string.Empty;
                // Second MD5 pass over the installed files. An archive must resolve to an
                // extracted file or the run fails, while an absent plain file is skipped.
                foreach (Etax_File etaxFile in _compareMd5CodeFiles)
                {
                    if (IsZipFile(etaxFile.File_name))
                    {
                      md5File =   FindSameNameFile(_targetDir, etaxFile.File_name);
                      if (string.IsNullOrEmpty(md5File))
                      {
                          throw new Exception(CFileOper.GetResValueByName<string>("SoftWareChineseName") + "：" + etaxFile.File_name + "\n" + md5File + "文件丢失，请重新下载安装。");
                      }
                    }
                    else 
                    {
                        md5File = Path.Combine(_targetDir, etaxFile.File_name);
                    }
                    if (File.Exists(md5File))
                    {
                        localFileMd5Code = GetMD5HashFromFile(md5File);                       
                        if (localFileMd5Code != etaxFile.File_md5code)
                        {
                            throw new Exception(CFileOper.GetResValueByName<string>("SoftWareChineseName") + "：" + etaxFile.File_name + "\n" + md5File + "(" + localFileMd5Code + ")\n不是最新文件或相关文件已被外部程序修改，请重新下载安装。");
                        }
                    }
                }
                // The config and the install log are written only when something was downloaded,
                // so a run with nothing new leaves the saved versions and server list untouched.
                if (_downloadFiles.Count > 0)
                {
                    SaveServerInfoToConfig();
                    SaveInstallLog(_targetDir);
                }
                if (_setupType == SetupTypes.Setup)
                {
                    _bkWorker.ReportProgress(99, new DownloadStatus(100, "安装完成"));
                }                
            }
            finally
            {
                // Runs on success and failure alike. A delete that fails, for example on a locked
                // file, is only logged and does not replace the exception already in flight.
                if (Directory.Exists(_downloadDir))
                {
                    try
                    {
                        Directory.Delete(_downloadDir, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Searches the file's folder under rootDir for name.* and keeps only an exact base-name
        /// match, ignoring case, because the wildcard also matches longer names: for app.zip,
        /// app.config.xml has base name app.config and is skipped. Returns the first match or an
        /// empty string; a missing folder makes Directory.GetFiles throw.
        /// </summary>
        private string FindSameNameFile(string rootDir, string fileFullName)
        {
            string dirName = Path.Combine(rootDir, Path.GetDirectoryName(fileFullName));
            string fileName = Path.GetFileNameWithoutExtension(fileFullName);
            string[] files = Directory.GetFiles(dirName, fileName + ".*");
            foreach (string file in files)
            {
                if (Path.GetFileNameWithoutExtension(file).ToLower() == fileName.ToLower())
                {
                    return file;
                }
            }
            return string.Empty;
        }
        #endregion


        /// <summary>
        /// The desktop shortcut is renamed only when it points to the installed program (paths
        /// compared ignoring case), and the user is told. The Start menu one is renamed whenever it
        /// exists. File.Move throws if the new name is taken; that goes to the catch, and a throw
        /// in the first rename also skips the second.
        /// </summary>
        private void RenameLinkFileName()
        {
            try
            {
                string oldLinkName = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\个人所得税自行纳税申报及查询服务系统.lnk";
                string newLinkName = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + CFileOper.GetResValueByName<string>("SoftWareShortcutName") + ".lnk";
                if (System.IO.File.Exists(oldLinkName))
                {
                    Shortcut shortcut = new Shortcut();
                    shortcut.Load(oldLinkName);
                    string linkTarget = Path.Combine(SetupController.SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");
                    if (shortcut.Path.ToLower() == linkTarget.ToLower())
                    {
                        System.IO.File.Move(oldLinkName, newLinkName);
                        MessageBox.Show("现对软件名称做如下调整：\n原名称：个人所得税自行纳税申报及查询服务系统\n新名称：北京互联网地税局(自然人版)\n同时将桌面快捷方式更名为“北京互联网地税局(自然人版)”。", "软件更名告知", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                //菜单快捷方式
                string oldShortcuName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "个人所得税自行纳税申报及查询服务系统", "个人所得税自行纳税申报及查询服务系统.lnk");
                string newShortcuName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "个人所得税自行纳税申报及查询服务系统",CFileOper.GetResValueByName<string>("SoftWareShortcutName")+".lnk");
                if (System.IO.File.Exists(oldShortcuName))
                {
                    System.IO.File.Move(oldShortcuName, newShortcuName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// 执行下载
        /// </summary>
        internal  void Download(string targetDir,string tempDir)
        {
                // The folders must be set before RunWorkerAsync because DoWork reads them on the
                // worker thread. Calling this again while the worker is busy throws
                // InvalidOperationException.
                _targetDir = targetDir;
                _downloadDir = tempDir;
                _bkWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Makes sure targetDir exists and creates a hidden subfolder with a random name inside it,
        /// returned through tempDir. Any failure is logged and gives false, and tempDir may already
        /// be set by then.
        /// </summary>
        internal static bool CreateDir(string targetDir, ref string tempDir)
        {
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                string tempDirName = Path.GetRandomFileName();
                tempDir = Path.Combine(targetDir, tempDirName);
                DirectoryInfo di = new DirectoryInfo(tempDir);
                di.Create();
                di.Attributes = FileAttributes.Hidden; //创建文件夹后进行目录属性的设置  
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// 执行文件复制
        /// </summary>
        /// <param name="fromDirectory">源文件夹</param>
        /// <param name="toDirectory">目标文件夹</param>
        private void CopyFiles(string fromDirectory, string toDirectory)
        {
            // The target is created before the source check, so a missing source still leaves an
            // empty target folder and returns without copying.
            Directory.CreateDirectory(toDirectory);
            if (!Directory.Exists(fromDirectory))
            {
                return;
            }

            // Subfolders are copied recursively before the files at this level, rebuilding the
            // same tree under toDirectory.
            string[] directories = Directory.GetDirectories(fromDirectory);
            if (directories.Length > 0)
            {
                string subToDir = string.Empty;
                foreach (string directory in directories)
                {
                    subToDir = Path.Combine(toDirectory, Path.GetFileName(directory));
                    Directory.CreateDirectory(subToDir);
                    CopyFiles(directory, subToDir);
                }
            }

            // Get the files in the directory and copy them to the new location.
            string[] files = Directory.GetFiles(fromDirectory);
            if (files.Length > 0)
            {
                foreach (string file in files)
                {
                    try
                    {
                        // Zip files are skipped because their contents were extracted next to them
                        // during download.
                        if (!IsZipFile(file))
                        {
                            CopyFile(file, Path.Combine(toDirectory, Path.GetFileName(file)));
                        }
                    }
                    catch (Exception eX)
                    {
                        // A failed copy is ignored only for names ending in update.exe, ignoring
                        // case, so autoupdate.exe matches too. Any other failure aborts the copy
                        // of the whole tree.
                        if (!file.ToLower().EndsWith("update.exe"))
                        {
                            throw eX;
                        }
                    }
                }
            }
         }
        /// <summary>
        /// 执行文件复制
        /// </summary>        
        private bool CopyFile(string srcFile, string tarFile)
        {
            // Up to ten attempts one second apart, so a locked target can delay the copy for about
            // ten seconds. After that, the copy still counts as done when source and target
            // already have equal MD5 codes; otherwise the last copy exception is thrown. The
            // method never returns false.
            Exception exception = null;
            for (int i = 0; i < 10; i++)
            {                
                try
                {
                       System.IO.File.Copy(srcFile, tarFile, true);
                       return true;
                }
                catch (Exception ex)
                {
                    exception = ex;
                    Thread.Sleep(1000);                    
                }                
            }
            try
            {
                string md51 = GetMD5HashFromFile(srcFile);
                string md52 = GetMD5HashFromFile(tarFile);
                if (md51 == md52)
                {
                    return true;
                }
            }
            catch (Exception)
            {

            }
            throw exception;
        }
        /// <summary>
        /// Builds the update query. IsGAFlag is 0 only in Official mode, IsSetup is 1 only for a
        /// fresh setup, and the request ends with the ClientMsg end tag after the parameters.
        /// </summary>
        private string GetUpdateSoftFileInfoPostData()
        {
            StringBuilder XMLStr = XmlMsgBuilder.getXmlHead("com.jalbeza.hlwdsj.application.zhglptUpdate.handler.UpdateHandler", "UpdateFileInfo", "");
            XMLStr.Append("<QueryPara>");
            XMLStr.Append("<FrameworkVersion>" + _compileEnvironment + "</FrameworkVersion>");
            if (_runModel == RunModels.Official)
            {
                XMLStr.Append("<IsGAFlag>0</IsGAFlag>");
            }
            else
            {
                XMLStr.Append("<IsGAFlag>1</IsGAFlag>");
            }
            if (_setupType == SetupTypes.Setup)
            {
                XMLStr.Append("<IsSetup>1</IsSetup>");
            }
            else
            {
                XMLStr.Append("<IsSetup>0</IsSetup>");
            }
            XMLStr.Append("<platform>gt3grsds</platform>");
            XMLStr.Append("</QueryPara>");
            XMLStr.Append("</ClientMsg>");
            return XMLStr.ToString();
        }

        #region "Private Method"

        private void GetFrameworkVersion()
        {
            _compileEnvironment = "4.0";
        }

        /// <summary>
        /// 依次从各文件服务器下载文件，失败时换下一个服务器重试
        /// </summary>
        /// <param name="etaxFile"></param>
        /// <param name="saveFile"></param>
        /// <returns></returns>
        private bool RoundDownloadFile(Etax_File etaxFile, string saveFile)
        {
            // Sorting changes the shared list in place, so the order holds for later files too,
            // and hosts added from the server response are ordered along with the built-in ones.
            if (_downFileServer.Count > 1)
            {
                _downFileServer.Sort(new FileServerPriorityComparer());
            }
            string sourceFile = string.Empty;

            foreach (Host_Info fileServer in _downFileServer)
            {
                try
                {
                    // Each server is tried at its address plus / plus File_uri, and any file left
                    // at the save path by an earlier attempt is removed first.
                    sourceFile = fileServer.Host_address + "/" + etaxFile.File_uri;
                    DeleteFileWithouException(saveFile);
                    // Only the mirror host gets an explicit 30 second timeout; every other server
                    // passes 0 to HttpUtil.DownloadFile.
                    if (fileServer.Host_address.Contains("download.mirror.example"))
                    {
                        HttpUtil.DownloadFile(sourceFile, saveFile, 30* 1000);//ms                                       
                    }
                    else
                    {
                        HttpUtil.DownloadFile(sourceFile, saveFile, 0);
                    }
                    // Archives are extracted into their own folder and then deleted, so normally
                    // only the extracted files reach CopyFiles.
                    if (IsZipFile(saveFile))
                    {
                            ZipClass.UnZip(new string[] { saveFile, Path.GetDirectoryName(saveFile) });
                            DeleteFileWithouException(saveFile);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the file if present and only logs failures, so callers carry on even when the
        /// old file stays.
        /// </summary>
        private void DeleteFileWithouException(string fileFullName)
        {
            try
            {
                Console.WriteLine("DeleteFileWithouException:" + fileFullName);
                if (File.Exists(fileFullName))
                {
                    File.Delete(fileFullName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DeleteFileWithouException Error:" + ex.Message);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The base folder gets exactly one trailing separator before the prefix test, so
        /// C:\t\ab\x.dll is not taken as inside C:\t\a. An empty base means the current folder, and
        /// the test ignores case.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the extension is checked, ignoring case: a.ZIP counts, a.zip.bak does not.
        /// </summary>
        private bool IsZipFile(string file)
        {
            if (Path.GetExtension(file).ToLower() == ".zip")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 从多个服务器获取下载应用程序文件的信息
        /// </summary>
        /// <returns>CBaseResponseResult.Code=0 成功</returns>
        private CBaseResponseResult RoundPostData()
        {
            // The default server is removed wherever it appears and reinserted at the front, so it
            // is tried first and saved back to the config only once.
            string srcString = GetUpdateSoftFileInfoPostData();
            Host_Info defaultServer = new Host_Info();
            defaultServer.Host_address = HttpUtil.DEFAULT_SERVER;
            _etaxServer.RemoveAll(server => server.Host_address == defaultServer.Host_address);
            _etaxServer.Insert(0, defaultServer);

            // The first server whose post does not throw wins, even if its result code is not 0.
            // Exceptions are swallowed, and null means every server failed.
            foreach (Host_Info etaxServer in _etaxServer)
            {
                try
                {
                    string module = "hlwdsj";
                    // Official mode posts to the platform module; any other mode posts to hlwdsj.
                    if(_runModel == RunModels.Official)
                    {
                        module = "platform";
                    }
                    string serverUrl = etaxServer.Host_address + "/" + module + "/ClientActionServlet";
                    return HttpUtil.HttpPostResultBase(serverUrl, srcString, Encoding.UTF8);
                }
                catch {
                }
            }
            return null;
        }

        /// <summary>
        /// 获取服务器请求信息
        /// </summary>
        private void GetServerRequestInfo()
        {
            // A result code other than 0, or XML that fails to parse, is not an error here: no
            // files are queued, and the run continues with nothing to download.
            CBaseResponseResult result = RoundPostData();
            if(result == null)
            {
                throw new Exception("无法连接服务器");
            }
            if ("0".Equals(result.Code))
            {
                XmlDocParser parserTool = new XmlDocParser(result.Message);
                if (parserTool.success())
                {
                    List<Object> etaxFileObjects = XmlValueReader.fetchObject(parserTool.getDoc(), new Etax_File(), null, "BjETax_File");
                    foreach (Object etaxFile in etaxFileObjects)
                    {
                        // Files with an MD5 code are also kept for the check after copying,
                        // whether or not CompareVersion queues them.
                        if (etaxFile is Etax_File)
                        {
                            _serverFiles.Add(etaxFile as Etax_File);
                            if (!String.IsNullOrEmpty((etaxFile as Etax_File).File_md5code))
                            {
                                _compareMd5CodeFiles.Add(etaxFile as Etax_File);
                            }
                        }
                    }
                    CompareVersion(_serverFiles);

                    // Hosts from the response are appended after the built-in file servers and are
                    // sorted with them by priority at the next download.
                    List<Object> hostEntities = XmlValueReader.fetchObject(parserTool.getDoc(), new Host_Info(), "File_Host", "Host_Info");
                    foreach (Object hostInfoObject in hostEntities)
                    {
                        if (hostInfoObject is Host_Info)
                        {
                            _downFileServer.Add(hostInfoObject as Host_Info);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 对比本地文件与服务器文件找出需要下载的文件
        /// </summary>
        private void CompareVersion(List<Etax_File> serverFiles)
        {
            // A missing setup folder, a missing config or a fresh setup queues every server file.
            if (!Directory.Exists(SetupController.SetupFolder) || !File.Exists(SystemConfigFile) || _setupType == SetupTypes.Setup)
            {
                _downloadFiles.AddRange(serverFiles);
                return;
            }
            DataSet ds = new DataSet();
            Stream stream;
            try
            {
                // The config is stored encrypted and is read into a DataSet. Each File element
                // becomes a row with name and version columns, matching what
                // SaveServerInfoToConfig writes.
                stream = VersionConfigHelper.GetContentsAES(SystemConfigFile);
                ds.ReadXml(stream);
                if (!ds.Tables.Contains("File"))
                {
                    _downloadFiles.AddRange(serverFiles);
                    return;
                }
            }
            catch (Exception)
            {
                // If decrypting or reading fails, every server file is queued before the loop
                // below runs.
                _downloadFiles.AddRange(serverFiles);
            }
            DataTable table = ds.Tables["File"];
            string filter = string.Empty;
            DataRow[] lookupDataRow = null;
            foreach (Etax_File etaxFile in serverFiles)
            {
                try
                {
                    // A server file is queued when no saved row has both the same name and the
                    // same version, e.g. a.dll at 1.2 against a saved 1.1. A failed Select is
                    // logged, and that file is not queued.
                    filter = string.Format("name='{0}' and version='{1}'", etaxFile.File_name, etaxFile.File_version);
                    lookupDataRow = table.Select(filter);
                    if (lookupDataRow == null || lookupDataRow.Length == 0)
                    {
                        _downloadFiles.Add(etaxFile);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// 从文件获取获取md5哈希值
        /// </summary>
        /// <param name="fileName">文件名，包含文件名的全路径</param>
        /// <returns></returns>
        private string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // FileShare.ReadWrite lets the hash be read while another process has the file
                // open for writing. Any failure is rethrown with the original message in the text.
                using (FileStream file = new FileStream(fileName, System.IO.FileMode.Open, FileAccess.Read,FileShare.ReadWrite))
                {
                    System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    file.Close();

                    // Each of the 16 hash bytes becomes two lowercase hex digits, giving 32
                    // characters. Callers compare this text exactly, so expected codes must be
                    // lowercase too.
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }

        private void GetServerInfoFromConfig()
        {
            // With no config file there are no saved request servers. Rows with an empty url are
            // dropped, and read errors are logged and ignored, so the default server is still
            // tried.
            if (!File.Exists(SystemConfigFile))
            {
                return;
            }
            try
            {
                DataSet ds = new DataSet();
                Stream stream = VersionConfigHelper.GetContentsAES(SystemConfigFile);
                ds.ReadXml(stream);
                DataTable table = null;
                if (ds.Tables.Contains("ETaxServer"))
                {
                    table = ds.Tables["ETaxServer"];
                    Host_Info hostInfo = null;
                    foreach (DataRow dr in table.Rows)
                    {
                        hostInfo = new Host_Info();
                        hostInfo.Host_address = dr["url"].ToString();
                        if (!string.IsNullOrEmpty(hostInfo.Host_address))
                        {
                            _etaxServer.Add(hostInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void SaveServerInfoToConfig()
        {
            try
            {
                // Writes Files (name and version of every server file), the run model and the
                // request servers, then saves the stream encrypted. The element names match the
                // tables read back by CompareVersion, GetServerInfoFromConfig and
                // GetBaseRunModelFromConfig. Errors are only logged.
                Directory.CreateDirectory(Path.GetDirectoryName(SystemConfigFile));
                MemoryStream ms = new MemoryStream();
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    xmlTextWriter.WriteStartDocument();
                    xmlTextWriter.WriteStartElement("Assembly");
                    xmlTextWriter.WriteStartElement("Files");
                    foreach (Etax_File etaxFile in _serverFiles)
                    {
                        xmlTextWriter.WriteStartElement("File");
                        xmlTextWriter.WriteAttributeString("name", etaxFile.File_name);
                        xmlTextWriter.WriteAttributeString("version", etaxFile.File_version);
                        xmlTextWriter.WriteEndElement();
                    }
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteStartElement("RunModel");
                    xmlTextWriter.WriteStartElement("ModelType");
                    xmlTextWriter.WriteAttributeString("name", _runModel.ToString());
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteStartElement("Server");
                    foreach (Host_Info fileServer in _etaxServer)
                    {
                        xmlTextWriter.WriteStartElement("ETaxServer");
                        xmlTextWriter.WriteAttributeString("url", fileServer.Host_address);
                        xmlTextWriter.WriteEndElement();
                    }
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndDocument();
                }
                VersionConfigHelper.SaveContentsAES(SystemConfigFile, ms);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 获取本机发布时的版本
        /// </summary>
        /// <returns></returns>
        public static RunModels GetBaseRunModelFromConfig()
        {
            // Reads the config next to the running program and takes the first ModelType row; a
            // missing file, a missing table or any read error falls back to Official.
            string systemConfigFile = Path.Combine(Application.StartupPath, "config\\VersionConfig.xml");
            if (!File.Exists(systemConfigFile))
            {
                return RunModels.Official;

            }
            try
            {
                DataSet ds = new DataSet();
                Stream stream = VersionConfigHelper.GetContentsAES(systemConfigFile);
                ds.ReadXml(stream);
                DataTable table = null;
                if (ds.Tables.Contains("ModelType"))
                {
                    table = ds.Tables["ModelType"];
                    if(table.Rows.Count>0)
                    {
                        string value = table.Rows[0]["name"].ToString();
                        return GetRunModel(value);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return RunModels.Official;
        }

        public static RunModels GetRunModel(string modelType)
        {
            // Matching ignores case, so Private and INTERNAL map to their models, and anything
            // else, including empty text, is Official. A null argument throws at ToLower.
            modelType = modelType.ToLower();
            if (modelType == "private") return RunModels.Private;
            if (modelType == "internal") return RunModels.Internal;
            return RunModels.Official;
        }

        /// <summary>
        /// 保存安装日志
        /// </summary>
        /// <param name="targetDir">安装目录</param>
        internal void SaveInstallLog(string targetDir)
        {
            try
            {
                // Overwrites installlog.txt under the common application data folder with a single
                // assemblypath= line naming the target folder; failures are only logged.
                string fileName = "installlog.txt";
                string dir = "hlwdsj";

                string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string installLogFile = Path.Combine(systemFolder, dir, fileName);
                if (!Directory.Exists(Path.GetDirectoryName(installLogFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(installLogFile));
                }
                using (FileStream fs = new FileStream(installLogFile, FileMode.Create, FileAccess.Write))
                {
                    Byte[] infoBytes = new UTF8Encoding(true).GetBytes("assemblypath=" + targetDir);
                    fs.Write(infoBytes, 0, infoBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SaveInstallLog error" + ex.Message);
            }
        }
        #endregion

        #region "Check Server Link"
        private ServerLinkTypes CheckServerLink()
        {
            ServerLinkTypes result = ServerLinkTypes.Both;
            return result;
        }

        private bool ProxyRemoting(ServerLinkTypes linkType)
        {
            MessageBox.Show("");
            return true;
        }
        #endregion
    }

    class FileServerPriorityComparer : IComparer<Host_Info>
    { 
        #region IComparer<Host_Info> Members

        public int Compare(Host_Info x, Host_Info y)
        {
            // Priorities compare as strings using the current culture, so 8 precedes 9 but 10
            // precedes 8; a null priority on x throws.
            return x.Host_priority.CompareTo(y.Host_priority);
        }

        #endregion
    }
}
