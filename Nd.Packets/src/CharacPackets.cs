/*
 * Defines the character-phase messages: asking for the list, the list itself, select, create,
 * delete, the result reply and the selected character's full info. Each message has a fixed size
 * and writes its fields at hard-coded byte offsets after the prefix, with no padding between them.
 * Its static Parse reads the same offsets back, so Write and Parse must change together.
 * MsgCharacList embeds three GsCharacList rows at a stride of 88 bytes, and each row writes and
 * reads itself at an offset its caller passes in.
 */
namespace Nd.Packets;

/// <summary>
/// CHARAC_REQ_LIST: byCommand=8, 3 bytes. Client asks for its characters; no payload.
/// </summary>
public sealed class MsgCharacReqList : NdPacket
{
    public const int Size = 3; // prefix only

    /// <summary>
    /// Inside these classes, the bare name MsgId means the overriding property, so the id table has
    /// to be reached through global::.
    /// </summary>
    public override int MsgId => global::Nd.Packets.MsgId.CharacReqList;
    public override int WireSize => Size;

    /// <summary>
    /// There is no payload, so writing the prefix fills all 3 bytes and the returned prefix length
    /// equals Size.
    /// </summary>
    public override int Write(Span<byte> d) => WritePrefix(d);

    /// <summary>
    /// Nothing is read from the span, because this message carries no fields.
    /// </summary>
    public static MsgCharacReqList Parse(ReadOnlySpan<byte> d) => new();
}

/// <summary>
/// One 88-byte character row of MsgCharacList: two 13-byte name fields, the look, the stats and
/// the last position.
/// </summary>
public sealed class GsCharacList
{
    public const int Stride = 88;
    public const int NameLen = 13;

    /// <summary>
    /// Name and Nick stay raw byte arrays of NameLen bytes, so decoding to text is left to the
    /// reader, as CharacEntry.Name does.
    /// </summary>
    public byte[] Name = new byte[NameLen];
    public byte[] Nick = new byte[NameLen];
    public int UniqueId;
    public sbyte Zone, Sex, Face, Hair, Group;
    public sbyte AmorType, PantsType, CapType, AdaeType, ShoesType, BackPackType, WeaponType, MaskType;
    public ushort Amor, Pants, Cap, Adae, Shoes, BackPack, SelectWeaponId, Mask;
    public byte WeaponStrength;
    public short Str, Zen, Intelligence, Constitution, Dexterity;
    public short InnerLevel;
    public sbyte Class, ClassGrade, Gm;
    public float PosX, PosZ;
    public int BlockingEndDate;
    public byte NameFlags;

    /// <summary>
    /// The offset o is absolute within the whole frame, not relative to the row. The returned
    /// Stride lets a caller step to the next row.
    /// </summary>
    public int Write(Span<byte> d, int o)
    {
        // Layout: Name 0..13, Nick 13..26, UniqueId 26..30, five one-byte looks 30..35 and eight
        // item types 35..43. Then come eight u16 items 43..59, strength at 59, five stats 60..70
        // and InnerLevel 70..72. Class, grade and Gm sit at 72..75, the two floats at 75..83, the
        // blocking date at 83..87 and the flags byte at 87, giving 88 bytes.
        Wire.FixedBytes(d, o, NameLen, Name);
        Wire.FixedBytes(d, o + 13, NameLen, Nick);
        Wire.S32(d, o + 26, UniqueId);
        Wire.S8(d, o + 30, Zone); Wire.S8(d, o + 31, Sex); Wire.S8(d, o + 32, Face);
        Wire.S8(d, o + 33, Hair); Wire.S8(d, o + 34, Group);
        Wire.S8(d, o + 35, AmorType); Wire.S8(d, o + 36, PantsType); Wire.S8(d, o + 37, CapType);
        Wire.S8(d, o + 38, AdaeType); Wire.S8(d, o + 39, ShoesType); Wire.S8(d, o + 40, BackPackType);
        Wire.S8(d, o + 41, WeaponType); Wire.S8(d, o + 42, MaskType);
        Wire.U16(d, o + 43, Amor); Wire.U16(d, o + 45, Pants); Wire.U16(d, o + 47, Cap);
        Wire.U16(d, o + 49, Adae); Wire.U16(d, o + 51, Shoes); Wire.U16(d, o + 53, BackPack);
        Wire.U16(d, o + 55, SelectWeaponId); Wire.U16(d, o + 57, Mask);
        Wire.U8(d, o + 59, WeaponStrength);
        Wire.S16(d, o + 60, Str); Wire.S16(d, o + 62, Zen); Wire.S16(d, o + 64, Intelligence);
        Wire.S16(d, o + 66, Constitution); Wire.S16(d, o + 68, Dexterity);
        Wire.S16(d, o + 70, InnerLevel);
        Wire.S8(d, o + 72, Class); Wire.S8(d, o + 73, ClassGrade); Wire.S8(d, o + 74, Gm);
        Wire.F32(d, o + 75, PosX); Wire.F32(d, o + 79, PosZ);
        Wire.S32(d, o + 83, BlockingEndDate);
        Wire.U8(d, o + 87, NameFlags);
        return Stride;
    }

