namespace Nd.Packets;

/// <summary>
///     MsgInvenReq (146) — request bag contents. Bytes [0..2]
///     are the size prefix; there are no payload fields.
/// </summary>
public sealed class MsgInvenReq : NdPacket
{
    public const int Size = 3; // [0..2] = size prefix only

    public override int MsgId => global::Nd.Packets.MsgId.InvenReq;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d); // 3; no payload
        return o;
    }

    /// <summary>
    /// Nothing is read, so any buffer gives the same empty request.
    /// </summary>
    public static MsgInvenReq Parse(ReadOnlySpan<byte> d)
    {
        return new MsgInvenReq();
    }
}
