/*
 * Serializes and parses the fixed 6-byte monster-vital packet, whose 3-byte payload is a 2-byte
 * mob id and a signed byte. Parse reads the offsets Write uses and checks neither the prefix nor
 * the span length.
 */
using System;

namespace Nd.Packets;

/// <summary>
/// _MSG_MonsterVital (0x001F) — wire total 6 bytes.
/// </summary>
public sealed class MsgMonsterVital : NdPacket
{
    public const int Size = 6;

    public ushort MobId;
    public sbyte MobVitalRate;

    public override int MsgId => global::Nd.Packets.MsgId.MonsterVital;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int p = WritePrefix(d);
        Wire.U16(d, p + 0, MobId);
        Wire.S8(d, p + 2, MobVitalRate);
        return Size;
    }

    public static MsgMonsterVital Parse(ReadOnlySpan<byte> d)
    {
        int p = Wire.PrefixSize;
        return new MsgMonsterVital
        {
            MobId = Wire.U16(d, p + 0),
            MobVitalRate = Wire.S8(d, p + 2),
        };
    }
}
