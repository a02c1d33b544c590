/*
 * Returns the outcome of spending a point as one signed byte and four int16 values at o + 1, o +
 * 3, o + 5 and o + 7, which gives Size 12. Write and Parse share these offsets.
 */
namespace Nd.Packets;

/// <summary>
///     MsgPointUseResult (107)  [3] sbyte Where, [4..12) int16 Point/Power/Power2/
///     LeftPoint; size 12.
/// </summary>
public sealed class MsgPointUseResult : NdPacket
{
    public const int Size = 3 + 9; // [3] sbyte + [4..12) int16 ×4

    public sbyte Where;
    public short Point;
    public short Power;
    public short Power2;
    public short LeftPoint;  // the pool remaining

    /// <summary>
    /// Uses MsgId.PointUse like MsgPointUseReq, so one id covers both directions.
    /// </summary>
    public override int MsgId => global::Nd.Packets.MsgId.PointUse;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.S8(d, o, Where);
        Wire.S16(d, o + 1, Point);
        Wire.S16(d, o + 3, Power);
        Wire.S16(d, o + 5, Power2);
        Wire.S16(d, o + 7, LeftPoint);
        return Size;
    }

    public static MsgPointUseResult Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgPointUseResult
        {
            Where = Wire.S8(d, o), Point = Wire.S16(d, o + 1), Power = Wire.S16(d, o + 3),
            Power2 = Wire.S16(d, o + 5), LeftPoint = Wire.S16(d, o + 7)
        };
    }
}
