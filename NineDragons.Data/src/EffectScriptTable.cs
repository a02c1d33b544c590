/*
 * Parses an effect script into a name-to-number "where" table and a set of effect definitions
 * keyed by id. Load runs a small state machine over the lines. State 0 waits for the first "{"
 * line, state 1 fills the where table until a line starting with "}", and state 2 gathers each
 * later brace block and hands it to ParseBlock. Because the where table is complete before any
 * block is parsed, ParseBlock can resolve each effect's where name through WhereOf.
 */
using System;
using System.Collections.Generic;

namespace NineDragons.Data
{
    /// <summary>
    /// Holds one parsed block; ValueType stays null and ProcessFlag and Index stay 0 when the block
    /// has no recognised value type.
    /// </summary>
    public sealed class EffectDef
    {
        public int Id;
        public string WhereName;
        public int WhereNum;
        public string[] Properties;
        public string ValueType;
        public int ProcessFlag;
        public int Index;
    }

    public sealed class EffectScriptTable
    {
        static readonly HashSet<string> ValueTypes = new HashSet<string>
        { "add_value", "add_percent", "sub_value", "sub_percent" };

        readonly Dictionary<string, int> _whereByName = new Dictionary<string, int>();
        readonly Dictionary<int, EffectDef> _effects = new Dictionary<int, EffectDef>();

        public IReadOnlyDictionary<string, int> WhereByName { get { return _whereByName; } }
        public IReadOnlyDictionary<int, EffectDef> Effects { get { return _effects; } }

        public int WhereTableCount { get { return _whereByName.Count; } }
        public int EffectCount { get { return _effects.Count; } }

        /// <summary>
        /// Unknown names and null both map to 0.
        /// </summary>
        public int WhereOf(string name)
        {
            int v;
            return name != null && _whereByName.TryGetValue(name, out v) ? v : 0;
        }

        /// <summary>
        /// Cuts at the first single '/', so any slash ends the useful part of the line.
        /// </summary>
        static string StripComment(string line)
        {
            int i = line.IndexOf('/');
            return i < 0 ? line : line.Substring(0, i);
        }

        public static EffectScriptTable Load(string path)
        {
            var t = new EffectScriptTable();
            var lines = TextLoader.ReadLines(path);

            int state = 0;
            bool inBlock = false;
            var block = new List<string>();

            foreach (string raw in lines)
            {
                string[] tok = TextLoader.Tokens(StripComment(raw));

                if (state <= 1)
                {
                    if (tok.Length == 0) continue;
                    if (state == 0)
                    {
                        if (tok[0] == "{") state = 1;
                    }
                    else
                    {
                        if (tok[0].StartsWith("}")) { state = 2; continue; }
                        int num;
                        if (tok.Length >= 2 && TextLoader.TryInt(tok[1], out num))
                        {
                            int probe;
                            // Rows whose name is itself a number are skipped, and a repeated name
                            // keeps its last number.
                            if (TextLoader.TryInt(tok[0], out probe)) continue;
                            t._whereByName[tok[0]] = num;
                        }
                    }
                }
                else
                {
                    if (!inBlock)
                    {
                        // Only the first token of the "{" line is checked; anything after it on
                        // that line is ignored.
                        if (tok.Length > 0 && tok[0] == "{") { inBlock = true; block.Clear(); }
                    }
                    else
                    {
                        if (tok.Length > 0 && tok[0].StartsWith("}")) { inBlock = false; ParseBlock(t, block); continue; }
                        // Only the first token of each line inside a block is kept, so a block
                        // holds one element per line.
                        if (tok.Length > 0) block.Add(tok[0]);
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// For elements 101, hp, max, add_value, 1, 0 this gives Id 101, WhereName hp, Properties
        /// [max], ValueType add_value, ProcessFlag 1 and Index 0. Blocks with fewer than two
        /// elements or a non-numeric id are dropped.
        /// </summary>
        static void ParseBlock(EffectScriptTable t, List<string> el)
        {
            if (el.Count < 2) return;
            int id;
            if (!TextLoader.TryInt(el[0], out id)) return;
            string whereName = el[1];

            int vti = -1;
            for (int i = 2; i < el.Count; i++)
            {
                if (ValueTypes.Contains(el[i])) { vti = i; break; }
            }

            var e = new EffectDef { Id = id, WhereName = whereName, WhereNum = t.WhereOf(whereName) };

            if (vti >= 0)
            {
                int n = vti - 2; if (n < 0) n = 0;
                e.Properties = new string[n];
                for (int i = 0; i < n; i++) e.Properties[i] = el[2 + i];
                e.ValueType = el[vti];
                // TryInt sets its output to 0 on failure, so a non-numeric flag or index reads as
                // 0.
                if (vti + 1 < el.Count) TextLoader.TryInt(el[vti + 1], out e.ProcessFlag);
                if (vti + 2 < el.Count) TextLoader.TryInt(el[vti + 2], out e.Index);
            }
            else
            {
                int n = el.Count - 2;
                e.Properties = new string[n];
                for (int i = 0; i < n; i++) e.Properties[i] = el[2 + i];
            }

            // A repeated id replaces the earlier definition.
            t._effects[id] = e;
        }
    }
}
