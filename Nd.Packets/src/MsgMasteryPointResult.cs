/*
 * Encodes and decodes the 9-byte mastery-point result. Write packs four fields back to back after
 * the 3-byte prefix, and Parse reads them at the same offsets, so a change to one method's layout
 * must be made in the other as well.
 */
namespace Nd.Packets;

/// <summary>MsgMasteryPointResult (108)  MASTERY_ID, int8 stage, int16 pool remnants.</summary>
public sealed class MsgMasteryPointResult : NdPacket
{
    /// <summary>
    /// 3 + 1 + 2 + 1 + 2 = 9.
    /// </summary>
    public const int Size = 9; // [3] uint8, [4..6) int16, [6] int8, [7..9) int16

    public byte PageFail;
    public short MasteryId;
    public sbyte MasteryStep;
    public short LeftMasteryPoint;

    /// <summary>
    /// Shares id 108 with the 6-byte MsgMasteryPointUse.
    /// </summary>
    public override int MsgId => global::Nd.Packets.MsgId.MasteryPointUse;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.U8(d, o, PageFail);
        // MasteryId starts at offset 4, unaligned, directly after the one-byte PageFail.
        Wire.S16(d, o + 1, MasteryId);
        Wire.S8(d, o + 3, MasteryStep);
        // LeftMasteryPoint lands at 7 because MasteryStep takes the single byte at 6.
        Wire.S16(d, o + 4, LeftMasteryPoint);
        return Size;
    }

    public static MsgMasteryPointResult Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgMasteryPointResult
        {
            PageFail = Wire.U8(d, o), MasteryId = Wire.S16(d, o + 1),
            MasteryStep = Wire.S8(d, o + 3), LeftMasteryPoint = Wire.S16(d, o + 4)
        };
    }
}
