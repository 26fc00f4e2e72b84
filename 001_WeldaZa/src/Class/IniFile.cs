using System;
using System.Collections.Generic;
using System.IO;

namespace WeldaZa.Class
{
    /// <summary>
    /// A plain text INI file: "[Section]" lines, then "Key=Value" lines. Section and key names are
    /// compared without case, and a key may hold spaces.
    /// </summary>
    public class IniFile
    {
        private string m_strPath;

        public IniFile(string strPath)
        {
            m_strPath = strPath;
        }

        /// <summary>
        /// Gives "" when the file, the section or the key is missing.
        /// </summary>
        public string Read(string strKey, string strSection)
        {
            List<string> lines = ReadLines();
            int nIndex = FindKey(lines, strKey, strSection);
            if (nIndex < 0)
                return string.Empty;

            string strLine = lines[nIndex];
            return strLine.Substring(strLine.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's value in place, or adds the key (and its section) when missing; every
        /// other line is kept as it was.
        /// </summary>
        public void Write(string strKey, string strValue, string strSection)
        {
            List<string> lines = ReadLines();
            string strNewLine = strKey + "=" + strValue;

            int nIndex = FindKey(lines, strKey, strSection);
            if (nIndex >= 0)
            {
                lines[nIndex] = strNewLine;
            }
            else
            {
                int nSection = FindSection(lines, strSection);
                if (nSection < 0)
                {
                    lines.Add("[" + strSection + "]");
                    lines.Add(strNewLine);
                }
                else
                {
                    // After the section's last key, so blank lines before the next section stay.
                    int nInsert = nSection + 1;
                    for (int i = nSection + 1; i < lines.Count && !IsSection(lines[i]); i++)
                    {
                        if (lines[i].Trim().Length > 0)
                            nInsert = i + 1;
                    }
                    lines.Insert(nInsert, strNewLine);
                }
            }

            File.WriteAllLines(m_strPath, lines);
        }

        private List<string> ReadLines()
        {
            if (!File.Exists(m_strPath))
                return new List<string>();

            return new List<string>(File.ReadAllLines(m_strPath));
        }

        private static bool IsSection(string strLine)
        {
            string strTrimmed = strLine.Trim();
            return strTrimmed.StartsWith("[") && strTrimmed.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string strSection)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string strTrimmed = lines[i].Trim();
                if (IsSection(strTrimmed) &&
                    string.Equals(strTrimmed.Substring(1, strTrimmed.Length - 2).Trim(), strSection, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int FindKey(List<string> lines, string strKey, string strSection)
        {
            int nSection = FindSection(lines, strSection);
            if (nSection < 0)
                return -1;

            for (int i = nSection + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                int nEqual = lines[i].IndexOf('=');
                if (nEqual > 0 && string.Equals(lines[i].Substring(0, nEqual).Trim(), strKey, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
