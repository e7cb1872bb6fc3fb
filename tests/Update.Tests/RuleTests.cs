/*
 * Checks two rules directly: how XmlValueReader narrows nodes by a parent name, and that
 * Shortcut.Load finds the target path when an item ID list precedes the LinkInfo.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using EftUpdateAgent.BaseUtils;
using EftUpdateAgent.Vo;
using Xunit;

namespace EftUpdateAgent.Tests
{
    /// <summary>
    /// Rules the jobs rest on where a fault would not show in the job tests.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void XmlValueReader_WithParentNode_TakesOnlyTheNodesUnderIt()
        {
            XmlDocument doc = new XmlDocParser("<Files><Host_Info><Host_address>a</Host_address></Host_Info>"
                + "<File_Host><Host_Info><Host_address>b</Host_address><Host_priority>1</Host_priority></Host_Info></File_Host></Files>").getDoc();

            // With no parent name, both Host_Info elements come back in document order, the
            // top-level one included.
            Assert.Equal(new[] { "a", "b" }, XmlValueReader.fetchObject(doc, new Host_Info(), null, "Host_Info").Select(host => ((Host_Info)host).Host_address));
            Host_Info fileHost = (Host_Info)XmlValueReader.fetchObject(doc, new Host_Info(), "File_Host", "Host_Info").Single();
            Assert.Equal("b", fileHost.Host_address);
            Assert.Equal("1", fileHost.Host_priority);
        }

        [Fact]
        public void Shortcut_ReadsTheTargetBehindAnItemIdList_AsWindowsWritesIt()
        {
            string file = Path.GetTempFileName();
            Shortcut shortcut = new Shortcut();
            shortcut.Path = "C:\\Client\\Client.exe";
            shortcut.Save(file);
            List<byte> data = File.ReadAllBytes(file).ToList();
            // Sets the HasLinkTargetIDList bit in LinkFlags and inserts, after the header, an
            // IDList of size 6: one 4-byte item followed by a zero terminator. Load must skip
            // these 8 bytes, and the LinkInfo offsets stay valid because they are relative to the
            // LinkInfo.
            data[0x14] |= 0x01;
            data.InsertRange(0x4C, new byte[] { 6, 0, 4, 0, 0xAB, 0xCD, 0, 0 });
            File.WriteAllBytes(file, data.ToArray());

            Shortcut windowsShortcut = new Shortcut();
            windowsShortcut.Load(file);
            File.Delete(file);

            Assert.Equal("C:\\Client\\Client.exe", windowsShortcut.Path);
        }
    }
}
