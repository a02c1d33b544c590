/*
 * Encodes a normal zone chat line whose text is Vietnamese in VNI bytes, where a letter may be a
 * base byte followed by a tone byte. VniEncode splits characters with FormD and maps their marks
 * through ShapeByte and ToneByte. VniDecode reverses this through VniBase and VniTone, then
 * recomposes with FormC. Write and Parse share one fixed layout.
 */
using System.Text;

namespace Nd.Packets;

public sealed class MsgZoneChatNormal : NdPacket
{
    /// <summary>
    /// 21 covers the prefix, the Mode byte, four pad bytes and the 13-byte name field. So the name
    /// starts at byte 8 and the text at byte 21.
    /// </summary>
    public const int FixedPrefix = 21;
    public const int MaxSay = 80;

    public string Name = "";

    public sbyte Mode;

    public string Say = "";

    public override int MsgId => global::Nd.Packets.MsgId.ZoneChatNormal;

    public override int WireSize => FixedPrefix + SayBytes().Length + 1;

    private static byte ShapeByte(char lowBase, char shape)
    {
        return (lowBase, shape) switch
        {
            ('a', '\u0302') => 0xE2,
            ('a', '\u0306') => 0xE3,
            ('e', '\u0302') => 0xEA,
            ('o', '\u0302') => 0xF4,
            ('o', '\u031B') => 0xF5,
            ('u', '\u031B') => 0xFD,
            _ => 0
        };
    }

    private static byte ToneByte(char m)
    {
        return m switch
        {
            '\u0301' => 0xEC,
            '\u0300' => 0xCC,
            '\u0309' => 0xD2,
            '\u0303' => 0xDE,
            '\u0323' => 0xF2,
            _ => 0
        };
    }

    // ---------------------------------------------------------------- VNI codec
    public static byte[] VniEncode(string s)
    {
        if (string.IsNullOrEmpty(s)) return Array.Empty<byte>();
        var o = new List<byte>(s.Length + 8);
        foreach (var m in s)
        {
            // These two letters have no Unicode decomposition, so they are mapped before FormD.
            if (m == '\u0111') { o.Add(0xF0); continue; }                      // đ
            if (m == '\u0110') { o.Add(0xD0); continue; }                      // Đ
            // FormD splits a letter into its base and combining marks. 'ấ' becomes 'a', U+0302,
            // U+0301, and is written as 0xE2 then 0xEC.
            // A character outside the basic plane has no VNI byte: its high half writes one '?' and
            // its low half nothing, since a lone half cannot be normalized.
            if (char.IsLowSurrogate(m)) continue;
            var dec = char.IsHighSurrogate(m) ? "?" : m.ToString().Normalize(NormalizationForm.FormD); // 'å' -> "a" + COMBINING RING ABOVE
            var baseCh = dec[0]; byte shape = 0, tone = 0;
            // When marks repeat, the last shape mark and the last tone mark win. A mark that
            // neither table knows, such as the ring in 'å', is dropped, so 'å' writes just 'a'.
            for (var i = 1; i < dec.Length; i++)
            {
                var sb = ShapeByte(char.ToLowerInvariant(baseCh), dec[i]);
                if (sb != 0) shape = sb;
                else { var t = ToneByte(dec[i]); if (t != 0) tone = t; }
            }

            // Example: 'Ở' splits into 'O', U+031B, U+0309. The horn gives 0xF5, which is lowered
            // by 0x20 to 0xD5 for the capital, and the hook then adds 0xD2, so two bytes are
            // written.
            if (shape != 0) o.Add(char.IsUpper(baseCh) ? (byte)(shape - 32) : shape);                 // uppercase: -0x20
            else if (baseCh < 0x80) o.Add((byte)baseCh);
            else o.Add((byte)'?');
            if (tone != 0) o.Add(tone);
        }

        return o.ToArray();
    }

    private static readonly Dictionary<byte, char> VniBase = new()
    {
        [0xE3] = '\u0103', [0xE2] = '\u00E2', [0xEA] = '\u00EA', [0xF4] = '\u00F4', [0xF5] = '\u01A1',
        [0xFD] = '\u01B0', [0xF0] = '\u0111',              // base letters (lower)
        [0xC3] = '\u0102', [0xC2] = '\u00C2', [0xCA] = '\u00CA', [0xD4] = '\u00D4', [0xD5] = '\u01A0',
        [0xDD] = '\u01AF', [0xD0] = '\u0110'
    };

    private static readonly Dictionary<byte, char> VniTone = new()
    {
        [0xEC] = '\u0301', [0xCC] = '\u0300', [0xD2] = '\u0309', [0xDE] = '\u0303',
        [0xF2] = '\u0323'
    };

    /// <summary>
    ///     Decode a C-string field: VNI base+tone pairs -> precomposed Vietnamese
    ///     (NFC).
    /// </summary>
    public static string VniDecode(ReadOnlySpan<byte> raw)
    {
        var sb = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var b = raw[i];
            if (b == 0) break;
            if (VniTone.ContainsKey(b)) continue; // stray tone byte
            // Decoding 0xD5 0xD2 appends 'Ơ' and then U+0309, and FormC joins them into 'Ở'. A
            // byte of 0x80 or above that is neither a base nor a tone becomes '?'.
            sb.Append(VniBase.TryGetValue(b, out var c) ? c : b < 0x80 ? (char)b : '?');
            if (i + 1 < raw.Length && VniTone.TryGetValue(raw[i + 1], out var m))
            {
                sb.Append(m);
                i++;
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    public static MsgZoneChatNormal Parse(ReadOnlySpan<byte> d)
    {
        var p = new MsgZoneChatNormal();
        // Input of 21 bytes or fewer returns an empty message with Mode 0.
        if (d.Length <= FixedPrefix) return p;
        p.Mode = (sbyte)d[3];
        int ne = 8; while (ne < FixedPrefix && ne < d.Length && d[ne] != 0) ne++;
        p.Name = VniDecode(d[8..ne]);
        // The text runs from byte 21 to the first NUL or the end of the buffer. The name scan
        // above stops at 21 even when there is no NUL.
        int se = FixedPrefix; while (se < d.Length && d[se] != 0) se++;
        p.Say = VniDecode(d[FixedPrefix..se]);
        return p;
    }

    private byte[] SayBytes()
    {
        var b = VniEncode(Say ?? "");
        // The encoded text is cut to 80 bytes, and Write and WireSize both see the cut text, so
        // the packet is at most 21 + 80 + 1 = 102 bytes.
        if (b.Length > MaxSay) Array.Resize(ref b, MaxSay);
        return b;
    }

    public override int Write(Span<byte> d)
    {
        var say = SayBytes();
        var size = FixedPrefix + say.Length + 1;
        var o = Wire.WritePrefix(d, size, MsgId);
        Wire.S8(d, o, Mode);
        for (var i = 0; i < 4; i++) d[o + 1 + i] = 0; // pad
        Wire.CStr(d, o + 5, 13, Name ?? "");
        var so = o + 5 + 13;
        for (var i = 0; i < say.Length; i++) d[so + i] = say[i];
        d[so + say.Length] = 0;       // NUL terminator
        return size;
    }
}
