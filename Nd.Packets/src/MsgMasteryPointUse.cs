/*
 * Sends a one-byte Page and an int16 MasteryId. Size 6 is 3 prefix bytes plus 3 payload bytes.
 * MasteryId sits at o + 1, with no padding after Page, in both Write and Parse.
 */
namespace Nd.Packets;

/// <summary>MsgMasteryPointUse (108) — spend a mastery point on one mastery.</summary>
public sealed class MsgMasteryPointUse : NdPacket
{
    public const int Size = 3 + 3; // [3] uint8 Page, [4..6) int16 MasteryId

    public byte Page;
    public short MasteryId;

    public override int MsgId => global::Nd.Packets.MsgId.MasteryPointUse;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.U8(d, o, Page);
        Wire.S16(d, o + 1, MasteryId);
        return Size;
    }

    public static MsgMasteryPointUse Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgMasteryPointUse { Page = Wire.U8(d, o), MasteryId = Wire.S16(d, o + 1) };
    }
}
