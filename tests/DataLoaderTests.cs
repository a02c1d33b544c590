/*
 * Checks the loaders in NineDragons.Data against small files built in the temp folder: binary
 * monster and item tables written field by field, and text scripts for set bonuses, effects, seid
 * places and battle parameters. Each binary helper writes fields in the widths and order the
 * loader reads, so one wrong size shifts every later field. The text cases mix good lines with
 * malformed ones to pin down which are kept, replaced, wrapped or dropped.
 */
using System.Text;
using NineDragons.Data;
using Xunit;

namespace Nd.Tests;

public class DataLoaderTests
{
    static string Temp(string name, byte[] data)
    {
        // A GUID in the name keeps files apart across tests and runs; nothing deletes them.
        var p = Path.Combine(Path.GetTempPath(), "ndtests-" + Guid.NewGuid().ToString("N") + "-" + name);
        File.WriteAllBytes(p, data);
        return p;
    }
    /// <summary>
    /// Latin1 maps each character to one byte, so the text reaches the loader byte for byte.
    /// </summary>
    static string TempText(string name, string text) => Temp(name, Encoding.Latin1.GetBytes(text));

    // One monster_ref record, written field by field in the order MonsterTable.Load reads them.
    static void Monster(BinaryWriter w, ushort mob, short level, string name, int hp, short atkMin, short atkMax,
                        short delay, float range, uint exp, uint respawnStart, uint respawnEnd)
    {
        w.Write(mob); w.Write(level); w.Write((sbyte)0); w.Write((ushort)0); w.Write((sbyte)0); w.Write((sbyte)0);
        // The name goes as a length byte and then its ASCII bytes, so the record's size grows with
        // the name.
        w.Write((byte)name.Length); w.Write(Encoding.ASCII.GetBytes(name));
        w.Write((short)0); w.Write((sbyte)0); w.Write((sbyte)0);
        w.Write(hp); w.Write(new byte[2 + 2 + 4 + 1 + 24 + 1 + 8 + 2 + 8 + 2]);
        w.Write(atkMin); w.Write(atkMax); w.Write(new byte[4]); w.Write(delay); w.Write(new byte[4]);
        w.Write(range); w.Write(new byte[8 + 26 + 5 + 148]);
        // 30 and 40 land in Sight and Chase, as the second record's asserts show; 7, 3 and 4 below
        // are written but never checked.
        w.Write(30f); w.Write(40f); w.Write(new byte[7 + 2 + 12 + 1]);
        w.Write(exp); w.Write(7u); w.Write((sbyte)0); w.Write(3u); w.Write(4u);
        w.Write(new byte[4 + 4 + 1 + 4 + 4 + 4 + 540 + 4]);
        w.Write(respawnStart); w.Write(respawnEnd); w.Write((sbyte)0);
    }

    [Fact]
    public void MonsterTable_ReadsRecordsWithFallbacksAndStopsAtEndMarker()
    {
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write(new byte[104]);
        // The wolf carries values the loader must repair: hp 0, attack min 50 above max 30, delay
        // 0, range 0.5 and a respawn end of 0.
        Monster(w, 4123, 5, "Wolf", 0, 50, 30, 0, 0.5f, 10, 60, 0);
        Monster(w, 4200, 12, "", 900, 20, 40, 1500, 3f, 500, 30, 90);
        // 0xFFFF where the next record's id would be ends the table, so 4300 is never read.
        w.Write((ushort)0xFFFF);
        Monster(w, 4300, 1, "Never", 1, 1, 1, 1, 1f, 1, 1, 1);
        var t = MonsterTable.Load(Temp("monster_ref.bmo", ms.ToArray()));

        Assert.Equal(2, t.Count);
        // Lookup takes the id less 4000: 4123 is found under 123.
        Assert.True(t.TryGet(123, out var wolf));
        // The repairs: hp 0 becomes 100, max attack is raised to the min of 50, delay 0 becomes
        // 2000, range 0.5 becomes 2, and the respawn end of 0 takes the start of 60.
        Assert.Equal((4123, 5, 100), (wolf.MobId, (int)wolf.Level, wolf.Hp));
        Assert.Equal((50, 50, 2000), ((int)wolf.AtkMin, (int)wolf.AtkMax, (int)wolf.Delay));
        Assert.Equal(2f, wolf.AtkRange);
        Assert.Equal((60u, 60u), (wolf.RespawnMin, wolf.RespawnMax));
        // The second record is read right only when the name and every field before it were consumed.
        Assert.True(t.TryGet(200, out var r));
        Assert.Equal((12, 900, 20, 40, 1500), ((int)r.Level, r.Hp, (int)r.AtkMin, (int)r.AtkMax, (int)r.Delay));
        Assert.Equal((3f, 30f, 40f, 500u, 30u, 90u), (r.AtkRange, r.Sight, r.Chase, r.Exp, r.RespawnMin, r.RespawnMax));
        Assert.False(t.TryGet(300, out _));
    }

