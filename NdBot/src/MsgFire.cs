using System;
using Nd.Packets;

namespace NdBot;

/// <summary>
/// Targeted-hit skill cast: opcode 69 <c>_MSG_CastLearnSkillFire_Share</c>.
///
/// Layout:
///   off 3  byte: bit0..3 = martialType, bit4..6 = targetType
///   off 4-5 u16: target id  (world object index)
///   off 6  byte: learnSkillIndex
///   off 7  i8:   spellStep
/// </summary>
public sealed class MsgTargetedSkillFire : NdPacket
{
    public const int Size = 8;

    public override int MsgId => global::Nd.Packets.MsgId.MartialFire;
    public override int WireSize => Size;

    public ushort TargetId;
    public byte LearnSkillIndex;
    public sbyte SpellStep;
    public int MartialType;
    public int TargetType;

    public override int Write(Span<byte> d)
    {
        WritePrefix(d);
        // Only the low four bits of MartialType and three bits of TargetType fit; larger values
        // are masked, not rejected. MartialType 3 with TargetType 2 gives 0x23.
        d[3] = (byte)((MartialType & 0x0F) | ((TargetType & 0x7) << 4));
        // The target id is written little-endian: 0x1234 becomes 0x34 at offset 4, then 0x12.
        d[4] = (byte)(TargetId & 0xFF);
        d[5] = (byte)((TargetId >> 8) & 0xFF);
        d[6] = LearnSkillIndex;
        // unchecked reinterprets the sign bit, so a SpellStep of -1 goes out as 0xFF.
        d[7] = unchecked((byte)SpellStep);
        return Size;
    }
}

/// <summary>
/// Single-target smashing: opcode 69 with martialType 10.
/// </summary>
public sealed class MsgSmashingFire : NdPacket
{
    public const int Size = 8;
    public override int MsgId => global::Nd.Packets.MsgId.MartialFire;
    public override int WireSize => Size;
    public ushort TargetId;
    public byte LearnSkillIndex;
    public sbyte SpellStep;
    public int TargetType;

    public override int Write(Span<byte> d)
    {
        WritePrefix(d);
        // The martial nibble is fixed at 10, so only TargetType varies in byte 3.
        d[3] = (byte)(10 | ((TargetType & 0x7) << 4));   // SMASHING
        d[4] = (byte)(TargetId & 0xFF);
        d[5] = (byte)((TargetId >> 8) & 0xFF);
        d[6] = LearnSkillIndex;
        d[7] = unchecked((byte)SpellStep);
        return Size;
    }
}
