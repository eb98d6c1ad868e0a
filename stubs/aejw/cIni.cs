// Stand-in for the aejw cIni INI-file class, which no package registry serves: only the members
// that ServiceLVision calls, reading and writing plain "[Section]" and "Key=Value" lines.
using System;
using System.Collections.Generic;
using System.IO;

namespace aejw
{
    public class cIni
    {
        private readonly string path;

        public cIni(string path)
        {
            this.path = path;
        }

        /// <summary>Returns the key's value, or the default when the file, section or key is missing.</summary>
        public string ReadValue(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int at = Find(lines, section, key, out _);
            return at < 0 ? defaultValue : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        /// <summary>Sets the key's value, adding the file, the section and the key as needed.</summary>
        public void WriteValue(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int at = Find(lines, section, key, out int end);
            string line = key + "=" + value;
            if (at >= 0) lines[at] = line;
            else if (end >= 0) lines.Insert(end, line);
            else lines.AddRange(new[] { "[" + section + "]", line });
            File.WriteAllLines(path, lines);
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        // Index of the key's line in the section, or -1; end is where the section ends, or -1 without it.
        private static int Find(List<string> lines, string section, string key, out int end)
        {
            end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    if (end >= 0) break;
                    if (string.Equals(line, "[" + section + "]", StringComparison.OrdinalIgnoreCase)) end = i + 1;
                }
                else if (end >= 0)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
                    if (line.Length > 0) end = i + 1;
                }
            }
            return -1;
        }
    }
}
