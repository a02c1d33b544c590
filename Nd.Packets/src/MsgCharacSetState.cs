namespace Nd.Packets;

/// <summary>
///     MsgCharacSetState (18) — set one CHARAC_FLAG word: [3] int8 Flag,
///     [4..8) int32 State.
/// </summary>
public sealed class MsgCharacSetState : NdPacket
{
    /// <summary>
    /// 3 + 1 + 4 = 8.
    /// </summary>
    public const int Size = 8; // 3 header + sbyte Flag + int32 State

    public sbyte Flag;   // CHARAC_FLAG index
    public int State; // new value for that word

    public override int MsgId => global::Nd.Packets.MsgId.CharacSetState;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.S8(d, o, Flag);
        // State sits at [4..8), directly after the one-byte Flag.
        Wire.S32(d, o + 1, State);
        return Size;
    }

    public static MsgCharacSetState Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgCharacSetState { Flag = Wire.S8(d, o), State = Wire.S32(d, o + 1) };
    }
}
