using System;
using System.IO;

namespace smtpRelay
{
    /// <summary>
    /// Reads values from an ini file ([section] and key=value lines).
    /// </summary>
    public class IniFile
    {
        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Value of the key in the section, or "" when there is none
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            string section = "";
            foreach (string l in File.ReadAllLines(path))
            {
                string line = l.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (eq > 0 && section.Equals(Section, StringComparison.OrdinalIgnoreCase) && line.Substring(0, eq).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }
    }
}
