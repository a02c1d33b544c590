/*
 * Reads a binary monster file into records keyed by a raw id derived from each monster's mob
 * number. Records follow a 104-byte header back to back with no size prefix. Load therefore steps
 * over every field in order, reading the ones it keeps and skipping the rest by their byte widths.
 * Any width that differs from the file's layout would misalign every later record.
 */
using System.Collections.Generic;
using System.IO;

namespace NineDragons.Data
{
    public sealed class MonsterRecord
    {
        /// <summary>
        /// RawId is MobId minus 4000, so mob 4123 has raw id 123.
        /// </summary>
        public int RawId, MobId;
        public short Level;
        public int Hp;
        public short AtkMin, AtkMax, Delay;
        public float AtkRange, Sight, Chase;
        public sbyte AiTarget, AiAtk, GroupAttack;
        public uint RespawnMin, RespawnMax;
        public uint Exp, SkillExp, Honor, Fame;
    }

    public sealed class MonsterTable
    {
        public const int MonRefMax = 16000;
        readonly Dictionary<int, MonsterRecord> _mobs = new Dictionary<int, MonsterRecord>();

        public IReadOnlyDictionary<int, MonsterRecord> Monsters { get { return _mobs; } }
        /// <summary>
        /// Counts every record parsed, one per loop pass.
        /// </summary>
        public int Count { get; private set; }

        public bool TryGet(int rawId, out MonsterRecord r) { return _mobs.TryGetValue(rawId, out r); }

        public static MonsterTable Load(string path)
        {
            var t = new MonsterTable();
            var c = new ByteCursor(File.ReadAllBytes(path), 104);

            // There is no record count; the loop ends at the end of data or at a mob number that
            // fails the range test below. Reads past the end yield zeros instead of throwing, so a
            // record cut short is still stored with zeroed tail fields.
            while (c.Pos + 2 <= c.Length)
            {
                ushort mob = c.U16();
                // Accepted mob numbers run from 4001 to 19999, giving raw ids 1 to 15999. 0xFFFF
                // or any other number outside that range ends the whole load, not just this
                // record.
                if (mob == 0xFFFF || mob <= 4000 || mob >= 20000) break;
                int rawId = mob - 4000;

                short level = c.I16();
                c.I8();                       /* my_class */
                c.U16();                      /* race */
                c.I8();
                c.I8();
                // The name has a one-byte length prefix, which makes it the only variable-length
                // field, so every later offset depends on it.
                byte nameLen = c.U8();
                c.Skip(nameLen);              /* name[] */
                c.I16(); c.I8(); c.I8();      /* name_id, group, area */
                int hp = c.I32();             /* hit */
                c.I16(); c.I16();             /* v_rate, m_rate */
                c.I32();                      /* delay_normal */
                c.I8();                       /* type */
                c.Skip(24);
                c.I8();                       /* Lucky */
                c.Skip(8);                        /* Item[4]+Money[4] */
                c.Skip(2);                        /* MoneyProb */
                c.I16(); c.I16();                 /* AP, DP */
                c.I16(); c.I16();                 /* MagicPower, MagicRegist */
                c.Skip(2);                        /* Continent */
                short atkMin = c.I16();
                short atkMax = c.I16();
                c.Skip(4);                        /* CrossX, CrossY */
                short delay = c.I16();
                c.Skip(4);                        /* move_speed */
                // Read as a float, unlike the integer attack and delay fields before it.
                float range = c.F32();
                c.Skip(4 + 4);                    /* magic_range, magic_delay */
                c.Skip(26);                       /* magic_info[2] */
                // Together these skip 153 bytes.
                c.Skip(1 + 4); c.Skip(46 + 1 + 92 + 3 + 6); /* Summon[] .. End_fire */
                float sight = c.F32();
                float chase = c.F32();
                sbyte aiTarget = c.I8();
                c.I8();
                sbyte aiAtk = c.I8();
                c.I8(); c.I8();
                sbyte groupAtk = c.I8();
                c.I8();
                c.Skip(2);                        /* move_range, group_alert_range */
                c.Skip(12);                       /* alert_mob_name[2] */
                c.Skip(1);                        /* advanced */
                uint exp = c.U32();
                uint skillExp = c.U32();
                c.I8();                           /* exp_range */
                uint honor = c.U32();
                uint fame = c.U32();
                c.U32(); c.U32();                 /* clan_exp, clan_fame */
                c.I8();                           /* exp_option */
                c.U32();                          /* honor_range */
                c.U32();                          /* fame_range */
                c.Skip(4);                        /* element */
                c.Skip(540);                      /* Merit[270] */
                c.Skip(4);                        /* kind */
                uint respawnStart = c.U32();
                uint respawnEnd = c.U32();
                c.I8();                           /* genocide */

                if (rawId >= 0 && rawId < MonRefMax)
                {
                    // Fallbacks apply here. Non-positive HP becomes 100, and non-positive attack
                    // or delay becomes 1 or 2000. An AtkMax below AtkMin takes AtkMin, so 50/30
                    // gives 50/50. A range of 0.5 or less becomes 2. A respawn start of 0 becomes
                    // 15, and an end below the start takes the start, so 60/0 gives 60/60 and 0/10 gives 15/15.
                    var m = new MonsterRecord
                    {
                        RawId = rawId, MobId = mob,
                        Level = level, Hp = hp > 0 ? hp : 100,
                        AtkMin = atkMin > 0 ? atkMin : (short)1,
                        AtkMax = atkMax >= atkMin && atkMax > 0 ? atkMax : (atkMin > 0 ? atkMin : (short)1),
                        Delay = delay > 0 ? delay : (short)2000,
                        AtkRange = range > 0.5f ? range : 2f,
                        Sight = sight, Chase = chase,
                        AiTarget = aiTarget, AiAtk = aiAtk, GroupAttack = groupAtk,
                        RespawnMin = respawnStart > 0 ? respawnStart : 15,
                        RespawnMax = respawnEnd >= (respawnStart > 0 ? respawnStart : 15) ? respawnEnd : (respawnStart > 0 ? respawnStart : 15),
                        Exp = exp, SkillExp = skillExp, Honor = honor, Fame = fame
                    };
                    // A repeated raw id replaces the earlier record while Count still rises.
                    t._mobs[rawId] = m;
                }
                t.Count++;
            }
            return t;
        }
    }
}
