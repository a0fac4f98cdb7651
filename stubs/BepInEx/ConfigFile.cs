// Stand-in for BepInEx's config file: "Key = value" lines under "[Section]" lines. An entry the
// file does not hold is written to it with its default.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
        private string m_lastSection;

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (equals > 0 && !line.StartsWith("#")) m_values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            m_lastSection = section;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            if (m_values.TryGetValue(section + "." + key, out text))
                return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            string header = section == m_lastSection ? "" : "[" + section + "]\n\n";
            m_lastSection = section;
            // Only the new entry is appended, whereas BepInEx's ConfigFile rewrites the whole file
            // on save, adding type and default-value lines besides the description.
            File.AppendAllText(m_path, header + "## " + description + "\n" + key + " = " + defaultValue + "\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
