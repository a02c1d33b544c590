namespace Nd.Packets;

/// <summary>
///     One wire message. Bytes [0..3) are the size prefix and message id,
///     the payload follows.
/// </summary>
public abstract class NdPacket : INdPacket
{
    /// <summary>Message id.</summary>
    public abstract int MsgId { get; }

    /// <summary>Total on-the-wire size; Write fills a buffer of exactly that size.</summary>
    public abstract int WireSize { get; }

    /// <summary>Write the payload into a buffer of at least WireSize() bytes.</summary>
    public abstract int Write(Span<byte> dst);

    /// <summary>Convenience: allocate and write.</summary>
    public byte[] ToBytes()
    {
        // Write's return value is ignored. This assumes Write fills exactly WireSize bytes.
        var buf = new byte[WireSize];
        Write(buf);
        return buf;
    }

    /// <summary>Write the size prefix and message id; returns the payload offset.</summary>
    protected int WritePrefix(Span<byte> dst)
    {
        // WireSize is read again here. For content-sized messages, the fields must not change
        // between sizing the buffer and writing it.
        return Wire.WritePrefix(dst, WireSize, MsgId);
    }
}
