namespace Nd.Packets;

/// <summary>
/// Mirrors Interface_CPP/Parcket.h CSNDPacket. On the wire (LE) it is a u16:
///   bits 0..11  sLength   (total packet size incl. this header)
///   bits 12..13 sCrypto
///   bits 14..15 sCompressed
/// then the u8 command ucMessage at offset 2.
/// </summary>
public struct NdHeader
{
    /// <summary>
    /// SLength keeps 12 bits on the wire (0..4095), and SCrypto and SCompressed keep 2 bits each.
    /// Write drops any higher bits without error.
    /// </summary>
    public int SLength;
    public int SCrypto;
    public int SCompressed;

    public NdHeader(int length, int crypto = 0, int compressed = 0)
    {
        SLength = length;
        SCrypto = crypto;
        SCompressed = compressed;
    }

    public void Write(Span<byte> dst)
    {
        // Example: length 18, crypto 1, compressed 0 gives v = 0x1012, written as bytes 12 10. A
        // length of 4096 would wrap to 0.
        int v = (SLength & 0x0FFF) | ((SCrypto & 0x3) << 12) | ((SCompressed & 0x3) << 14);
        dst[0] = (byte)(v & 0xFF);
        dst[1] = (byte)((v >> 8) & 0xFF);
    }

    public static NdHeader Read(ReadOnlySpan<byte> src)
    {
        // Needs at least 2 bytes. The fields are split back out with the same masks that Write
        // uses.
        int v = src[0] | (src[1] << 8);
        return new NdHeader(v & 0x0FFF, (v >> 12) & 0x3, (v >> 14) & 0x3);
    }
}
