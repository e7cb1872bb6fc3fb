// Stub: a small stand-in for the update servlet (ClientActionServlet) and the file server, which can't be had here.
// mono UpdateServer.exe <folder> [port]: POST .../ClientActionServlet lists the files under <folder>,
// GET /files/<uri> serves them; one line is printed per request.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace EftUpdateAgent.Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            string port = args.Length > 1 ? args[1] : "8080";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " on port " + port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
                try
                {
                    Answer(context, folder);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            string path = context.Request.Url.AbsolutePath;
            string file = path.StartsWith("/files/") ? Path.Combine(folder, Uri.UnescapeDataString(path.Substring(7))) : null;
            byte[] body;
            if (context.Request.HttpMethod == "POST" && path.EndsWith("/ClientActionServlet"))
            {
                body = Encoding.UTF8.GetBytes(FileList(folder, "http://" + context.Request.Url.Authority + "/files"));
            }
            else if (context.Request.HttpMethod == "GET" && file != null && File.Exists(file))
            {
                body = File.ReadAllBytes(file);
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The servlet's answer: Code 0 and, as Message, the files under the folder and this file server.
        /// </summary>
        private static string FileList(string folder, string fileServer)
        {
            XElement list = new XElement("Files",
                Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file =>
                {
                    string name = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    return new XElement("BjETax_File",
                        new XElement("File_name", name),
                        new XElement("File_uri", name),
                        new XElement("File_version", File.GetLastWriteTimeUtc(file).Ticks),
                        new XElement("File_md5code", Md5(file)));
                }),
                new XElement("File_Host", new XElement("Host_Info",
                    new XElement("Host_address", fileServer),
                    new XElement("Host_priority", "9"))));
            return new XElement("ServerMsg", new XElement("Code", "0"), new XElement("Message", list.ToString())).ToString();
        }

        /// <summary>
        /// MD5 of the file or, for a .zip, of its entry with the zip's own name stem; empty where there is none.
        /// </summary>
        private static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (Stream stream = File.OpenRead(file))
            {
                Stream content = stream;
                if (Path.GetExtension(file).ToLower() == ".zip")
                {
                    ZipArchiveEntry entry = new ZipArchive(stream).Entries.FirstOrDefault(e => e.FullName == e.Name
                        && Path.GetFileNameWithoutExtension(e.Name).ToLower() == Path.GetFileNameWithoutExtension(file).ToLower());
                    if (entry == null)
                    {
                        return string.Empty;
                    }
                    content = entry.Open();
                }
                return string.Concat(md5.ComputeHash(content).Select(b => b.ToString("x2")));
            }
        }
    }
}
