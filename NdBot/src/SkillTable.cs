/*
 * Decodes the binary skill table into SkillDef rows keyed by id, walking records one after another
 * from a fixed header offset. Record length depends on embedded length bytes and counts, so
 * misreading one of them shifts every record after it. Parsing stops at id -1, at the end of the
 * buffer or at the first out-of-range read, and keeps the rows already decoded. An optional
 * tab-separated names file in the same directory adds names, and UsableWith checks a skill's
 * weapon class against the equipped one.
 */
using System.Collections.Generic;
using System.IO;

namespace NdBot;

/// <summary>One decoded row of the martial-art skill table.</summary>
public sealed class SkillDef
{
    public short Id;
    public sbyte UsefulType;
    public sbyte WeaponCType;
    public sbyte WeaponSType;
    public sbyte TargetType;
    public float Distance;
    public float Radius;
    public short MaxDamage;
    /// <summary>
    /// CycleMs and CastMs are computed in Load from three 32-bit values of the first segment, not
    /// stored as such.
    /// </summary>
    public int CycleMs;
    public int CastMs;
    public short MotionMale;
    public short ForceCost;
    public short MotionFemale;
    public short StanceMale;
    public short StanceFemale;

    public override string ToString() =>
        $"id={Id} loai={UsefulType} tam={Distance:0.##}" +
        (Radius > 0f ? $" banKinh={Radius:0.##}" : "") +
        " doi vu khi=" + (WeaponCType < 0 ? "bat ky" : WeaponCType.ToString());
}

/// <summary>
/// The martial-art skill table, decoded from the client's skill_table.bsk.
/// A skill is USABLE only when iUsefulType = DAMAGE_PLAY(2) AND its weapon
/// class matches the weapon equipped (iWeaponCType; -1 = any).
/// </summary>
public sealed class SkillTable
{
    /// <summary>
    /// Records start at this offset; the bytes before it are skipped unread.
    /// </summary>
    const int FileHeader = 0x68;
    readonly Dictionary<short, SkillDef> _byId = new();
    /// <summary>
    /// Keyed by int, while skill ids are short.
    /// </summary>
    readonly Dictionary<int, string> _names = new();   // friendly names
    public int Count => _byId.Count;
    /// <summary>
    /// Returns null for an id not in the table.
    /// </summary>
    public SkillDef? Get(short id) => _byId.TryGetValue(id, out var s) ? s : null;
    /// <summary>
    /// Returns an empty string when no name was loaded.
    /// </summary>
    public string NameOf(int id) => _names.TryGetValue(id, out var n) ? n : "";

