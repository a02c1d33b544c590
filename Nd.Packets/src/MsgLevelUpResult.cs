/*
 * Reports a level-up as three int16 values and one byte after the prefix, so Size 10 is 3 + 3 × 2
 * + 1.
 */
namespace Nd.Packets;

/// <summary>
///     MsgLevelUpResult (106) — the new inner level and the remaining point pools.
///     [3..9) int16 ×3; [9] uint8.
/// </summary>
public sealed class MsgLevelUpResult : NdPacket
{
    public const int Size = 10;

    public short InnerLevel;
    public short LeftPoint;            // level-limited pool
    public short LeftMasteryPoint;      // mastery pool
    public byte LevelupInfo;

    /// <summary>
    /// Shares MsgId.LevelUp with MsgLevelUpReq, so the id alone does not tell a request from a
    /// result. The caller chooses which Parse to call.
    /// </summary>
    public override int MsgId => global::Nd.Packets.MsgId.LevelUp;

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.S16(d, o, InnerLevel);
        Wire.S16(d, o + 2, LeftPoint);
        Wire.S16(d, o + 4, LeftMasteryPoint);
        Wire.U8(d, o + 6, LevelupInfo);
        return Size;
    }

    public static MsgLevelUpResult Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgLevelUpResult
        {
            InnerLevel = Wire.S16(d, o), LeftPoint = Wire.S16(d, o + 2),
            LeftMasteryPoint = Wire.S16(d, o + 4), LevelupInfo = Wire.U8(d, o + 6)
        };
    }
}
