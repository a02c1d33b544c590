namespace Nd.Packets;

/// <summary>
/// LEARN_SKILL (82) — one learned skill, sent by the server after INVEN_INFO for each skill the
/// character knows: [3] int8 Slot, [4..6) int16 SkillId, [6] uint8 Step, [7] uint8 State.
/// </summary>
public sealed class MsgLearnSkill : NdPacket
{
    public const int Size = 8; // 3 prefix + 1 + 2 + 1 + 1

    public sbyte Slot;
    public short SkillId;
    public byte Step;
    public byte State;    // non-zero = needs upgrade

    public override int MsgId => global::Nd.Packets.MsgId.LearnSkill;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o, Slot);
        Wire.S16(d, o + 1, SkillId);
        Wire.U8(d, o + 3, Step);
        Wire.U8(d, o + 4, State);
        return Size;
    }

    public static MsgLearnSkill Parse(ReadOnlySpan<byte> d) =>
        new() { Slot = Wire.S8(d, 3), SkillId = Wire.S16(d, 4), Step = Wire.U8(d, 6), State = Wire.U8(d, 7) };
}