    public static SkillTable Load(string path)
    {
        var t = new SkillTable();
        byte[] b = File.ReadAllBytes(path);
        int o = FileHeader;
        try
        {
            // Each pass needs at least the 2-byte id; a shorter tail ends the loop.
            while (o + 2 <= b.Length)
            {
                short id = System.BitConverter.ToInt16(b, o); o += 2;
                // -1 marks the end of the records.
                if (id == -1) break;
                // The name is one length byte (0–255) followed by that many bytes, skipped unread.
                int nl = b[o]; o += 1 + nl;
                // These four bytes are read relative to the position after the name, before the
                // next 10 + 23 + 5 = 38 bytes are skipped to reach the distance.
                sbyte useful = (sbyte)b[o + 4], weaponC = (sbyte)b[o + 7];
                sbyte target = (sbyte)b[o + 5], weaponS = (sbyte)b[o + 8];
                o += 10;
                o += 23;
                o += 5;
                // Distance and radius are consecutive floats at the start of a 16-byte block.
                float dist = System.BitConverter.ToSingle(b, o);
                float radius = System.BitConverter.ToSingle(b, o + 4);
                o += 16;
                o += 7;
                // Stance and motion values come from offsets 0, 2, 4 and 10 of a 16-byte block;
                // the other bytes are not read.
                short stMale      = System.BitConverter.ToInt16(b, o);
                short stFemale    = System.BitConverter.ToInt16(b, o + 2);
                short motionMale  = System.BitConverter.ToInt16(b, o + 4);
                short motionFemale = System.BitConverter.ToInt16(b, o + 10);
                o += 16;
                // Desc string first
                int dlen = b[o]; o += 1 + dlen;
                short maxDmg = 0, forceCost = 0;
                int cycleMs = 0, castMs = 0;
                // Every record has 12 segments. Only the first supplies damage, force cost and
                // timing, but all 12 must be walked to reach the next record.
                for (int seg = 0; seg < 12; seg++)
                {
                    if (seg == 0)
                    {
                        maxDmg    = System.BitConverter.ToInt16(b, o + 2);
                        forceCost = System.BitConverter.ToInt16(b, o + 8);
                        // Offsets 41, 45 and 49 inside the 66-byte segment block.
                        int phyH = System.BitConverter.ToInt32(b, o + 16 + 16 + 4 + 1 + 4);
                        int magH = System.BitConverter.ToInt32(b, o + 16 + 16 + 4 + 1 + 8);
                        int tgtH = System.BitConverter.ToInt32(b, o + 16 + 16 + 4 + 1 + 12);
                        // Example: phyH=3000, magH=2000, tgtH=1000 gives cycleMs=60 and
                        // castMs=5000*1000/2560=1953. The 1000L keeps the multiply from
                        // overflowing int.
                        cycleMs = (phyH + magH + tgtH) / 100;
                        castMs = (int)((phyH + magH) * 1000L / 2560);
                    }
                    o += 66;
                    // This count sits in the last two bytes of the 66-byte block; its 6-byte entries follow.
                    short a = System.BitConverter.ToInt16(b, o - 2);
                    // A zero or negative count adds nothing.
                    if (a > 0) o += a * 6;
                    // A second 2-byte count follows the first count's entries, and its entries are
                    // 8 bytes each.
                    short btn = System.BitConverter.ToInt16(b, o); o += 2;
                    if (btn > 0) o += btn * 8;
                }
                // A repeated id replaces the earlier row.
                t._byId[id] = new SkillDef {
                    Id = id, UsefulType = useful, WeaponCType = weaponC, WeaponSType = weaponS,
                    TargetType = target, Distance = dist, Radius = radius, MaxDamage = maxDmg,
                    CycleMs = cycleMs, CastMs = castMs,
                    MotionMale = motionMale, MotionFemale = motionFemale,
                    ForceCost = forceCost, StanceMale = stMale, StanceFemale = stFemale,
                };
            }
        }
        catch { /* partial table still useful up to the parse point */ }

        // Overlay friendly names from skill_names.tsv if present.
        try
        {
            // The names file is looked up next to the table; a null directory falls back to ".".
            string namesPath = Path.Combine(Path.GetDirectoryName(path) ?? ".", "skill_names.tsv");
            if (File.Exists(namesPath))
                foreach (var ln in File.ReadAllLines(namesPath))
                {
                    int tab = ln.IndexOf('\t');
                    // tab > 0 requires a non-empty numeric id before the first tab. The name is
                    // everything after that tab; other lines are skipped.
                    if (tab > 0 && int.TryParse(ln.AsSpan(0, tab), out int id))
                        t._names[id] = ln[(tab + 1)..];
                }
        }
        catch { }
        return t;
    }

    /// <summary>Does the held weapon satisfy this skill?
    /// cWeaponCType -1 means any weapon.</summary>
    public static bool UsableWith(SkillDef sk, int equippedCType)
    {
        // A null definition is never usable.
        if (sk == null) return false;
        if (sk.WeaponCType < 0) return true;
        // Needs an exact class match, so bare hands (-1) pass only skills whose class is negative.
        return sk.WeaponCType == equippedCType;
    }
}
