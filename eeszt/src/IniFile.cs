/*
 * Keeps settings in one text file of [section] headers and key=value lines, reading the whole file
 * again on each call and holding only its path. Read walks the lines, tracking the latest header,
 * and returns the trimmed text after the first '=' of the first matching key. Write replaces a
 * matching line in place, else adds the line at the end of the section, else appends a new
 * section. It then saves all lines as UTF-8 without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace eeszt
{
    /// <summary>
    /// Windows-style ini file: [section] headers and key=value lines, names compared without case.
    /// Read gives the default for a missing key; Write creates the file and its folder.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        public string Read(string key, string section, string defaultValue)
        {
            // Stays null until the first header, so key lines above any section never match.
            string current = null;
            if (!File.Exists(path)) return defaultValue;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (current != null && string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                {
                    // eq > 0 skips lines with no key before '='; the value keeps any later '=', so
                    // "u=a=b" gives "a=b".
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            return defaultValue;
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
            // -1 means the section was not found, -2 that the key was replaced; any other value is
            // the index where the new line goes.
            int sectionEnd = -1;
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    // A matching header puts the insertion point right under it, so an empty
                    // section gets the key there; a repeated section moves it to the later copy.
                    if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) sectionEnd = i + 1;
                    continue;
                }
                if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) continue;
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    sectionEnd = -2;
                    break;
                }
                // Only non-blank lines move the insertion point, so for "[db]","a=1","","[x]" the
                // new line goes to index 2, before the blank line.
                if (line != "") sectionEnd = i + 1;
            }
            if (sectionEnd == -1)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else if (sectionEnd >= 0)
                lines.Insert(sectionEnd, key + "=" + value);
            string dir = Path.GetDirectoryName(path);
            // A bare file name gives an empty folder part, and there is nothing to create.
            if (dir != "") Directory.CreateDirectory(dir);
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }
    }
}
