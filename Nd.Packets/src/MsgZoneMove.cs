namespace Nd.Packets;

/// <summary>
///     MsgZoneMove (24) — a character moved. Payload at [3..25): uint16 id,
///     four floats (position and goal), int16, and a uint16 packing the
///     character index (4 bits) and animation number (12 bits).
/// </summary>
public sealed class MsgZoneMove : NdPacket
{
    /// <summary>
    /// 3 + 2 + 4 × 4 + 2 + 2 = 25.
    /// </summary>
    public const int Size = 3 + 22; // [3..25) uint16 + four floats + two 16-bit words

    public ushort UniqueId;
    public float X;
    public float Z;
    public float GotoX;
    public float GotoZ;
    public short StandingObb;
    public ushort IndexAnim; // CharacIndex:4 (0..15) | AnimationNumber:12 (0..4095)

    public int CharacIndex
    {
        get => IndexAnim & 0x0F;
        set => IndexAnim = (ushort)((IndexAnim & ~0x0F) | (value & 0x0F));
    }

    /// <summary>
    /// CharacIndex 3 with animation 100 gives (100 &lt;&lt; 4) | 3 = 0x643. Values above 4095 keep
    /// only their low 12 bits.
    /// </summary>
    public int AnimationNumber
    {
        get => (IndexAnim >> 4) & 0x0FFF;
        // Only the low 4 bits need keeping, because the animation fills all 12 upper bits.
        set => IndexAnim = (ushort)((IndexAnim & 0x0F) | ((value & 0x0FFF) << 4));
    }


    public override int MsgId => global::Nd.Packets.MsgId.ZoneMove; // _MNO_ZONE_MOVE

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.U16(d, o, UniqueId);
        // The floats are packed at [5..21) with no alignment.
        Wire.F32(d, o + 2, X);
        Wire.F32(d, o + 6, Z);
        Wire.F32(d, o + 10, GotoX);
        Wire.F32(d, o + 14, GotoZ);
        Wire.S16(d, o + 18, StandingObb);
        Wire.U16(d, o + 20, IndexAnim);
        return Size;
    }

    public static MsgZoneMove Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgZoneMove
        {
            UniqueId = Wire.U16(d, o), X = Wire.F32(d, o + 2), Z = Wire.F32(d, o + 6), GotoX = Wire.F32(d, o + 10),
            GotoZ = Wire.F32(d, o + 14), StandingObb = Wire.S16(d, o + 18), IndexAnim = Wire.U16(d, o + 20)
        };
    }
}
