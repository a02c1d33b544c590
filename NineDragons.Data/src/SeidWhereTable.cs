/*
 * Loads a text table mapping seid numbers to a where code and a value type, each held as a byte in
 * fixed arrays indexed by seid.
 */
namespace NineDragons.Data
{
    /* id where valuetype */
    public sealed class SeidWhereTable
    {
        public const int SeidMax = 4096;
        readonly byte[] _where = new byte[SeidMax];
        readonly byte[] _valueType = new byte[SeidMax];

        public int Count { get; private set; }
        /// <summary>
        /// Seid 0, out-of-range seids and unlisted seids all give 0, which is why IsMapped treats a
        /// where code of 0 as unmapped.
        /// </summary>
        public int WhereOf(int seid) { return seid > 0 && seid < SeidMax ? _where[seid] : 0; }
        public int ValueTypeOf(int seid) { return seid > 0 && seid < SeidMax ? _valueType[seid] : 0; }
        public bool IsMapped(int seid) { return seid > 0 && seid < SeidMax && _where[seid] != 0; }

        public static SeidWhereTable Load(string path)
        {
            var t = new SeidWhereTable();
            foreach (string raw in TextLoader.ReadLines(path))
            {
                if (raw.Length == 0) continue;
                char lead = raw[0];
                // Only the first character is checked, so an indented comment line falls through
                // to parsing.
                if (lead == ';' || lead == '#') continue;
                string[] tok = TextLoader.Tokens(raw);
                int id, where, vt;
                if (tok.Length < 3) continue;
                if (!TextLoader.TryInt(tok[0], out id)) continue;
                if (!TextLoader.TryInt(tok[1], out where)) continue;
                if (!TextLoader.TryInt(tok[2], out vt)) continue;
                if (id <= 0 || id >= SeidMax) continue;
                // Values are truncated to a byte, so 300 is stored as 44. A repeated id overwrites
                // the earlier one, and Count counts each accepted line.
                t._where[id] = (byte)where;
                t._valueType[id] = (byte)vt;
                t.Count++;
            }
            return t;
        }
    }
}
