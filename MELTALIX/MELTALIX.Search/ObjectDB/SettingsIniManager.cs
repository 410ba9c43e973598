using System;
using System.Collections.Generic;
using System.IO;

namespace MELTALIX.Search.ObjectDB
{
    /// <summary>
    /// Reads the deep search settings from DeepSearchSettings.ini beside the plug-in, on every call:
    /// [Database] DatabasePath (environment variables expanded) and FreeSpacePercentage.
    /// </summary>
    public class SettingsIniManager
    {
        public const string FileName = "DeepSearchSettings.ini";
        public const int DefaultFreeSpacePercentage = 10;

        /// <summary>
        /// The databases' folder used when the settings name none or an unresolved one.
        /// </summary>
        public static readonly string DefaultDatabasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VIVOTEK Inc", "Milestone", "ObjectMetaInfo");

        public SettingsIniManager()
            : this(Path.Combine(Path.GetDirectoryName(new Uri(typeof(SettingsIniManager).Assembly.CodeBase).LocalPath), FileName))
        {
        }

        public SettingsIniManager(string iniFilePath)
        {
            IniFilePath = iniFilePath;
        }

        public string IniFilePath { get; }

        /// <summary>
        /// The folder of the databases; never empty.
        /// </summary>
        public string GetDatabasePath()
        {
            string path = Environment.ExpandEnvironmentVariables(Read("Database", "DatabasePath") ?? string.Empty).Trim();
            return path.Length == 0 || path.Contains("%") ? DefaultDatabasePath : Path.GetFullPath(path);
        }

        /// <summary>
        /// The free space, in percent of the drive, that clean-up keeps.
        /// </summary>
        public int GetFreeSpacePercentage()
        {
            int percentage;
            return int.TryParse(Read("Database", "FreeSpacePercentage"), out percentage) && percentage >= 0 && percentage <= 100 ? percentage : DefaultFreeSpacePercentage;
        }

        private string Read(string section, string key)
        {
            if (!File.Exists(IniFilePath))
            {
                return null;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(IniFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith(";") || line.StartsWith("#") || line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    string name = line.Substring(0, line.IndexOf('=')).Trim();
                    if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }
            }
            return null;
        }
    }
}