    /// <summary>
    /// Reads back the same offsets that Write uses, so the two methods must stay in step field by
    /// field.
    /// </summary>
    public static GsCharacList Read(ReadOnlySpan<byte> d, int o) => new()
    {
        Name = Wire.FixedBytes(d, o, NameLen), Nick = Wire.FixedBytes(d, o + 13, NameLen),
        UniqueId = Wire.S32(d, o + 26),
        Zone = Wire.S8(d, o + 30), Sex = Wire.S8(d, o + 31), Face = Wire.S8(d, o + 32),
        Hair = Wire.S8(d, o + 33), Group = Wire.S8(d, o + 34),
        AmorType = Wire.S8(d, o + 35), PantsType = Wire.S8(d, o + 36), CapType = Wire.S8(d, o + 37),
        AdaeType = Wire.S8(d, o + 38), ShoesType = Wire.S8(d, o + 39), BackPackType = Wire.S8(d, o + 40),
        WeaponType = Wire.S8(d, o + 41), MaskType = Wire.S8(d, o + 42),
        Amor = Wire.U16(d, o + 43), Pants = Wire.U16(d, o + 45), Cap = Wire.U16(d, o + 47),
        Adae = Wire.U16(d, o + 49), Shoes = Wire.U16(d, o + 51), BackPack = Wire.U16(d, o + 53),
        SelectWeaponId = Wire.U16(d, o + 55), Mask = Wire.U16(d, o + 57),
        WeaponStrength = Wire.U8(d, o + 59),
        Str = Wire.S16(d, o + 60), Zen = Wire.S16(d, o + 62), Intelligence = Wire.S16(d, o + 64),
        Constitution = Wire.S16(d, o + 66), Dexterity = Wire.S16(d, o + 68),
        InnerLevel = Wire.S16(d, o + 70),
        Class = Wire.S8(d, o + 72), ClassGrade = Wire.S8(d, o + 73), Gm = Wire.S8(d, o + 74),
        PosX = Wire.F32(d, o + 75), PosZ = Wire.F32(d, o + 79),
        BlockingEndDate = Wire.S32(d, o + 83),
        NameFlags = Wire.U8(d, o + 87),
    };
}

/// <summary>
/// CHARAC_LIST: byCommand=9, 272 bytes. [3] character count, [4..8) state flag, then three
/// 88-byte rows, always all three; rows past NCharac are empty.
/// </summary>
public sealed class MsgCharacList : NdPacket
{
    public const int Slots = 3;
    /// <summary>
    /// Worked out: 8 + 3 × 88 = 272, with the rows starting at 8, 96 and 184.
    /// </summary>
    public const int Size = 8 + Slots * GsCharacList.Stride; // 3 prefix + 1 + 4 + 3 × 88

    public sbyte NCharac;
    public uint StateFlag;
    /// <summary>
    /// Write indexes List[0..Slots) without checking, so the array must keep exactly three rows.
    /// Unused rows stay default-initialised and are still written.
    /// </summary>
    public GsCharacList[] List = { new(), new(), new() };

