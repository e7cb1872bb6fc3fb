/*
 * Runs Update.exe under Mono, mostly as a separate process, against the stub server on a fixed
 * local port. Each test uses its own random temp folder, which Dispose deletes. Install performs a
 * setup with autorun, so each later job starts from an installed client, and then clears the
 * request log. The stub prints one line per request into _requests, and the installed client
 * writes its arguments to started.txt. Errors_EachEndInTheirOwnMessage instead runs Program.Main
 * in this process, so it can read the message boxes.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using EftUpdateAgent.BaseUtils;
using Microsoft.CSharp;
using Xunit;

namespace EftUpdateAgent.Tests
{
    /// <summary>
    /// Each job of Update.exe against stubs/UpdateServer, which serves a folder that the test writes:
    /// the client's exe, a text file and a zip.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        #region private variable

        private const string Server = "http://127.0.0.1:18080";
        private const string FileServer = Server + "/files";
        private string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string _served;
        private string _install;
        private string _desktop;
        private List<string> _requests = new List<string>();
        private List<Process> _processes = new List<Process>();

        #endregion

        public UpdateTests()
        {
            _served = Directory.CreateDirectory(Path.Combine(_root, "served")).FullName;
            _install = Path.Combine(_root, "install");
            _desktop = Path.Combine(_root, "home", "Desktop");
            File.WriteAllText(Path.Combine(_served, "data.txt"), "one");
            // Compiles a tiny client whose only effect is writing its arguments, joined by spaces,
            // to started.txt beside itself. AssertClientStarted reads that file to see that, and
            // how, Update.exe launched it.
            new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_served, "Client.exe") },
                "class Client { static void Main(string[] args) { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started.txt\", string.Join(\" \", args)); } }");
            Directory.CreateDirectory(Path.Combine(_served, "lib"));
            // The zip holds pack.dll, whose name stem matches the zip's, so the stub reports that
            // entry's MD5. Setup must extract the entry and not keep the zip.
            using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(_served, "lib", "pack.zip")), ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("pack.dll").Open()))
            {
                writer.Write("pack");
            }
        }

        public void Dispose()
        {
            // The stub loops forever, and the client or an unwaited Update.exe may still be
            // running, so live processes are killed before their folder is deleted.
            foreach (Process process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit(10000);
            }
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Setup_InstallsEveryFileConfigAndShortcut_ThenStartsClient()
        {
            Install();

            Assert.Equal("one", File.ReadAllText(Path.Combine(_install, "data.txt")));
            Assert.Equal("pack", File.ReadAllText(Path.Combine(_install, "lib", "pack.dll")));
            Assert.False(File.Exists(Path.Combine(_install, "lib", "pack.zip")));
            // The stored config is encrypted, so the file name only appears after decryption
            // through VersionConfigHelper.
            Assert.DoesNotContain("data.txt", File.ReadAllText(Path.Combine(_install, "config", "VersionConfig.xml")));
            Assert.Contains("name=\"data.txt\"", InstalledConfig());
            Shortcut shortcut = new Shortcut();
            shortcut.Load(Path.Combine(_desktop, CFileOper.GetResValueByName<string>("SoftWareShortcutName") + ".lnk"));
            Assert.Equal(Path.Combine(_install, "Client.exe"), shortcut.Path);
        }

        [Fact]
        public void Update_FetchesOnlyTheChangedFile_ThenStartsClient()
        {
            Install();
            string version = ChangeServedFile();

            RunUpdate(Server, FileServer, "update", "internal", _install);

            Assert.Equal(new[] { "GET " + FileServer + "/data.txt" }, _requests.Where(r => r.StartsWith("GET")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(_install, "data.txt")));
            Assert.Contains("version=\"" + version + "\"", InstalledConfig());
            AssertClientStarted("1 internal");
        }

        [Fact]
        public void RunModel_WhenAbsent_IsTakenFromInstalledConfig()
        {
            Install();

            // No run model argument is given, so Update.exe must take it from the installed
            // config. The POST to the internal model's servlet path shows it kept the setup's
            // model.
            RunUpdate(Server, FileServer, "update");

            Assert.Contains("POST " + Server + "/hlwdsj/ClientActionServlet", _requests);
            AssertClientStarted("1 internal");
        }

        [Fact]
        public void Failover_DefaultServerDown_UsesConfiguredServer_AndMirrorDown_UsesNextFileServer()
        {
            Install();
            ChangeServedFile();

            // The default server points at port 1, where the stub is not listening. A POST seen by
            // the stub under the official model's /platform path must therefore come from a server
            // address other than the default.
            RunUpdate("http://127.0.0.1:1", FileServer, "update", "official", _install);

            Assert.Contains("POST " + Server + "/platform/ClientActionServlet", _requests);
            Assert.Equal("two", File.ReadAllText(Path.Combine(_install, "data.txt")));
            AssertClientStarted("1 official");
        }

        [Fact]
        public void Proxy_FromProxyConfig_CarriesEveryRequest()
        {
            Install();
            ChangeServedFile();
            ENetProxy proxy = new ENetProxy();
            proxy.ProxyType = ProxyTypes.Custom;
            proxy.Ip = "127.0.0.1";
            proxy.Port = "18080";
            using (FileStream file = File.Create(Path.Combine(_install, "config", "ProxyConfig.xml")))
            {
                new XmlSerializer(typeof(ENetProxy)).Serialize(file, proxy);
            }

            // The .invalid domain is reserved and never resolves, so every request can arrive only
            // through the configured proxy. The stub then logs the absolute URLs it was asked for.
            RunUpdate("http://update.invalid:18080", "http://update.invalid:18080/files", "update", "internal", _install);

            Assert.Contains("POST http://update.invalid:18080/hlwdsj/ClientActionServlet", _requests);
            Assert.Contains("GET http://update.invalid:18080/files/data.txt", _requests);
            Assert.Equal("two", File.ReadAllText(Path.Combine(_install, "data.txt")));
        }

        [Fact]
        public void Update_RenamesOldDesktopShortcut()
        {
            Install();
            string newLink = Path.Combine(_desktop, CFileOper.GetResValueByName<string>("SoftWareShortcutName") + ".lnk");
            string oldLink = Path.Combine(_desktop, OldShortcutName());
            // Moving the new shortcut to the old name leaves only the old one on the desktop,
            // which the update must rename back.
            File.Move(newLink, oldLink);

            StartUpdate(Server, FileServer, "update", "internal", _install);

            Assert.True(WaitFor(() => File.Exists(newLink)));
            Assert.False(File.Exists(oldLink));
        }

        [Fact]
        public void Errors_EachEndInTheirOwnMessage()
        {
            // No stub runs yet, so the setup fails to connect. Afterwards the install folder must
            // hold no entries.
            Assert.Equal(new[] { "未能连接到服务器，请检查网络设置。" }, RunInProcess("setup", "internal", _install, "autorun"));
            Assert.Empty(Directory.GetFileSystemEntries(_install));

            StartStub();
            // Once the stub runs, an update into that folder shows no message. Appending to
            // data.txt afterwards must make the next update report exactly one message.
            Assert.Empty(RunInProcess("update", "internal", _install));
            File.AppendAllText(Path.Combine(_install, "data.txt"), " changed");
            Assert.Contains("不是最新文件", RunInProcess("update", "internal", _install).Single());
            // The URI of data.txt# ends at '#', so its download returns data.txt's content rather
            // than the listed file's. The update must report a message and write no file of that
            // name.
            File.WriteAllText(Path.Combine(_served, "data.txt#"), "its URI ends at '#', so its download is data.txt");
            Assert.Contains("不是最新文件", RunInProcess("update", "internal", _install).Single());
            Assert.False(File.Exists(Path.Combine(_install, "data.txt#")));
            File.Delete(Path.Combine(_served, "data.txt#"));

            // gone#.txt downloads from /files/gone, which the stub answers with 404, giving the
            // file-connection message.
            File.WriteAllText(Path.Combine(_served, "gone#.txt"), "no file server has it");
            Assert.Equal(new[] { "未能连接到软件相关文件，请检查网络是否存在问题。" }, RunInProcess("update", "internal", _install));

            File.Delete(Path.Combine(_served, "gone#.txt"));
            // On Linux, touch creates a file literally named ..\evil.txt in the served folder.
            // Read with backslash as a separator, that name points above the install folder; the
            // update must refuse it and write nothing there.
            Process.Start("touch", "\"" + _served + "/..\\evil.txt\"").WaitForExit(10000);
            Assert.Equal(new[] { "更新文件路径无效：..\\evil.txt" }, RunInProcess("update", "internal", _install));
            Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
        }

        #region helpers

        /// <summary>
        /// Starts the stub on the served folder and records its request lines.
        /// </summary>
        private void StartStub()
        {
            Process stub = Start("UpdateServer.exe", false, _served, "18080");
            // Lines arrive on another thread, so the lock guards the list while they are added.
            stub.OutputDataReceived += (sender, e) => { lock (_requests) { _requests.Add(e.Data); } };
            stub.BeginOutputReadLine();
            // The first line is printed only after the listener has started, so waiting for it
            // ensures no request comes before the port is open.
            Assert.True(WaitFor(() => _requests.Count > 0));
        }

        /// <summary>
        /// Runs a setup with autorun from the install folder's own Update.exe, which then starts the client.
        /// </summary>
        private void Install()
        {
            StartStub();
            RunUpdate(Server, FileServer, "setup", "internal", _install, "autorun");
            AssertClientStarted("1 internal");
            _requests.Clear();
        }

        private void RunUpdate(string server, string fileServer, params string[] args)
        {
            Assert.True(StartUpdate(server, fileServer, args).WaitForExit(60000));
        }

        /// <summary>
        /// Starts Update.exe from the install folder, its config pointing at the given servers, with the desktop in the test's folder.
        /// </summary>
        private Process StartUpdate(string server, string fileServer, params string[] args)
        {
            string exe = Path.Combine(Directory.CreateDirectory(_install).FullName, "Update.exe");
            // Overwritten on each run, so the installed Update.exe is the one under test. Its
            // .config sets the appSettings that HttpUtil reads as its default servers.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.exe"), exe, true);
            File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"DefaultServer\" value=\"" + server
                + "\"/><add key=\"DefaultFileServer\" value=\"" + fileServer + "\"/></appSettings></configuration>");
            return Start(exe, true, args);
        }

        /// <summary>
        /// Starts a program of the test's folder under Mono; the stub lists file names as they are, without MONO_IOMAP.
        /// </summary>
        private Process Start(string exe, bool ioMap, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" \"" + string.Join("\" \"", args) + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Setting HOME under the test's folder places the desktop folder that Update.exe
            // resolves at _desktop.
            info.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
            // Removing it first keeps an inherited MONO_IOMAP from reaching the stub. Update.exe
            // gets "all", under which Mono maps backslash paths and ignores case in file names.
            info.EnvironmentVariables.Remove("MONO_IOMAP");
            if (ioMap)
            {
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
            }
            Process process = Process.Start(info);
            _processes.Add(process);
            return process;
        }

        /// <summary>
        /// Runs Program.Main on this test's thread (Mono's WinForms posts the worker's events to the first thread that
        /// used them), closing each message box it shows; returns their texts. Ends the run after a minute.
        /// </summary>
        private static List<string> RunInProcess(params string[] args)
        {
            List<string> messages = new List<string>();
            Stopwatch watch = Stopwatch.StartNew();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 100;
                // The WinForms timer ticks on this thread's message loop, which Program.Main's
                // Application.Run drives, so message boxes can be read and closed while Main
                // blocks.
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // Forms with a private msgbox_text field are taken as message boxes. Each
                        // one's text is recorded before it is closed, so the run can continue.
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null)
                        {
                            messages.Add((string)text.GetValue(form));
                            form.Close();
                        }
                    }
                    // Application.Exit ends the loop, so Main returns and the test fails on the
                    // extra "timed out" message instead of hanging.
                    if (watch.Elapsed.TotalMinutes > 1)
                    {
                        messages.Add("timed out");
                        Application.Exit();
                    }
                };
                timer.Start();
                Program.Main(args);
            }
            return messages;
        }

        private string ChangeServedFile()
        {
            string file = Path.Combine(_served, "data.txt");
            File.WriteAllText(file, "two");
            // Moving the write time a minute ahead makes the stub's version (the write time in
            // ticks) differ from the installed one, even if both writes fall in the same clock
            // tick.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            return File.GetLastWriteTimeUtc(file).Ticks.ToString();
        }

        private string InstalledConfig()
        {
            using (StreamReader reader = new StreamReader(VersionConfigHelper.GetContentsAES(Path.Combine(_install, "config", "VersionConfig.xml"))))
            {
                return reader.ReadToEnd();
            }
        }

        private void AssertClientStarted(string arguments)
        {
            string started = Path.Combine(_install, "started.txt");
            // Also waits for a non-zero length, since the file can appear before the client has
            // written to it.
            Assert.True(WaitFor(() => File.Exists(started) && new FileInfo(started).Length > 0));
            Assert.Equal(arguments, File.ReadAllText(started));
            File.Delete(started);
        }

        /// <summary>
        /// The old shortcut's name, as DownloadController's RenameLinkFileName holds it in its first string.
        /// </summary>
        private static string OldShortcutName()
        {
            MethodInfo method = typeof(DownloadController).GetMethod("RenameLinkFileName", BindingFlags.NonPublic | BindingFlags.Instance);
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            // Finds the first ldstr instruction: opcode 0x72 followed by a 4-byte metadata token
            // whose top byte 0x70 marks a user string. That token is then resolved to the string,
            // and its leading backslash is trimmed.
            int ldstr = Enumerable.Range(0, il.Length).First(i => il[i] == 0x72 && il[i + 4] == 0x70);
            return method.Module.ResolveString(BitConverter.ToInt32(il, ldstr + 1)).TrimStart('\\');
        }

        /// <summary>
        /// Waits up to a minute for the condition.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            // Makes at most 300 tries 200 ms apart, about a minute. The condition is checked once
            // more after the last wait, and that result is what counts.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            return condition();
        }

        #endregion
    }
}
