using Nd.Packets;

namespace Nd.Net;

/// <summary>
/// The client-to-server frame cipher. A client frame is a 2-byte store header (the frame's total
/// length), the body XORed with a key stream drawn from the lump at a point set by seq and
/// pattern, and, on the login frame only, a 4-byte tail holding the sum of the plain body bytes.
/// Seq advances by one per frame on both sides. Server frames are not encrypted.
/// </summary>
public sealed class NdCrypto
{
    /// <summary>A lump shorter than this is rejected.</summary>
    public const int MinLump = 256;
    public const int TailSize = 4;

    private byte[] _lump = Array.Empty<byte>();
    private byte _seq, _pattern;

    /// <summary>False when the key file is missing, unreadable or shorter than MinLump.</summary>
    public bool LoadLump(string path)
    {
        try
        {
            var b = File.ReadAllBytes(path);
            if (b.Length < MinLump) return false;
            _lump = b;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>Shares the lump, copies the seq and pattern state.</summary>
    public NdCrypto Clone() => new() { _lump = _lump, _seq = _seq, _pattern = _pattern };

    public void SetSeq(byte seq) => _seq = seq;
    public void SetPattern(byte pattern) => _pattern = pattern;

    /// <summary>The 12-bit frame length of the NdHeader at hdr[off].</summary>
    public static int WireLength(byte[] hdr, int off) => Wire.PeekLength(hdr.AsSpan(off));

    /// <summary>
    /// Takes the body at buf[0..bodyLen), moves it behind the store header, encrypts it and, with
    /// hasBodyTail, appends the tail. buf must hold 2 + bodyLen (+ TailSize) bytes. Returns the
    /// byte count to write.
    /// </summary>
    public int Encapsulate(byte[] buf, int bodyLen, bool hasBodyTail)
    {
        Buffer.BlockCopy(buf, 0, buf, 2, bodyLen);
        int total = 2 + bodyLen;
        if (hasBodyTail) Wire.U32(buf, total, Sum(buf.AsSpan(2, bodyLen)));
        Crypt(buf.AsSpan(2, bodyLen));
        if (hasBodyTail) total += TailSize;
        Wire.U16(buf, 0, total);
        return total;
    }

    /// <summary>
    /// The server side of Encapsulate: frame is one whole client frame (store header first).
    /// Returns the plain body, or null when the login tail does not match it.
    /// </summary>
    public byte[]? Decapsulate(byte[] frame, bool hasBodyTail)
    {
        int bodyLen = frame.Length - 2 - (hasBodyTail ? TailSize : 0);
        var body = frame.AsSpan(2, bodyLen).ToArray();
        Crypt(body);
        if (!hasBodyTail) return body;
        return Sum(body) == Wire.U32(frame, 2 + bodyLen) ? body : null;
    }

    private static uint Sum(ReadOnlySpan<byte> body)
    {
        uint sum = 0;
        foreach (var b in body) sum += b;
        return sum;
    }

    private void Crypt(Span<byte> body)
    {
        int start = (_seq * 131 + _pattern * 17) % _lump.Length;
        for (int i = 0; i < body.Length; i++) body[i] ^= (byte)(_lump[(start + i) % _lump.Length] ^ _seq);
        _seq++;
    }
}
