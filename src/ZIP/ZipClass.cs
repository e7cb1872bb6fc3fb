/*
 * Extracts every entry of a zip archive under a target folder, creating the folders each path
 * needs. Entries with an empty Name are folder entries and only get their folder created.
 */
using System.IO;
using System.IO.Compression;

namespace EftUpdateAgent.ZIP
{
    /// <summary>
    /// 压缩文件处理
    /// </summary>
    public static class ZipClass
    {
        /// <summary>
        /// 解压：args[0] 为压缩文件，args[1] 为目标目录，保留子目录并覆盖已有文件
        /// </summary>
        public static void UnZip(string[] args)
        {
            using (ZipArchive archive = ZipFile.OpenRead(args[0]))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string file = Path.Combine(args[1], entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    if (entry.Name.Length > 0)
                    {
                        entry.ExtractToFile(file, true);
                    }
                }
            }
        }
    }
}
