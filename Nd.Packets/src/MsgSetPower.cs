/*
 * Sends a one-byte Max followed by three int32 power values, 16 bytes in all.
 */
namespace Nd.Packets;

/// <summary>
///     MsgSetPower (105) — lifepower/forcepower/concentrationpower values plus Max.
///     [3] uint8 Max; [4..16) int32 ×3.
/// </summary>
public sealed class MsgSetPower : NdPacket
{
    public const int Size = 3 + 13;

    public byte Max;                // MAX_KI_SET
    public int LifePower;          // LIFEPOWER_SET
    public int ForcePower;         // FORCEPOWER_SET
    public int ConcentrationPower; // CONCENTRATIONPOWER_SET

    public override int MsgId => global::Nd.Packets.MsgId.SetPower;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d); // [0..3)
        Wire.U8(d, o, Max);
        // Write moves o past Max, so the ints go at o, o + 4 and o + 8. Parse keeps o at the end
        // of the prefix and reads them at o + 1, o + 5 and o + 9. Both address the same bytes.
        o += 1;
        Wire.S32(d, o, LifePower);
        Wire.S32(d, o + 4, ForcePower);
        Wire.S32(d, o + 8, ConcentrationPower);
        return Size;
    }

    public static MsgSetPower Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgSetPower
        {
            Max = Wire.U8(d, o), LifePower = Wire.S32(d, o + 1),
            ForcePower = Wire.S32(d, o + 5), ConcentrationPower = Wire.S32(d, o + 9)
        };
    }
}
