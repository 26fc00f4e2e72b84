using System;
using System.IO;

namespace WeldaZa.Class
{
    /// <summary>
    /// The error log: while on, each line goes with its time to WeldaZa.log beside WeldaZa.ini;
    /// while off (the default) nothing is written. Socket threads and the UI thread write at once.
    /// </summary>
    public static class DebugWriter
    {
        private static readonly object m_lock = new object();
        private static bool m_bDebugOn = false;

        public static void DebugOn()
        {
            m_bDebugOn = true;
        }

        public static void DebugOff()
        {
            m_bDebugOn = false;
        }

        public static void WriteLog(string strMessage)
        {
            if (!m_bDebugOn)
                return;

            string strLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeldaZa.log");
            string strLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strMessage + Environment.NewLine;

            lock (m_lock)
            {
                File.AppendAllText(strLogPath, strLine);
            }
        }
    }
}