    public override int MsgId => global::Nd.Packets.MsgId.CharacList;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o, NCharac);        // @3
        Wire.U32(d, o + 1, StateFlag); // @4
        // All three rows are always written whatever NCharac says. Their offsets 8 + i × 88 are
        // absolute, matching the absolute offsets used in Parse.
        for (int i = 0; i < Slots; i++) List[i].Write(d, 8 + i * GsCharacList.Stride);
        return Size;
    }

    public static MsgCharacList Parse(ReadOnlySpan<byte> d)
    {
        // Uses absolute offsets 3 and 4 where Write uses the returned prefix length, so the two
        // agree only while the prefix is 3 bytes.
        var m = new MsgCharacList { NCharac = Wire.S8(d, 3), StateFlag = Wire.U32(d, 4) };
        // Replaces all three default rows, including the empty rows past NCharac.
        for (int i = 0; i < Slots; i++) m.List[i] = GsCharacList.Read(d, 8 + i * GsCharacList.Stride);
        return m;
    }
}

/// <summary>
/// CHARAC_SELECT: byCommand=10, 16 bytes. The 13-byte name of the chosen character.
/// </summary>
public sealed class MsgCharacSelect : NdPacket
{
    /// <summary>
    /// 3 + 13 = 16 bytes.
    /// </summary>
    public const int Size = 3 + GsCharacList.NameLen;

    public string NameText = "";

    public override int MsgId => global::Nd.Packets.MsgId.CharacSelect;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        // The name must fit in 13 bytes, as Wire.CStr lays it out.
        Wire.CStr(d, o, GsCharacList.NameLen, NameText);
        return Size;
    }

    public static MsgCharacSelect Parse(ReadOnlySpan<byte> d) => new() { NameText = Wire.CStr(d, 3, GsCharacList.NameLen) };
}

/// <summary>
/// CHARAC_CREATE: byCommand=11, 26 bytes. The 13-byte name, then ten one-byte choices.
/// </summary>
public sealed class MsgCharacCreate : NdPacket
{
    /// <summary>
    /// Worked out: 3 + 13 + 10 = 26. The ten choices take one signed byte each, at o+13 through
    /// o+22.
    /// </summary>
    public const int Size = 3 + 13 + 10;

    public string NameText = "";
    public sbyte Constitution, Zen, Intelligence, Dexterity, Str, Sex, Face, Hair, InitZone, ClothSet;

    public override int MsgId => global::Nd.Packets.MsgId.CharacCreate;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        // The order of the ten choices on the wire is not the order of the field declaration:
        // Constitution comes first and Str fifth.
        Wire.CStr(d, o, 13, NameText);
        Wire.S8(d, o + 13, Constitution); Wire.S8(d, o + 14, Zen); Wire.S8(d, o + 15, Intelligence);
        Wire.S8(d, o + 16, Dexterity); Wire.S8(d, o + 17, Str); Wire.S8(d, o + 18, Sex);
        Wire.S8(d, o + 19, Face); Wire.S8(d, o + 20, Hair); Wire.S8(d, o + 21, InitZone);
        Wire.S8(d, o + 22, ClothSet);
        return Size;
    }

    public static MsgCharacCreate Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgCharacCreate
        {
            NameText = Wire.CStr(d, o, 13),
            Constitution = Wire.S8(d, o + 13), Zen = Wire.S8(d, o + 14), Intelligence = Wire.S8(d, o + 15),
            Dexterity = Wire.S8(d, o + 16), Str = Wire.S8(d, o + 17), Sex = Wire.S8(d, o + 18),
            Face = Wire.S8(d, o + 19), Hair = Wire.S8(d, o + 20), InitZone = Wire.S8(d, o + 21),
            ClothSet = Wire.S8(d, o + 22),
        };
    }
}

/// <summary>
/// CHARAC_DELETE: byCommand=12, 29 bytes. Name and password, 13 bytes each.
/// </summary>
public sealed class MsgCharacDelete : NdPacket
{
    /// <summary>
    /// Worked out: 3 + 13 + 13 = 29.
    /// </summary>
    public const int Size = 3 + 13 + 13;

