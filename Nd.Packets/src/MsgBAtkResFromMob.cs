/*
 * Serializes and parses the fixed 21-byte mob attack-result packet. Write places the fields after
 * the prefix that the base class writes, and Parse reads them back from the same offsets, so the
 * two methods must change together.
 */
using System;

namespace Nd.Packets;

/// <summary>
/// _MSG_BAtkResFromMob (0x0032) — wire total 21 bytes. Mob attack result.
/// </summary>
public sealed class MsgBAtkResFromMob : NdPacket
{
    /// <summary>
    /// The 3-byte prefix is followed by an 18-byte payload, which ends where the last float at
    /// offset 14 finishes (14 + 4 = 18).
    /// </summary>
    public const int Size = 21;

    public ushort AttackerId;
    public ushort DefenderId;
    public byte AtkByte;
    public int Damage;
    public sbyte PassiveTitle;
    public float ItemDropPosX;
    public float ItemDropPosZ;

    public override int MsgId => global::Nd.Packets.MsgId.BAtkResFromMob;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        // Fields are packed with no alignment padding, so the 4-byte Damage sits at odd offset p +
        // 5. WritePrefix returns the offset where the payload starts.
        int p = WritePrefix(d);
        Wire.U16(d, p + 0, AttackerId);
        Wire.U16(d, p + 2, DefenderId);
        Wire.U8(d, p + 4, AtkByte);
        Wire.S32(d, p + 5, Damage);
        Wire.S8(d, p + 9, PassiveTitle);
        Wire.F32(d, p + 10, ItemDropPosX);
        Wire.F32(d, p + 14, ItemDropPosZ);
        return Size;
    }

    public static MsgBAtkResFromMob Parse(ReadOnlySpan<byte> d)
    {
        // Parse skips the prefix without reading it, and nothing here checks the message id or the
        // span length.
        int p = Wire.PrefixSize;
        return new MsgBAtkResFromMob
        {
            AttackerId = Wire.U16(d, p + 0),
            DefenderId = Wire.U16(d, p + 2),
            AtkByte = Wire.U8(d, p + 4),
            Damage = Wire.S32(d, p + 5),
            PassiveTitle = Wire.S8(d, p + 9),
            ItemDropPosX = Wire.F32(d, p + 10),
            ItemDropPosZ = Wire.F32(d, p + 14),
        };
    }
}

/// <summary>Flag bitset in <see cref="MsgCharacCtrl.CtrlFlag"/>.</summary>
public static class CharacCtrlFlag
{
    public const int Binsa = 0;
    public const int Dead = 1;
}
