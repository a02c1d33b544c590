/*
 * Reads one section of the item table into id → (class, sub) pairs and maps those pairs to
 * attack-animation ids and weapon-kind names. Load checks the header size, row size and total
 * length before reading any row, and returns an empty table when a check fails. AttackAnim and
 * KindOf both treat id 0 as bare hands and an id with no row as "short".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NdBot;

/// <summary>
/// What a weapon means, read from the game's own item table
/// (item_table.bit): id → (cSecondType class, cThirdType sub) per row of
/// the first section.
/// <code>
///   0x68  i8 classId, i32 rowSize, i16 rowCount, then the rows
///   row:  +1 i8 cSecondType(class)  +2 i16 id  +12 i8 cThirdType(sub)
/// </code>
/// </summary>
public sealed class WeaponTable
{
    /// <summary>
    /// The 9-byte section header holds a class byte at +0 (not read), the row size at +1 and the
    /// row count at +5.
    /// </summary>
    const int FileHeader = 0x68, SecHeader = 9;
    /// <summary>
    /// A later row with the same id replaces the earlier one.
    /// </summary>
    readonly Dictionary<int, (sbyte second, sbyte third)> _byId = new();
    public int Count => _byId.Count;

    const int OffSecond = 1, OffId = 2, OffThird = 12;

    public bool TryGet(int itemId, out sbyte second, out sbyte third)
    {
        if (_byId.TryGetValue(itemId, out var v)) { second = v.second; third = v.third; return true; }
        // A miss reports -1 for both values.
        second = third = -1; return false;
    }

    public static WeaponTable Load(string path)
    {
        var t = new WeaponTable();
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < FileHeader + SecHeader) return t;
        int o = FileHeader;
        int rowSize  = BitConverter.ToInt32(b, o + 1);
        int rowCount = BitConverter.ToInt16(b, o + 5);
        o += SecHeader;
        // rowSize must be larger than 12 so the byte at OffThird lies inside the row.
        if (rowSize <= OffThird || rowCount <= 0) return t;   // would read outside a row
        // Example: rowSize 100 and rowCount 50 need 5000 bytes after the section header. The long
        // cast keeps the product from overflowing.
        if (o + (long)rowSize * rowCount > b.Length) return t;
        for (int i = 0; i < rowCount; i++)
        {
            int row = o + i * rowSize;
            sbyte second = (sbyte)b[row + OffSecond];
            // The id is a signed 16-bit value, so ids above 32767 come out negative and, like
            // zero, are dropped by the id > 0 check.
            int id       = BitConverter.ToInt16(b, row + OffId);
            sbyte third  = (sbyte)b[row + OffThird];
            if (id > 0) t._byId[id] = (second, third);
        }
        return t;
    }

    /// <summary>The attack-animation slot for a use-weapon id.</summary>
    public int AttackAnim(int useWeaponId)
    {
        // Id 0 is checked before the lookup and always gets 33.
        if (useWeaponId == 0) return AnimAttackKk;          // bare hands
        if (!TryGet(useWeaponId, out sbyte second, out sbyte third))
            return AnimAttackShort;                         // unknown
        // Class 0 is split by sub type: class 0 with sub 6 gives 80, sub 0 gives 116, and an
        // unlisted sub gives 34; other classes map by class alone.
        return second switch
        {
            0 => third switch
                 {
                     ThirdFist => AnimAttackKk,
                     ThirdRing => AnimAttackKk,
                     ThirdAxe => AnimAttackAxe,
                     ThirdSword => AnimAttackSword,
                     _ => AnimAttackShort,
                 },
            1 => AnimAttackLong,
            2 => AnimAttackSoft,
            3 or 4 => AnimAttackLong,
            5 => AnimAttackKk,
            _ => AnimAttackShort,
        };
    }

    /// <summary>
    /// Animation ids this file returns or exposes.
    /// </summary>
    public const int AnimAttackKk = 33, AnimAttackShort = 34, AnimAttackLong = 35,
                     AnimAttackSoft = 36;
    public const int AnimAttackAxe = 80;
    public const int AnimAttackSword = 116;
    public const int AnimBattleIdleSword = 114;
    public const int AnimIdleSwordPeace = 103;
    public const int AnimMoveSwordPeace = 105;
    public const int AnimMoveSwordBattle = 106;
    public const int AnimIdleAxe = 101;

    // cThirdType values.
    public const sbyte ThirdSword = 0;
    public const sbyte ThirdKnife = 1;
    public const sbyte ThirdClub  = 2;
    public const sbyte ThirdHit   = 3;
    public const sbyte ThirdFist  = 4;
    public const sbyte ThirdSecret = 5;
    public const sbyte ThirdAxe   = 6;
    public const sbyte ThirdRing  = 7;

    /// <summary>Classify a use-weapon slot id by asking the ITEM table.</summary>
    public string KindOf(int useWeaponId)
    {
        // Id 0 gives "none" before any lookup.
        if (useWeaponId == 0) return "none";
        if (!TryGet(useWeaponId, out sbyte second, out sbyte third))
            return "short";
        // A ring sub type gives "none" whatever its class, before the class switch runs.
        if (third == ThirdRing) return "none";
        // "sword" requires class 0 with sub 0. Class 0 with sub 4 becomes "short" here, while
        // AttackAnim gives 33 for the same pair.
        if (second == 0 && third == ThirdSword) return "sword";
        return second switch
        {
            0 => "short",
            1 => "long",
            2 => "soft",
            3 or 4 => "long",
            5 => "none",
            _ => "short",
        };
    }
}