    static void Section(BinaryWriter w, sbyte flag, int size, params byte[][] rows)
    {
        // A 9-byte header: the kind flag, the row size as a uint, the row count and a zero short,
        // then the rows back to back.
        w.Write(flag); w.Write((uint)size); w.Write((ushort)rows.Length); w.Write((ushort)0);
        foreach (var r in rows) w.Write(r);
    }
    static byte[] Row(int size, short id, sbyte second, params (int off, short v)[] fields)
    {
        // Byte 1 is the second type, the id goes at offset 2, each extra field is a short at its
        // offset, and all other bytes stay zero.
        var r = new byte[size];
        r[1] = (byte)second;
        BitConverter.TryWriteBytes(r.AsSpan(2), id);
        foreach (var (off, v) in fields) BitConverter.TryWriteBytes(r.AsSpan(off), v);
        return r;
    }

    [Fact]
    public void ItemTable_DecodesWeaponClothAndAccessoryRowsAndSkipsBadIds()
    {
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write(new byte[104]);
        // Flag 0 is the weapon section; the row with id -5 is skipped, and the second 1001, with
        // second type 4 and min damage 11, replaces the first.
        Section(w, 0, 170, Row(170, 1001, 3, (17, 10), (19, 20), (21, 300), (31, 8), (144, 55), (146, 66)),
                           Row(170, -5, 3), Row(170, 1001, 4, (17, 11)));
        // The cloth row sets rank 4 at 8, defence 45 at 70, stamina -2 at 72, durability 500 at
        // the odd offset 79, and the first option pair 9 and 99 at 82 and 84.
        Section(w, 1, 130, Row(130, 2001, 1, (8, 4), (70, 45), (72, -2), (79, 500), (82, 9), (84, 99)));
        Section(w, 7, 0);                       // empty section with no size: passed over
        // Flag 9 holds accessories: rank at 8, durability at 26, required level at 70 and the
        // first option pair at 30 and 32.
        Section(w, 9, 80, Row(80, 3001, 2, (8, 6), (26, 700), (70, 33), (30, 12), (32, 13)));
        Section(w, 5, 20, Row(20, 4001, 0));    // decoded flags only: read and dropped
        var t = ItemTable.Load(Temp("item_table.bit", ms.ToArray()));

        // Five section headers are written and four are counted.
        Assert.Equal(4, t.SectionCount);
        // A duplicate id replaces the record but still counts.
        Assert.Equal(2, t.WeaponCount);
        Assert.True(t.TryGetWeapon(1001, out var wr));
        // Max damage is 0 because the replacing row set only offset 17.
        Assert.Equal((4, 11, 0), ((int)wr.SecondType, (int)wr.MinDamage, (int)wr.MaxDamage));
        Assert.True(t.TryGetCloth(2001, out var c));
        Assert.Equal((4, 45, -2, 500, 9, 99), ((int)c.Rank, (int)c.Defence, (int)c.Stamina, (int)c.Durability, (int)c.OptionSeid[0], (int)c.OptionValue[0]));
        Assert.True(t.TryGetAccessory(3001, out var a));
        Assert.Equal((6, 700, 33, 12, 13), ((int)a.Rank, (int)a.Durability, (int)a.RequiredLevel, (int)a.OptionSeid[0], (int)a.OptionValue[0]));
        Assert.Equal(1, t.AccessoryCount);
    }

    [Fact]
    public void ItemTable_ReadsWeaponOptionSlotsAndKeepsRowsBeforeTruncation()
    {
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write(new byte[104]);
        Section(w, 0, 170, Row(170, 1001, 3, (17, 10), (19, 20), (21, 300), (31, 8), (144, 55), (146, 66)),
                           Row(170, 1002, 3));
        // Dropping the last 10 bytes leaves the second 170-byte row incomplete, so only 1001
        // survives.
        var bytes = ms.ToArray()[..^10];       // the second row is cut short
        var t = ItemTable.Load(Temp("item_table.bit", bytes));

        Assert.Equal(1, t.WeaponCount);
        var wr = t.Weapons[1001];
        Assert.Equal((10, 20, 300, 8), ((int)wr.MinDamage, (int)wr.MaxDamage, (int)wr.Durability, (int)wr.Level));
        // Offsets 144 and 146 fill option slot 2, the third.
        Assert.Equal((55, 66), ((int)wr.OptionSeid[2], (int)wr.OptionValue[2]));
    }

