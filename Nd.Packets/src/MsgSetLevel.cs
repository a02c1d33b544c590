/*
 * Carries one uint32, Jin, right after the prefix. Size 7 is the 3-byte prefix plus 4, and Parse
 * reads the value at index 3.
 */
namespace Nd.Packets;

/// <summary>
///     MsgSetLevel (104) — one uint32 value at [3..7).
/// </summary>
public sealed class MsgSetLevel : NdPacket
{
    public const int Size = 3 + 4; // [0..3) prefix + [3..7) uint32

    public uint Jin;

    public override int MsgId => global::Nd.Packets.MsgId.SetLevel;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.U32(d, o, Jin);
        return Size;
    }

    public static MsgSetLevel Parse(ReadOnlySpan<byte> d)
    {
        return new MsgSetLevel { Jin = Wire.U32(d, 3) };
    }
}
