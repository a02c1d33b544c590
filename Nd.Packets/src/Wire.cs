using System.Runtime.CompilerServices;

namespace Nd.Packets;

/// <summary>
/// Little-endian field primitives over a Span, bit-equivalent to the `BYTE* pData` math
/// in CIOCP::CharacterWorld(). Offsets are absolute positions in the buffer.
/// </summary>
public static class Wire
{
    public const int HeaderSize = 2;   // CSNDPacket: u16 (12+Crypto2+Compressed2)
    public const int PrefixSize = 3;   // header + u8 command, common to every packet

    /// <summary>
    /// Ignores the crypto and compressed bits. Both Peek methods assume at least 3 bytes are
    /// present.
    /// </summary>
    public static int PeekLength(ReadOnlySpan<byte> buf) => (buf[0] | (buf[1] << 8)) & 0x0FFF;
    public static int PeekMsgId(ReadOnlySpan<byte> buf) => buf[2];   // offset 2

    /// <summary>Writes the 3-byte prefix (header + command); returns its size.</summary>
    public static int WritePrefix(Span<byte> dst, int size, int msgId)
    {
        new NdHeader(size).Write(dst);
        dst[2] = (byte)msgId;
        return PrefixSize;
    }

    // ---- scalar ----
    public static void U8(Span<byte> d, int o, int v) => d[o] = (byte)v;
    public static byte U8(ReadOnlySpan<byte> d, int o) => d[o];

    /// <summary>
    /// Only the low 16 bits of v are kept, so larger values wrap silently.
    /// </summary>
    public static void U16(Span<byte> d, int o, int v) { d[o] = (byte)(v & 0xFF); d[o + 1] = (byte)((v >> 8) & 0xFF); }
    public static ushort U16(ReadOnlySpan<byte> d, int o) => (ushort)(d[o] | (d[o + 1] << 8));

    public static void U32(Span<byte> d, int o, uint v)
    {
        d[o] = (byte)(v & 0xFF); d[o + 1] = (byte)((v >> 8) & 0xFF);
        d[o + 2] = (byte)((v >> 16) & 0xFF); d[o + 3] = (byte)((v >> 24) & 0xFF);
    }
    public static uint U32(ReadOnlySpan<byte> d, int o) =>
        (uint)(d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24));

    /// <summary>
    /// Keeps the low 8 bits: -1 and 255 both become 0xFF, and the reader returns -1.
    /// </summary>
    public static void S8(Span<byte> d, int o, int v) => d[o] = unchecked((byte)(sbyte)v);
    public static sbyte S8(ReadOnlySpan<byte> d, int o) => unchecked((sbyte)d[o]);

    public static void S16(Span<byte> d, int o, int v) => U16(d, o, v & 0xFFFF);
    public static short S16(ReadOnlySpan<byte> d, int o) => unchecked((short)U16(d, o));

    public static void S32(Span<byte> d, int o, int v) => U32(d, o, unchecked((uint)v));
    public static int S32(ReadOnlySpan<byte> d, int o) => unchecked((int)U32(d, o));

    /// <summary>
    /// Moves the raw IEEE-754 bit pattern, so -0.0, NaN payloads and exact values survive the round
    /// trip.
    /// </summary>
    public static void F32(Span<byte> d, int o, float v) => U32(d, o, unchecked((uint)BitConverter.SingleToInt32Bits(v)));
    public static float F32(ReadOnlySpan<byte> d, int o) => BitConverter.Int32BitsToSingle(unchecked((int)U32(d, o)));

    // ---- byte arrays (fixed-length) ----
    /// <summary>Writes src into a fixed-length field, truncating/zero-padding to len.</summary>
    public static void FixedBytes(Span<byte> d, int o, int len, ReadOnlySpan<byte> src)
    {
        // When src is len bytes or longer, the field is filled completely and no zero byte
        // follows.
        int n = src.Length < len ? src.Length : len;
        for (int i = 0; i < n; i++) d[o + i] = src[i];
        for (int i = n; i < len; i++) d[o + i] = 0;
    }
    public static byte[] FixedBytes(ReadOnlySpan<byte> d, int o, int len)
    {
        var a = new byte[len];
        for (int i = 0; i < len; i++) a[i] = d[o + i];
        return a;
    }

    // ---- NUL-terminated strings ----
    /// <summary>
    /// Writes s into a len-byte ASCII field and zero-pads the remainder.
    /// Characters above 0xFF are written as '?'.
    /// </summary>
    public static void CStr(Span<byte> d, int o, int len, string s)
    {
        // Null writes an all-zero field. A string of len characters or more fills the field with
        // no terminating NUL, which still reads back because the reader stops at len. Characters
        // 0x80..0xFF are stored as one byte each.
        int n = s is null ? 0 : (s.Length < len ? s.Length : len);
        int i = 0;
        if (s is not null)
            for (; i < n; i++) { char c = s[i]; d[o + i] = c > 0xFF ? (byte)'?' : (byte)c; }
        for (; i < len; i++) d[o + i] = 0;
    }

    /// <summary>Reads a NUL-terminated ASCII field of at most len bytes.</summary>
    public static string CStr(ReadOnlySpan<byte> d, int o, int len)
    {
        // Stops at the first zero byte or after len bytes, whichever comes first, so an embedded
        // '\0' in the written string truncates it on read. Each byte maps to the char of the same
        // value, mirroring the writer.
        int n = 0;
        for (; n < len && d[o + n] != 0; n++) { }
        var chars = new char[n];
        for (int i = 0; i < n; i++) chars[i] = (char)d[o + i];
        return new string(chars);
    }
}
