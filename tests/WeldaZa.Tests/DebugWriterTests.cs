/*
 * Checks the log switch. A line written before DebugOn creates no file. The two lines written
 * while it is on land in order, each after a time stamp. The line written after DebugOff is not
 * added. The folder is deleted at the end.
 */
using System;
using System.IO;
using WeldaZa.Class;
using Xunit;

namespace WeldaZa.Tests
{
    public class DebugWriterTests
    {
        [Fact]
        public void WritesTheLogBesideTheIniOnlyWhileOn()
        {
            // ApplicationData follows XDG_CONFIG_HOME here, so the log goes to a temp folder.
            string strFolder = Path.Combine(Path.GetTempPath(), "WeldaZaTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            // Saved so the finally block can put it back, since the variable is process-wide.
            string strOldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strFolder);
            try
            {
                string strLogPath = Path.Combine(strFolder, "WeldaZa.log");

                DebugWriter.WriteLog("before DebugOn");
                Assert.False(File.Exists(strLogPath));

                DebugWriter.DebugOn();
                DebugWriter.WriteLog("MainWindow_Loaded() enter...");
                DebugWriter.WriteLog("MainWindow_Loaded() - leave !");
                DebugWriter.DebugOff();
                DebugWriter.WriteLog("after DebugOff");

                string[] lines = File.ReadAllLines(strLogPath);
                Assert.Equal(2, lines.Length);
                // Matching from a leading space checks the separator after the time stamp without
                // depending on the time itself.
                Assert.EndsWith(" MainWindow_Loaded() enter...", lines[0]);
                Assert.EndsWith(" MainWindow_Loaded() - leave !", lines[1]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strOldConfigHome);
                Directory.Delete(strFolder, true);
            }
        }
    }
}
