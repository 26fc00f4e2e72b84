/*
 * Tests that IniFile writes keys under a section, reads them back, returns empty text for anything
 * absent, and rewrites one key in place. xUnit builds a new instance per test, so each test gets
 * its own empty temp folder, made in the constructor and deleted in Dispose.
 */
using System;
using System.IO;
using WeldaZa.Class;
using Xunit;

namespace WeldaZa.Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance stops tests that run in parallel from sharing one ini file.
        /// </summary>
        private readonly string m_strFolder = Path.Combine(Path.GetTempPath(), "WeldaZaTests-" + Guid.NewGuid().ToString("N"));
        private readonly string m_strPath;

        public IniFileTests()
        {
            Directory.CreateDirectory(m_strFolder);
            m_strPath = Path.Combine(m_strFolder, "WeldaZa.ini");
        }

        public void Dispose()
        {
            // Recursive, so the ini file inside is removed with the folder.
            Directory.Delete(m_strFolder, true);
        }

        // As the constructor of MainWindow does on a first start.
        private void WriteDefaults()
        {
            IniFile ini_gen = new IniFile(m_strPath);
            ini_gen.Write("AutoLaunch", "yes", "Settings");
            ini_gen.Write("ErrorLog", "no", "Settings");
            ini_gen.Write("WebSocket Port", "6089", "Settings");
        }

        [Fact]
        public void DefaultsWrittenOnFirstStartReadBack()
        {
            WriteDefaults();

            IniFile ini = new IniFile(m_strPath);
            Assert.Equal("yes", ini.Read("AutoLaunch", "Settings"));
            Assert.Equal("no", ini.Read("ErrorLog", "Settings"));
            Assert.Equal("6089", ini.Read("WebSocket Port", "Settings"));
            // The file holds the header, then the keys in the order written, with no blank lines.
            Assert.Equal(new[] { "[Settings]", "AutoLaunch=yes", "ErrorLog=no", "WebSocket Port=6089" }, File.ReadAllLines(m_strPath));
        }

        [Fact]
        public void MissingFileSectionOrKeyReadsEmpty()
        {
            // The file does not exist yet here.
            Assert.Equal("", new IniFile(m_strPath).Read("UILangID", "Settings"));

            WriteDefaults();
            IniFile ini = new IniFile(m_strPath);
            Assert.Equal("", ini.Read("UILangID", "Settings"));
            Assert.Equal("", ini.Read("AutoLaunch", "Other"));
        }

        [Fact]
        public void RewritingOneKeyChangesOnlyThatKey()
        {
            WriteDefaults();
            // A second section that reuses the key ErrorLog checks that writes to Settings leave
            // it alone.
            File.AppendAllLines(m_strPath, new[] { "", "[Other]", "ErrorLog=keep" });
            string[] before = File.ReadAllLines(m_strPath);

            IniFile ini = new IniFile(m_strPath);
            ini.Write("WebSocket Port", "8080", "Settings");
            ini.Write("UILangID", "3", "Settings");

            string[] after = File.ReadAllLines(m_strPath);
            // The file has 7 lines before the writes. The replaced key stays at index 3, and the
            // new key goes in at index 4, before the blank line, so every later line moves down by
            // one.
            Assert.Equal("WebSocket Port=8080", after[3]);
            Assert.Equal("UILangID=3", after[4]);
            Assert.Equal(before[0..3], after[0..3]);
            Assert.Equal(before[4..], after[5..]);
            Assert.Equal("8080", ini.Read("WebSocket Port", "Settings"));
            Assert.Equal("keep", ini.Read("ErrorLog", "Other"));
        }
    }
}
