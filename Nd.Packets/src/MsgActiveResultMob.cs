/*
 * Holds the result of a martial-art attack on a mob as 23 payload bytes. Write and Parse share the
 * same packed offsets: each damage is followed directly by its one-byte rate, with no alignment
 * gaps.
 */
namespace Nd.Packets;

/// <summary>MsgActiveResultMob (70). [3] uint8 bitfield; [4..8) int32 LeftForce; [8..14) attacker, target, animation; [14..16) uint16 bitfield; three uint16 damages each followed by an int8 rate at [16..25); [25] int8; size 26.</summary>
public sealed class MsgActiveResultMob : NdPacket
{
    public const int Size = 26;

    /// <summary>
    /// Same bit layout as MsgActiveFire.MtByte, with MartialType in bits 0–3 and TargetType in bits
    /// 4–6.
    /// </summary>
    public byte MtByte;
    public int LeftForce; // LEFT_FORCE — the attacker's KI after the deduct
    public ushort AttackerId, TargetId;
    public short Animation;
    /// <summary>
    /// Packs Sequence in bits 0–1, AtkInfo1 in bits 2–4, AtkInfo2 in bits 5–7 and AtkInfo3 in bits
    /// 8–10. No setter touches bits 11–15. Example: Sequence = 1 and AtkInfo1 = 3 give 0x0D.
    /// </summary>
    public ushort AtkInfoWord;
    public ushort Damage1, Damage2, Damage3;
    public sbyte MobVitalRate1, MobVitalRate2, MobVitalRate3;

    public sbyte BattleResult;   // BATTLE_RESULT

    public int MartialType
    {
        get => MtByte & 0x0F;
        set => MtByte = (byte)((MtByte & ~0x0F) | (value & 0x0F));
    }

    public int TargetType
    {
        get => (MtByte >> 4) & 0x07;
        set => MtByte = (byte)((MtByte & ~0x70) | ((value & 0x07) << 4));
    }

    public int Sequence
    {
        get => AtkInfoWord & 0x03;
        set => AtkInfoWord = (ushort)((AtkInfoWord & ~0x03) | (value & 0x03));
    }

    public int AtkInfo1
    {
        get => (AtkInfoWord >> 2) & 0x07;
        set => AtkInfoWord = (ushort)((AtkInfoWord & ~(0x07 << 2)) | ((value & 0x07) << 2));
    }

    public int AtkInfo2
    {
        get => (AtkInfoWord >> 5) & 0x07;
        set => AtkInfoWord = (ushort)((AtkInfoWord & ~(0x07 << 5)) | ((value & 0x07) << 5));
    }

    public int AtkInfo3
    {
        get => (AtkInfoWord >> 8) & 0x07;
        set => AtkInfoWord = (ushort)((AtkInfoWord & ~(0x07 << 8)) | ((value & 0x07) << 8));
    }


    public override int MsgId => global::Nd.Packets.MsgId.MartialResult; // _MNO_ACTIVE_RESULT_MOB

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d);
        Wire.U8(d, o, MtByte);
        // LeftForce starts at o + 1, right after the bitfield byte, so the int32 is unaligned.
        // AttackerId follows at o + 5.
        Wire.S32(d, o + 1, LeftForce);
        Wire.U16(d, o + 5, AttackerId);
        Wire.U16(d, o + 7, TargetId);
        Wire.S16(d, o + 9, Animation);
        Wire.U16(d, o + 11, AtkInfoWord);
        Wire.U16(d, o + 13, Damage1);
        Wire.S8(d, o + 15, MobVitalRate1);
        Wire.U16(d, o + 16, Damage2);
        Wire.S8(d, o + 18, MobVitalRate2);
        Wire.U16(d, o + 19, Damage3);
        Wire.S8(d, o + 21, MobVitalRate3);
        // BattleResult at o + 22 is the last payload byte, which makes 23 payload bytes.
        Wire.S8(d, o + 22, BattleResult);
        return Size;
    }

    public static MsgActiveResultMob Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgActiveResultMob
        {
            MtByte = Wire.U8(d, o), LeftForce = Wire.S32(d, o + 1), AttackerId = Wire.U16(d, o + 5),
            TargetId = Wire.U16(d, o + 7), Animation = Wire.S16(d, o + 9), AtkInfoWord = Wire.U16(d, o + 11),
            Damage1 = Wire.U16(d, o + 13), MobVitalRate1 = Wire.S8(d, o + 15), Damage2 = Wire.U16(d, o + 16),
            MobVitalRate2 = Wire.S8(d, o + 18), Damage3 = Wire.U16(d, o + 19), MobVitalRate3 = Wire.S8(d, o + 21),
            BattleResult = Wire.S8(d, o + 22)
        };
    }
}
