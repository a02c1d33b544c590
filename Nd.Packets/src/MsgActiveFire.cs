/*
 * Packs a martial-art attack request into six payload bytes after the prefix, two of them
 * bit-packed. Write and Parse use the same offsets.
 */
namespace Nd.Packets;

/// <summary>
///     MsgActiveFire (69) — a martial-art attack request; answered by
///     MsgActiveResultMob (70).
/// </summary>
public sealed class MsgActiveFire : NdPacket
{
    public const int Size = 3 + 6; // [3..9) two uint8 bitfields + uint16 + int16

    public byte MtByte;   // MartialType:4 (bits 0-3) | TargetType:3 | pad:1
    public byte SeqByte;  // Sequence:2 | pad:6

    public ushort TargetId;
    public short Animation;

    /// <summary>
    /// MartialType lives in bits 0–3 of MtByte and TargetType in bits 4–6. Each setter masks the
    /// value to its width and keeps the other bits. So MartialType = 5 with TargetType = 2 gives
    /// MtByte 0x25, and MartialType = 17 stores 1.
    /// </summary>
    public int MartialType
    {
        get => MtByte & 0x0F;
        set => MtByte = (byte)((MtByte & ~0x0F) | (value & 0x0F));
    }

    public int TargetType
    {
        get => (MtByte >> 4) & 0x07;
        set => MtByte = (byte)((MtByte & ~0x70) | ((value & 0x07) << 4));
    }

    public int Sequence
    {
        get => SeqByte & 0x03;
        set => SeqByte = (byte)((SeqByte & ~0x03) | (value & 0x03));
    }


    public override int MsgId => global::Nd.Packets.MsgId.MartialFire; // _MNO_ACTIVE_FIRE

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.U8(d, o, MtByte);
        Wire.U8(d, o + 1, SeqByte);
        Wire.U16(d, o + 2, TargetId);
        Wire.S16(d, o + 4, Animation);
        return Size;
    }

    public static MsgActiveFire Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgActiveFire
            { MtByte = Wire.U8(d, o), SeqByte = Wire.U8(d, o + 1), TargetId = Wire.U16(d, o + 2), Animation = Wire.S16(d, o + 4) };
    }
}
