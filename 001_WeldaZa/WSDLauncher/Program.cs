using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WSDLauncher
{
    /// <summary>
    /// Run at startup from the Windows Run key: starts WeldaZa.exe from this program's own folder.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            string strFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Process.Start(Path.Combine(strFolder, "WeldaZa.exe"));
        }
    }
}
