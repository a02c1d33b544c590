/*
 * Loads a text file of named numeric parameters and named sections of token rows into two
 * dictionaries, then serves lookups from them. Load walks the lines once, strips "//" comments and
 * tokenizes each line, and a current-section string decides where each row goes. Rows before the
 * first START_ line, or inside START_PARAM, become parameters. Rows inside other START_ blocks are
 * kept raw, and rows after an END_ line are dropped until the next START_.
 */
using System;
using System.Collections.Generic;

namespace NineDragons.Data
{
    public sealed class BattleParameters
    {
        readonly Dictionary<string, double[]> _params = new Dictionary<string, double[]>();
        readonly Dictionary<string, List<string[]>> _sections = new Dictionary<string, List<string[]>>();

        public IReadOnlyDictionary<string, double[]> Parameters { get { return _params; } }
        public IReadOnlyDictionary<string, List<string[]>> Sections { get { return _sections; } }
        public int ParameterCount { get { return _params.Count; } }
        public int SectionCount { get { return _sections.Count; } }

        /// <summary>
        /// Returns the first value, so a row "speed 3 4" yields 3, while a missing name yields the
        /// fallback.
        /// </summary>
        public double Get(string name, double fallback = 0)
        {
            double[] v;
            if (!_params.TryGetValue(name, out v) || v.Length == 0) return fallback;
            return v[0];
        }

        /// <summary>
        /// Out-of-range indexes are clamped rather than rejected: for values 10 20 30, index 5
        /// gives 30 and index -1 gives 10.
        /// </summary>
        public double Get(string name, int classIndex, double fallback = 0)
        {
            double[] v;
            if (!_params.TryGetValue(name, out v) || v.Length == 0) return fallback;
            if (classIndex < 0) classIndex = 0;
            if (classIndex >= v.Length) classIndex = v.Length - 1;
            return v[classIndex];
        }

        /// <summary>
        /// Everything from the first "//" on is discarded, including a "//" inside a value.
        /// </summary>
        static string StripComment(string line)
        {
            int i = line.IndexOf("//", StringComparison.Ordinal);
            return i < 0 ? line : line.Substring(0, i);
        }

        public static BattleParameters Load(string path)
        {
            var t = new BattleParameters();
            string section = "PARAM";
            foreach (string raw in TextLoader.ReadLines(path))
            {
                string[] tok = TextLoader.Tokens(StripComment(raw));
                if (tok.Length == 0) continue;
                string first = tok[0];

                if (first.StartsWith("START_"))
                {
                    // Reopening a section name appends to its existing list instead of replacing
                    // it.
                    section = first.Substring("START_".Length);
                    if (!t._sections.ContainsKey(section)) t._sections[section] = new List<string[]>();
                    continue;
                }
                if (first.StartsWith("END_"))
                {
                    section = "NONE";
                    continue;
                }

                if (section == "PARAM")
                {
                    // Tokens that fail to parse as numbers are skipped, so "rate x 2" stores just
                    // 2. A name with no numeric value is not stored, and a repeated name
                    // overwrites the earlier one.
                    if (tok.Length < 2) continue;
                    var vals = new List<double>();
                    for (int k = 1; k < tok.Length; k++)
                    {
                        double d;
                        if (TextLoader.TryDouble(tok[k], out d)) vals.Add(d);
                    }
                    if (vals.Count > 0) t._params[first] = vals.ToArray();
                }
                else if (section != "NONE")
                {
                    // The whole token array is kept, first token included.
                    t._sections[section].Add(tok);
                }
            }
            return t;
        }
    }
}
