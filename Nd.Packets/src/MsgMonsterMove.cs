/*
 * Serializes and parses the fixed 25-byte monster-movement packet, which carries a 22-byte payload
 * after the prefix. WalkMode and SpeedRate share one byte: their accessors only read and rewrite
 * SpeedByte, and only that byte goes on the wire.
 */
using System;

namespace Nd.Packets;

/// <summary>
/// _MSG_MonsterMove (0x001E) — wire total 25 bytes.
/// </summary>
public sealed class MsgMonsterMove : NdPacket
{
    public const int Size = 25;

    public ushort MobType;
    public ushort MobId;
    public float X, Z;
    public float GotoX, GotoZ;
    public sbyte MobVitalRate;
    public byte SpeedByte;

    /// <summary>
    /// WalkMode is bit 0 of SpeedByte. The setter keeps bits 1 to 7 and stores only the low bit of
    /// value, so setting 2 stores 0.
    /// </summary>
    public int WalkMode
    {
        get => SpeedByte & 0x01;
        set => SpeedByte = (byte)((SpeedByte & ~0x01) | (value & 0x01));
    }

    /// <summary>
    /// SpeedRate is bits 1 to 7 of SpeedByte, range 0 to 127. SpeedByte 0x0B gives WalkMode 1 and
    /// SpeedRate 5. Setting 200 stores 200 &amp; 0x7F = 72.
    /// </summary>
    public int SpeedRate
    {
        get => (SpeedByte >> 1) & 0x7F;
        set => SpeedByte = (byte)((SpeedByte & 0x01) | ((value & 0x7F) << 1));
    }

    public override int MsgId => global::Nd.Packets.MsgId.MonsterMove;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int p = WritePrefix(d);
        Wire.U16(d, p + 0, MobType);
        Wire.U16(d, p + 2, MobId);
        Wire.F32(d, p + 4, X);
        Wire.F32(d, p + 8, Z);
        Wire.F32(d, p + 12, GotoX);
        Wire.F32(d, p + 16, GotoZ);
        Wire.S8(d, p + 20, MobVitalRate);
        Wire.U8(d, p + 21, SpeedByte);
        return Size;
    }

    public static MsgMonsterMove Parse(ReadOnlySpan<byte> d)
    {
        int p = Wire.PrefixSize;
        return new MsgMonsterMove
        {
            MobType = Wire.U16(d, p + 0),
            MobId = Wire.U16(d, p + 2),
            X = Wire.F32(d, p + 4),
            Z = Wire.F32(d, p + 8),
            GotoX = Wire.F32(d, p + 12),
            GotoZ = Wire.F32(d, p + 16),
            MobVitalRate = Wire.S8(d, p + 20),
            SpeedByte = Wire.U8(d, p + 21),
        };
    }
}
