/*
 * Loads a set-item script into per-item records and a per-group table of tier bonuses. Load skips
 * the header line and requires eleven integer columns on every other row. It stores each row under
 * its item id and, when group and tier are in range, copies the row's three seid/value pairs into
 * the tier arrays that GetTier reads.
 */
using System.Collections.Generic;

namespace NineDragons.Data
{
    public sealed class SetItem
    {
        public int ItemId;
        public ushort Group;
        public byte InItem;
        public ushort[] Seid = new ushort[3];
        public ushort[] Value = new ushort[3];
    }

    public sealed class SetScriptTable
    {
        public const int ItemMax = 30000;
        public const int SetMaxGroup = 512;

        public int Count { get; private set; }

        readonly Dictionary<int, SetItem> _items = new Dictionary<int, SetItem>();
        /* [group][tier(1..5)][slot] */
        readonly ushort[,,] _tierSeid = new ushort[SetMaxGroup, 6, 3];
        /// <summary>
        /// Group 0 and tier index 0 are never written.
        /// </summary>
        readonly ushort[,,] _tierVal = new ushort[SetMaxGroup, 6, 3];

        public IReadOnlyDictionary<int, SetItem> Items { get { return _items; } }

        public bool TryGetItem(int itemId, out SetItem item) { return _items.TryGetValue(itemId, out item); }

        /// <summary>
        /// Unknown items give group 0, which GetTier treats as no group.
        /// </summary>
        public int GroupOf(int itemId)
        {
            SetItem s;
            return _items.TryGetValue(itemId, out s) ? s.Group : 0;
        }

        /// <summary>
        /// Always returns new three-element arrays, all zero when group or tier is out of range or
        /// the tier was never loaded.
        /// </summary>
        public void GetTier(int group, int tier, out ushort[] seid, out ushort[] value)
        {
            seid = new ushort[3]; value = new ushort[3];
            if (group <= 0 || group >= SetMaxGroup || tier < 1 || tier > 5) return;
            for (int i = 0; i < 3; i++)
            {
                seid[i] = _tierSeid[group, tier, i];
                value[i] = _tierVal[group, tier, i];
            }
        }

        public static SetScriptTable Load(string path)
        {
            var t = new SetScriptTable();
            var lines = TextLoader.ReadLines(path);
            bool first = true;
            foreach (string raw in lines)
            {
                if (first) { first = false; continue; }
                string[] tok = TextLoader.Tokens(raw);
                int grp, item, inItem, s1, v1, s2, v2, s3, v3;
                if (tok.Length < 11) continue;
                if (!TextLoader.TryInt(tok[0], out grp)) continue;
                // Columns 1 and 4 must be integers but are otherwise ignored.
                if (!TextLoader.TryInt(tok[1], out _)) continue;
                if (!TextLoader.TryInt(tok[2], out item)) continue;
                if (!TextLoader.TryInt(tok[3], out inItem)) continue;
                if (!TextLoader.TryInt(tok[4], out _)) continue;
                if (!TextLoader.TryInt(tok[5], out s1)) continue;
                if (!TextLoader.TryInt(tok[6], out v1)) continue;
                if (!TextLoader.TryInt(tok[7], out s2)) continue;
                if (!TextLoader.TryInt(tok[8], out v2)) continue;
                if (!TextLoader.TryInt(tok[9], out s3)) continue;
                if (!TextLoader.TryInt(tok[10], out v3)) continue;
                // The item-id check runs after all parsing, so a row must parse fully before any
                // of it is stored.
                if (item <= 0 || item >= ItemMax) continue;

                var s = new SetItem
                {
                    ItemId = item, Group = (ushort)grp, InItem = (byte)inItem,
                    Seid = { [0] = (ushort)s1, [1] = (ushort)s2, [2] = (ushort)s3 },
                    Value = { [0] = (ushort)v1, [1] = (ushort)v2, [2] = (ushort)v3 },
                };
                t._items[item] = s;
                // Rows outside these ranges still get an item record but add no tier bonus, and a
                // later row for the same group and tier overwrites the earlier bonus. For example,
                // row "3 0 1201 2 0 11 5 ..." sets _tierSeid[3,2,0] to 11 and _tierVal[3,2,0] to
                // 5.
                if (grp > 0 && grp < SetMaxGroup && inItem >= 1 && inItem <= 5)
                {
                    t._tierSeid[grp, inItem, 0] = (ushort)s1; t._tierVal[grp, inItem, 0] = (ushort)v1;
                    t._tierSeid[grp, inItem, 1] = (ushort)s2; t._tierVal[grp, inItem, 1] = (ushort)v2;
                    t._tierSeid[grp, inItem, 2] = (ushort)s3; t._tierVal[grp, inItem, 2] = (ushort)v3;
                }
                t.Count++;
            }
            return t;
        }
    }
}
