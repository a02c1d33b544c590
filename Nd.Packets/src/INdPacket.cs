using System;

namespace Nd.Packets;

/// <summary>A fixed-size packet. WireSize includes the 3-byte prefix.</summary>
public interface INdPacket
{
    int MsgId { get; }
    /// <summary>
    /// Counts the 3-byte prefix and equals what Write returns, e.g. 25 for MsgMonsterMove.
    /// </summary>
    int WireSize { get; }

    /// <summary>Write the full packet (from offset 0: prefix + payload) into dst (which must hold at least WireSize bytes) and return count written.</summary>
    int Write(Span<byte> dst);
}
