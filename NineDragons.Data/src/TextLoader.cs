/*
 * Shared text helpers: reads a file as lines with one char per byte, splits lines into space- or
 * tab-separated tokens, and parses numbers independently of culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NineDragons.Data
{
    internal static class TextLoader
    {
        /// <summary>
        /// Each byte becomes the char with the same code, so no encoding is decoded. '\r' is
        /// dropped wherever it appears, blank inner lines are kept, and a final line is added only
        /// if it is non-empty.
        /// </summary>
        public static List<string> ReadLines(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            var lines = new List<string>();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < b.Length; i++)
            {
                byte c = b[i];
                if (c == '\n') { lines.Add(sb.ToString()); sb.Clear(); continue; }
                if (c == '\r') continue;
                sb.Append((char)c);
            }
            if (sb.Length > 0) lines.Add(sb.ToString());
            return lines;
        }

        private static readonly char[] Ws = { ' ', '\t' };

        public static string[] Tokens(string line)
        {
            return line.Split(Ws, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool TryInt(string s, out int v) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }
        public static bool TryDouble(string s, out double v) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
    }
}