    [Fact]
    public void SetScriptTable_GroupsItemsAndGivesTierBonuses()
    {
        // The column-name line is not counted; of the rest, 1004 has too few columns and 1005 a
        // non-number, leaving 1001, 1002 and 1003.
        var t = SetScriptTable.Load(TempText("setscript.txt",
            "group x item tier y s1 v1 s2 v2 s3 v3\n" +
            "5 0 1001 2 0 11 100 12 200 13 300\n" +
            "5 0 1002 2 0 21 101 22 201 23 301\n" +        // same group and tier: last row wins
            "-1 0 1003 1 0 1 1 1 1 1 1\n" +                // group wraps, item still kept
            "5 0 1004 2 0 11 100 12 200\n" +               // too few columns
            "5 0 1005 2 0 11 100 12 200 13 x\n"));         // not all integers

        Assert.Equal(3, t.Count);
        Assert.Equal(5, t.GroupOf(1001));
        // The group -1 wraps to 65535 as an unsigned short.
        Assert.Equal(65535, t.GroupOf(1003));
        // An item the table dropped gives group 0.
        Assert.Equal(0, t.GroupOf(1004));
        t.GetTier(5, 2, out var seid, out var val);
        Assert.Equal(new ushort[] { 21, 22, 23 }, seid);
        Assert.Equal(new ushort[] { 101, 201, 301 }, val);
        // An unknown tier gives three zero seids.
        t.GetTier(5, 6, out seid, out val);
        Assert.Equal(new ushort[3], seid);
    }

    [Fact]
    public void EffectScriptTable_MapsWhereNamesAndParsesBlocks()
    {
        // The first block maps where names to numbers, one pair per line; each later block gives
        // an id and a where name, then properties, and in the first of them a value type, a flag
        // and an index.
        var t = EffectScriptTable.Load(TempText("effect.txt",
            "// header\n{\n hp 1\n mp 2\n 7 9\n};\n" +
            "{\n12\nhp\nstr\nadd_value\n1\n3\n}\n" +
            "{\n13\nfoo\ndex\nagi\n}\n" +
            "{\n14\nmp\n"));                                // left open: never parsed

        // Only hp and mp enter the where table; the pair 7 9 does not, so WhereOf gives 0 for "7".
        Assert.Equal(2, t.WhereTableCount);
        Assert.Equal(0, t.WhereOf("7"));
        Assert.Equal(2, t.EffectCount);
        var e = t.Effects[12];
        Assert.Equal((1, "str", "add_value", 1, 3), (e.WhereNum, string.Join(",", e.Properties), e.ValueType, e.ProcessFlag, e.Index));
        var f = t.Effects[13];
        // foo is not a where name, so WhereNum is 0, and with no value type both later lines
        // become properties.
        Assert.Equal((0, "dex,agi"), (f.WhereNum, string.Join(",", f.Properties)));
        Assert.Null(f.ValueType);
    }

    [Fact]
    public void SeidWhereTable_StoresLowBitsAndSkipsCommentsAndRange()
    {
        // Lines starting with ; or # are skipped and a leading space is allowed; 0 and 4096 fall
        // outside the accepted ids, 12 x is not a number, and the second line for 300 replaces the
        // first.
        var t = SeidWhereTable.Load(TempText("seid.txt",
            "; comment\n# comment\n 10 1 2\n300 300 1\n0 5 5\n4096 1 1\n12 x 1\n300 4 2\n"));

        Assert.Equal(3, t.Count);
        Assert.Equal((1, 2), (t.WhereOf(10), t.ValueTypeOf(10)));
        Assert.Equal((4, 2), (t.WhereOf(300), t.ValueTypeOf(300)));
        Assert.False(t.IsMapped(0));
        Assert.Equal(0, t.WhereOf(4096));
    }

    [Fact]
    public void SeidWhereTable_WhereWrapsToEightBits()
    {
        var t = SeidWhereTable.Load(TempText("seid.txt", "7 300 1\n"));
        // 300 is 0x12C; its low eight bits, 0x2C, give 44.
        Assert.Equal(44, t.WhereOf(7));
    }

    [Fact]
    public void BattleParameters_ReadsParamsAndSectionsAndClampsClassIndex()
    {
        // The numbers after a name form its per-class list with non-numbers dropped, so HIT holds
        // 10, 20 and 30; // starts a comment.
        var t = BattleParameters.Load(TempText("battle.txt",
            "HIT 10 abc 20 30 // trailing\nMISS x\nHIT2 5\n" +
            "START_DROP\nrow a 1\nEND_DROP\nignored 1 2\n" +
            "START_DROP\nrow b 2\nSTART_PARAM\nHIT2 6\n"));

        Assert.Equal(20, t.Get("HIT", 1));
        // Class indexes are clamped into the list: 5 reads the last value, 30, and -1 the first,
        // 10.
        Assert.Equal(30, t.Get("HIT", 5));
        Assert.Equal(10, t.Get("HIT", -1));
        // START_PARAM leaves the unclosed DROP section, and the later HIT2 6 replaces 5.
        Assert.Equal(6, t.Get("HIT2"));
        // MISS has no numeric value, so Get returns the default passed in.
        Assert.Equal(-1, t.Get("MISS", -1.0));
        // Lines between END_DROP and the next START_ line are neither parameters nor section rows.
        Assert.False(t.Parameters.ContainsKey("ignored"));
        // Both DROP blocks add to one list, and each row keeps all its tokens, so row b's second
        // token is "b".
        Assert.Equal(2, t.Sections["DROP"].Count);
        Assert.Equal("b", t.Sections["DROP"][1][1]);
    }
}
