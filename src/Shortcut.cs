/*
 * Writes and reads minimal .lnk files that hold only a local target path. Save emits a fixed
 * header and a LinkInfo block; Load reads back the LocalBasePath, first skipping an item ID list
 * if the file has one.
 */
using System;
using System.IO;
using System.Text;

namespace EftUpdateAgent
{
    /// <summary>
    /// 快捷方式（.lnk）：置于 EftUpdateAgent 命名空间，以免与 System.Windows.Forms.Shortcut 冲突；按 Shell Link 格式读写其目标路径（ShellLinkHeader 与 LinkInfo 的 LocalBasePath）
    /// </summary>
    public class Shortcut
    {
        #region Private Variables

        private static Guid _linkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        private const int HasLinkTargetIDList = 0x01;
        private const int HasLinkInfo = 0x02;
        private const int LinkInfoHeaderSize = 0x1C;
        private const int VolumeIDSize = 0x11;
        private string _path = string.Empty;

        #endregion

        /// <summary>
        /// 目标路径
        /// </summary>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// 读取快捷方式文件
        /// </summary>
        public void Load(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            // The LinkInfo starts right after the 0x4C-byte header. When LinkFlags at 0x14 has the
            // ID list bit, it starts after the 2-byte IDListSize and the list that size counts;
            // for example, an IDListSize of 6 moves it to 0x54.
            int linkInfo = 0x4C;
            if ((BitConverter.ToInt32(data, 0x14) & HasLinkTargetIDList) != 0)
            {
                linkInfo += 2 + BitConverter.ToUInt16(data, linkInfo);
            }
            // LocalBasePathOffset sits 0x10 into LinkInfo and is relative to it. The path runs to
            // the first zero byte and is decoded with Encoding.Default, as Save writes it.
            int start = linkInfo + BitConverter.ToInt32(data, linkInfo + 0x10);
            _path = Encoding.Default.GetString(data, start, Array.IndexOf(data, (byte)0, start) - start);
        }

        /// <summary>
        /// 保存为快捷方式文件
        /// </summary>
        public void Save(string file)
        {
            byte[] path = Encoding.Default.GetBytes(_path + "\0");
            // LinkInfo holds the 0x1C-byte header and the 0x11-byte VolumeID, so the path starts
            // at 45. For a 20-character path plus its zero byte, LinkInfoSize is 45 + 21 + 1 = 67,
            // the last byte being the empty CommonPathSuffix.
            int localBasePathOffset = LinkInfoHeaderSize + VolumeIDSize;
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                // ShellLinkHeader：大小、CLSID、LinkFlags，属性/时间/大小/图标为 0，ShowCommand 为 SW_SHOWNORMAL，热键与保留字段为 0
                writer.Write(0x4C);
                writer.Write(_linkClsid.ToByteArray());
                writer.Write(HasLinkInfo);
                writer.Write(new byte[36]);
                writer.Write(1);
                writer.Write(new byte[12]);
                // LinkInfo：VolumeID、LocalBasePath 与空的 CommonPathSuffix
                writer.Write(localBasePathOffset + path.Length + 1);
                writer.Write(LinkInfoHeaderSize);
                // LinkInfoFlags 1 marks VolumeID and LocalBasePath as present, which Load relies
                // on when it reads the path offset.
                writer.Write(1);
                writer.Write(LinkInfoHeaderSize);
                writer.Write(localBasePathOffset);
                writer.Write(0);
                writer.Write(localBasePathOffset + path.Length);
                writer.Write(VolumeIDSize);
                writer.Write(3);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte)0);
                writer.Write(path);
                writer.Write((byte)0);
                // TerminalBlock
                writer.Write(0);
            }
        }
    }
}
