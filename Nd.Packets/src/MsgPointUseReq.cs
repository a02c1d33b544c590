namespace Nd.Packets;

/// <summary>
///     MsgPointUseReq (107) — spend a level-limited point.
///     Req: [3] int8 Where.
/// </summary>
public sealed class MsgPointUseReq : NdPacket
{
    public const int Size = 3 + 1; // [3] int8 Where

    public sbyte Where;

    /// <summary>
    /// Shares id 107 with the 12-byte MsgPointUseResult. This request is 4 bytes.
    /// </summary>
    public override int MsgId => global::Nd.Packets.MsgId.PointUse;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.S8(d, o, Where);
        return Size;
    }

    public static MsgPointUseReq Parse(ReadOnlySpan<byte> d)
    {
        return new MsgPointUseReq { Where = Wire.S8(d, 3) };
    }
}
