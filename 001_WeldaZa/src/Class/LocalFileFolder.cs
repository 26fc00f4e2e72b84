using System;
using System.IO;

namespace WeldaZa.Class
{
    /// <summary>
    /// The one folder, WeldaZa in the user's temp folder, where web pages have the service save,
    /// read and delete files: a page's file name or path is taken inside it, and a path that leaves
    /// it is refused.
    /// </summary>
    public static class LocalFileFolder
    {
        /// <summary>
        /// The full path of strFilePath inside the folder, which is created when missing, or ""
        /// when the path leaves it.
        /// </summary>
        public static string GetPathInside(string strFilePath)
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "WeldaZa") + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(Path.Combine(strFolder, strFilePath));

            if (!strFullPath.StartsWith(strFolder, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            Directory.CreateDirectory(strFolder);
            return strFullPath;
        }
    }
}
