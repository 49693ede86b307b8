/*
 * Keeps per-user string settings in a dictionary, read once from a key=value text file in the
 * application data folder when Prefs is first used. Every Set rewrites the whole file. A single
 * lock guards both reads and writes, so any thread may use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PowerpointTimeroverlay
{
    /// <summary>Per-user key=value settings in the application data folder.</summary>
    internal static class Prefs
    {
        private static readonly string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PowerpointTimeroverlay", "prefs.txt");
        /// <summary>
        /// Each line is split at its first '=', so a value may contain '='; lines with no '=' or an
        /// empty key are skipped.
        /// </summary>
        private static readonly Dictionary<string, string> Values = !File.Exists(file) ? new Dictionary<string, string>()
            : File.ReadAllLines(file).Where(line => line.IndexOf('=') > 0)
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));

        public static string Get(string key, string def)
        {
            // The readonly path string serves as the lock object for all access to Values and the
            // file.
            lock (file)
            {
                string v;
                return Values.TryGetValue(key, out v) ? v : def;
            }
        }

        public static bool GetBool(string key, bool def)
        {
            bool b;
            // Reads "True" or "false" in any letter case; a missing or unreadable value gives def.
            return bool.TryParse(Get(key, string.Empty), out b) ? b : def;
        }

        /// <summary>
        /// bool.ToString writes "True" or "False", which GetBool reads back.
        /// </summary>
        public static void Set(string key, bool value) { Set(key, value.ToString()); }

        public static void Set(string key, string value)
        {
            lock (file)
            {
                // Newlines become spaces because every pair must fit on one line of the file; null
                // is stored as an empty string.
                Values[key] = (value ?? string.Empty).Replace("\n", " ");
                // Creates the folder on the first write, since reading only needs to check that
                // the file exists.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, Values.Select(p => p.Key + "=" + p.Value));
            }
        }
    }
}