    public string NameText = "";
    public string PasswordText = "";

    public override int MsgId => global::Nd.Packets.MsgId.CharacDelete;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.CStr(d, o, 13, NameText);
        Wire.CStr(d, o + 13, 13, PasswordText);
        return Size;
    }

    /// <summary>
    /// Offset 16 is 3 for the prefix plus 13 for the name.
    /// </summary>
    public static MsgCharacDelete Parse(ReadOnlySpan<byte> d) =>
        new() { NameText = Wire.CStr(d, 3, 13), PasswordText = Wire.CStr(d, 16, 13) };
}

/// <summary>
/// CHARAC_RESULT: byCommand=13, 5 bytes. The command answered and its result.
/// </summary>
public sealed class MsgCharacResult : NdPacket
{
    public const int Size = 5;

    /// <summary>
    /// PrevCommand echoes the byCommand of the request being answered.
    /// </summary>
    public sbyte PrevCommand;
    public sbyte Result;

    public override int MsgId => global::Nd.Packets.MsgId.CharacResult;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o, PrevCommand);
        Wire.S8(d, o + 1, Result);
        return Size;
    }

    public static MsgCharacResult Parse(ReadOnlySpan<byte> d) => new() { PrevCommand = Wire.S8(d, 3), Result = Wire.S8(d, 4) };
}

/// <summary>
/// CHARAC_INFO: byCommand=16, 133 bytes. The selected character's vitals, points, position,
/// match record and state.
/// </summary>
public sealed class MsgCharacInfo : NdPacket
{
    /// <summary>
    /// Worked out: 3 prefix + 130 payload bytes. The last field, at o+126, ends at o+130 = 133.
    /// </summary>
    public const int Size = 133;

    public sbyte Zone;
    public int CurLifePower, CurForcePower, CurConcentrationPower;
    public int MaxLifePower, MaxForcePower, MaxConcentrationPower;
    public short LeftPoint, LeftMasteryPoint;
    public uint LeftJin;
    public int LeftGong, Retribution, Honor, Showdown;
    public float InitPosX, InitPosZ;
    public int TimeCode;
    public short StandingObb;
    public int WoundRate, InsideWoundRate, FatigueRate, FuryParameter;
    public sbyte RespawnServerNo;
    public int WinScore, LostScore, TieScore;
    public int SeriesCount, MaxSeriesWinCount, MaxSeriesLoseCount, AbuseCount;
    public short PrevMatchResult;
    public sbyte Class, ClassGrade;
    public int Contribution;
    public sbyte Gm;
    public short LeftLevelupLimit;
    public int ModeBits;
    public sbyte PrevDeadFrom;
    public short DeadCountInCombat;
    public int LeftCombatPenaltyTime;

