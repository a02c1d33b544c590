namespace Nd.Packets;

/// <summary>MsgLevelUpReq (106) — request a level up.</summary>
public sealed class MsgLevelUpReq : NdPacket
{
    public const int Size = 3; // [0..2] header; no payload fields

    /// <summary>
    /// Shares id 106 with MsgLevelUpResult, so the id alone doesn't tell which one a buffer holds.
    /// </summary>
    public override int MsgId => global::Nd.Packets.MsgId.LevelUp;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d); // no payload
        return o;
    }

    public static MsgLevelUpReq Parse(ReadOnlySpan<byte> d)
    {
        return new MsgLevelUpReq();
    }
}
