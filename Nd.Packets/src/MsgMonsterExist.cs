namespace Nd.Packets;

/// <summary>
/// GSServer → Client: a single monster has entered the client's view.
/// byCommand=40, 20 bytes on the wire.
///
/// Layout (absolute offsets):
///   @3  MobType u16
///   @5  MobId u16
///   @7  X f32
///   @11 Z f32
///   @15 MobVitalRate i8
///   @16 ConditionBit u32
/// </summary>
public sealed class MsgMonsterExist : NdPacket
{
    /// <summary>
    /// Fields are packed with no alignment: ConditionBit starts at offset 16, straight after the
    /// 1-byte vital rate.
    /// </summary>
    public const int Size = 20; // 3 prefix + 2 + 2 + 4 + 4 + 1 + 4

    /// <summary>Monster type id.</summary>
    public ushort MobType;

    /// <summary>Concrete monster id.</summary>
    public ushort MobId;

    /// <summary>Spawn X coordinate.</summary>
    public float X;

    /// <summary>Spawn Z coordinate.</summary>
    public float Z;

    /// <summary>Vital rate.</summary>
    public sbyte MobVitalRate;

    /// <summary>Packed condition bits.</summary>
    public uint ConditionBit;

    public override int MsgId => global::Nd.Packets.MsgId.MonsterExist;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U16(d, o, MobType);
        Wire.U16(d, o + 2, MobId);
        Wire.F32(d, o + 4, X);
        Wire.F32(d, o + 8, Z);
        Wire.S8(d, o + 12, MobVitalRate);
        Wire.U32(d, o + 13, ConditionBit);
        return Size;
    }

    /// <summary>Parses a received MsgMonsterExist.</summary>
    public static MsgMonsterExist Parse(ReadOnlySpan<byte> d)
    {
        // Reads fixed offsets without checking the length or the command, so d needs at least 20
        // bytes.
        int o = Wire.PrefixSize;
        return new MsgMonsterExist
        {
            MobType      = Wire.U16(d, o),
            MobId        = Wire.U16(d, o + 2),
            X            = Wire.F32(d, o + 4),
            Z            = Wire.F32(d, o + 8),
            MobVitalRate = Wire.S8(d, o + 12),
            ConditionBit = Wire.U32(d, o + 13),
        };
    }
}
