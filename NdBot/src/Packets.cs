using Nd.Packets;

namespace NdBot;

/// <summary>CS_SKILL_SELECT (97): client selects a skill.
/// Body: s8 SkillLevel, s16 SkillId (3 bytes).</summary>
public sealed class MsgSkillSelect : NdPacket
{
    /// <summary>
    /// Size covers the bytes written by WritePrefix plus the 3-byte body.
    /// </summary>
    public const int Size = 6;
    public sbyte Level = 1;
    public short SkillId;
    public override int MsgId => 97; // CS_SKILL_SELECT
    public override int WireSize => Size;
    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o, Level); Wire.S16(d, o + 1, SkillId);
        return Size;
    }
}

/// <summary>CS_ACTIVE_FIRE_PK (69): client attack packet. Body: u8 martial type (low 4 bits)
/// and target type (bits 4-6), u8 sequence (2 bits), u16 target id, s16 animation.</summary>
public sealed class MsgActiveFirePk : NdPacket
{
    /// <summary>
    /// Size covers the bytes written by WritePrefix plus the 6-byte body.
    /// </summary>
    public const int Size = 9;
    public short Animation = 34;
    public int MartialType = 2, TargetType = 1, Sequence;
    public ushort TargetId;
    public override int MsgId => global::Nd.Packets.MsgId.MartialFire; // CS_ACTIVE_FIRE_PK
    public override int WireSize => Size;
    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        // MartialType 2 with TargetType 1 packs to 0x12. Values wider than their field are masked,
        // so MartialType 18 is sent as 2.
        byte b = (byte)((MartialType & 0xF) | ((TargetType & 0x7) << 4));
        Wire.U8(d, o, b);
        // Only the low 2 bits go out, so a sequence of 5 is sent as 1.
        Wire.U8(d, o + 1, (byte)(Sequence & 3));
        Wire.U16(d, o + 2, TargetId);
        Wire.S16(d, o + 4, Animation);
        return Size;
    }
}
