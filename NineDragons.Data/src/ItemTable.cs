/*
 * Reads a binary item file into weapon, cloth and accessory records keyed by item id. After a
 * 104-byte header the file is a run of sections, each opened by a 9-byte header giving a kind
 * flag, a record size and a row count. Load copies each row into a reusable buffer and decodes
 * fields at fixed offsets chosen by the flag. Flag 0 rows become weapons, flag 1 rows cloths and
 * flag 9 rows accessories; rows of any other flag are consumed and not stored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NineDragons.Data
{
    public sealed class WeaponRecord
    {
        public int Id;
        public sbyte SecondType;
        public short MinDamage, MaxDamage, Level;
        public ushort Durability;
        public sbyte Clan;
        /// <summary>
        /// Five option slots, each a seid and its value.
        /// </summary>
        public ushort[] OptionSeid = new ushort[5];
        public ushort[] OptionValue = new ushort[5];
    }

    public sealed class ClothRecord
    {
        public int Id;
        public sbyte SecondType;
        public ushort Rank, Defence, Durability;
        public short Stamina;
        public sbyte Clan;
        public byte Sex, Pocket;
        public ushort[] OptionSeid = new ushort[5];
        public ushort[] OptionValue = new ushort[5];
    }

    public sealed class AccessoryRecord
    {
        public int Id;
        public sbyte SecondType;
        public ushort Rank, Durability;
        public short RequiredLevel;
        public sbyte Clan;
        public ushort[] OptionSeid = new ushort[5];
        public ushort[] OptionValue = new ushort[5];
    }

    public sealed class ItemTable
    {
        /// <summary>
        /// Accepted ids run from 1 to 29999.
        /// </summary>
        public const int ItemMax = 30000;

        readonly Dictionary<int, WeaponRecord> _weapons = new Dictionary<int, WeaponRecord>();
        readonly Dictionary<int, ClothRecord> _clothes = new Dictionary<int, ClothRecord>();
        readonly Dictionary<int, AccessoryRecord> _accessories = new Dictionary<int, AccessoryRecord>();

        public IReadOnlyDictionary<int, WeaponRecord> Weapons { get { return _weapons; } }
        public IReadOnlyDictionary<int, ClothRecord> Clothes { get { return _clothes; } }
        public IReadOnlyDictionary<int, AccessoryRecord> Accessories { get { return _accessories; } }
        /// <summary>
        /// Counts sections with a usable record size, whether or not their rows end up stored.
        /// </summary>
        public int SectionCount { get; private set; }
        /// <summary>
        /// These count every accepted row, so a repeated id is counted twice while the dictionary
        /// keeps only the last record.
        /// </summary>
        public int WeaponCount { get; private set; }
        public int ClothCount { get; private set; }
        public int AccessoryCount { get; private set; }

        public bool TryGetWeapon(int id, out WeaponRecord r) { return _weapons.TryGetValue(id, out r); }
        public bool TryGetCloth(int id, out ClothRecord r) { return _clothes.TryGetValue(id, out r); }
        public bool TryGetAccessory(int id, out AccessoryRecord r) { return _accessories.TryGetValue(id, out r); }

        public static ItemTable Load(string path)
        {
            var t = new ItemTable();
            byte[] f = File.ReadAllBytes(path);
            var c = new ByteCursor(f, 104);
            var rec = new byte[4096];

            // Nine bytes is the section header: a signed flag byte, a 32-bit record size, a 16-bit
            // row count and two more bytes that are read and discarded.
            while (c.CanRead(9))
            {
                int itemFlag = c.I8();
                uint recordSize = c.U32();
                int rows = c.U16();
                c.U16();

                // Flag 2 sections use 108 bytes per row whatever their header says.
                uint itemSize = itemFlag == 2 ? 108u : recordSize;
                // A size of 0 or above the 4096-byte buffer cannot be decoded. With rows still to
                // skip, the loop stops, since their length is unknown; an empty section just moves
                // on to the next header.
                if (itemSize == 0 || itemSize > (uint)rec.Length)
                {
                    if (rows != 0) break;
                    continue;
                }
                t.SectionCount++;

                for (int i = 0; i < rows; i++)
                {
                    // A truncated last row ends the load and returns what was read so far.
                    if (!c.CanRead((int)itemSize)) return t;
                    Array.Copy(f, c.Pos, rec, 0, (int)itemSize);
                    c.Skip((int)itemSize);
                    // The id is a signed 16-bit value at bytes 2 and 3; rows with an id out of
                    // range are skipped after their bytes are consumed.
                    int id = ByteCursor.I16At(rec, 2);
                    if (id <= 0 || id >= ItemMax) continue;

                    if (itemFlag == 0)
                    {
                        var w = new WeaponRecord();
                        w.Id = id;
                        w.SecondType = (sbyte)rec[1];
                        w.MinDamage = ByteCursor.I16At(rec, 17);
                        w.MaxDamage = ByteCursor.I16At(rec, 19);
                        w.Durability = ByteCursor.U16At(rec, 21);
                        w.Level = ByteCursor.I16At(rec, 31);
                        w.Clan = (sbyte)rec[43];
                        for (int k = 0; k < 5; k++)
                        {
                            // Slots are 8 bytes apart, with the value 2 bytes after the seid, so
                            // slot 2 reads its seid at 144 and its value at 146.
                            w.OptionSeid[k] = ByteCursor.U16At(rec, 128 + k * 8);
                            w.OptionValue[k] = ByteCursor.U16At(rec, 130 + k * 8);
                        }
                        t._weapons[id] = w;
                        t.WeaponCount++;
                    }
                    else if (itemFlag == 1)
                    {
                        var cl = new ClothRecord();
                        cl.Id = id;
                        cl.SecondType = (sbyte)rec[1];
                        cl.Rank = ByteCursor.U16At(rec, 8);
                        cl.Clan = (sbyte)rec[45];
                        cl.Sex = rec[47];
                        cl.Defence = ByteCursor.U16At(rec, 70);
                        cl.Stamina = ByteCursor.I16At(rec, 72);
                        cl.Durability = ByteCursor.U16At(rec, 79);
                        cl.Pocket = rec[128];
                        for (int k = 0; k < 5; k++)
                        {
                            // Cloth slots start at 82, so slot 1 reads its seid at 90 and its
                            // value at 92.
                            cl.OptionSeid[k] = ByteCursor.U16At(rec, 82 + k * 8);
                            cl.OptionValue[k] = ByteCursor.U16At(rec, 84 + k * 8);
                        }
                        t._clothes[id] = cl;
                        t.ClothCount++;
                    }
                    else if (itemFlag == 9)
                    {
                        var a = new AccessoryRecord();
                        a.Id = id;
                        a.SecondType = (sbyte)rec[1];
                        a.Rank = ByteCursor.U16At(rec, 8);
                        a.Clan = (sbyte)rec[24];
                        a.Durability = ByteCursor.U16At(rec, 26);
                        a.RequiredLevel = ByteCursor.I16At(rec, 70);
                        for (int k = 0; k < 5; k++)
                        {
                            // Accessory slots start at 30, so slot 4 reads its seid at 62 and its
                            // value at 64.
                            a.OptionSeid[k] = ByteCursor.U16At(rec, 30 + k * 8);
                            a.OptionValue[k] = ByteCursor.U16At(rec, 32 + k * 8);
                        }
                        t._accessories[id] = a;
                        t.AccessoryCount++;
                    }
                }
            }
            return t;
        }
    }
}