    public override int MsgId => global::Nd.Packets.MsgId.CharacInfo;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        // Packed layout: Zone at o, the six vitals 1..25, points 25..29, LeftJin 29..33, four ints
        // 33..49, position 49..57, TimeCode 57..61 and StandingObb 61..63. Then come the four
        // rates 63..79, RespawnServerNo at 79, the match record 80..110, class 110..112,
        // Contribution 112..116, Gm at 116, the limit 117..119, ModeBits 119..123, PrevDeadFrom at
        // 123, the dead count 124..126 and the penalty time 126..130.
        int o = WritePrefix(d);
        Wire.S8(d, o, Zone);
        Wire.S32(d, o + 1, CurLifePower); Wire.S32(d, o + 5, CurForcePower); Wire.S32(d, o + 9, CurConcentrationPower);
        Wire.S32(d, o + 13, MaxLifePower); Wire.S32(d, o + 17, MaxForcePower); Wire.S32(d, o + 21, MaxConcentrationPower);
        Wire.S16(d, o + 25, LeftPoint); Wire.S16(d, o + 27, LeftMasteryPoint);
        Wire.U32(d, o + 29, LeftJin);
        Wire.S32(d, o + 33, LeftGong); Wire.S32(d, o + 37, Retribution); Wire.S32(d, o + 41, Honor); Wire.S32(d, o + 45, Showdown);
        Wire.F32(d, o + 49, InitPosX); Wire.F32(d, o + 53, InitPosZ);
        Wire.S32(d, o + 57, TimeCode);
        Wire.S16(d, o + 61, StandingObb);
        Wire.S32(d, o + 63, WoundRate); Wire.S32(d, o + 67, InsideWoundRate); Wire.S32(d, o + 71, FatigueRate); Wire.S32(d, o + 75, FuryParameter);
        Wire.S8(d, o + 79, RespawnServerNo);
        Wire.S32(d, o + 80, WinScore); Wire.S32(d, o + 84, LostScore); Wire.S32(d, o + 88, TieScore);
        Wire.S32(d, o + 92, SeriesCount); Wire.S32(d, o + 96, MaxSeriesWinCount); Wire.S32(d, o + 100, MaxSeriesLoseCount); Wire.S32(d, o + 104, AbuseCount);
        Wire.S16(d, o + 108, PrevMatchResult);
        Wire.S8(d, o + 110, Class); Wire.S8(d, o + 111, ClassGrade);
        Wire.S32(d, o + 112, Contribution);
        Wire.S8(d, o + 116, Gm);
        Wire.S16(d, o + 117, LeftLevelupLimit);
        Wire.S32(d, o + 119, ModeBits);
        Wire.S8(d, o + 123, PrevDeadFrom);
        Wire.S16(d, o + 124, DeadCountInCombat);
        Wire.S32(d, o + 126, LeftCombatPenaltyTime);
        return Size;
    }

    public static MsgCharacInfo Parse(ReadOnlySpan<byte> d)
    {
        // Parse starts at the prefix size and uses the same offsets as Write.
        int o = Wire.PrefixSize;
        return new MsgCharacInfo
        {
            Zone = Wire.S8(d, o),
            CurLifePower = Wire.S32(d, o + 1), CurForcePower = Wire.S32(d, o + 5), CurConcentrationPower = Wire.S32(d, o + 9),
            MaxLifePower = Wire.S32(d, o + 13), MaxForcePower = Wire.S32(d, o + 17), MaxConcentrationPower = Wire.S32(d, o + 21),
            LeftPoint = Wire.S16(d, o + 25), LeftMasteryPoint = Wire.S16(d, o + 27),
            LeftJin = Wire.U32(d, o + 29),
            LeftGong = Wire.S32(d, o + 33), Retribution = Wire.S32(d, o + 37), Honor = Wire.S32(d, o + 41), Showdown = Wire.S32(d, o + 45),
            InitPosX = Wire.F32(d, o + 49), InitPosZ = Wire.F32(d, o + 53),
            TimeCode = Wire.S32(d, o + 57),
            StandingObb = Wire.S16(d, o + 61),
            WoundRate = Wire.S32(d, o + 63), InsideWoundRate = Wire.S32(d, o + 67), FatigueRate = Wire.S32(d, o + 71), FuryParameter = Wire.S32(d, o + 75),
            RespawnServerNo = Wire.S8(d, o + 79),
            WinScore = Wire.S32(d, o + 80), LostScore = Wire.S32(d, o + 84), TieScore = Wire.S32(d, o + 88),
            SeriesCount = Wire.S32(d, o + 92), MaxSeriesWinCount = Wire.S32(d, o + 96), MaxSeriesLoseCount = Wire.S32(d, o + 100), AbuseCount = Wire.S32(d, o + 104),
            PrevMatchResult = Wire.S16(d, o + 108),
            Class = Wire.S8(d, o + 110), ClassGrade = Wire.S8(d, o + 111),
            Contribution = Wire.S32(d, o + 112),
            Gm = Wire.S8(d, o + 116),
            LeftLevelupLimit = Wire.S16(d, o + 117),
            ModeBits = Wire.S32(d, o + 119),
            PrevDeadFrom = Wire.S8(d, o + 123),
            DeadCountInCombat = Wire.S16(d, o + 124),
            LeftCombatPenaltyTime = Wire.S32(d, o + 126),
        };
    }
}
