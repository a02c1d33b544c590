/*
 * Carries one inventory move as seven single-byte fields after the prefix. The order is three
 * signed pocket values, a signed Flag, then the unsigned From, To and SendCount. Write and Parse
 * use this same order, and Size 10 is the three prefix bytes plus these seven.
 */
namespace Nd.Packets;

/// <summary>
///     MsgInvenMove (114) — equip/unequip/drop/split. Client → server.
///     Fields: 4 int8 and 3 uint8 at [3..10); struct is 10 bytes.
///     From = source slot, To = target slot.
/// </summary>
public sealed class MsgInvenMove : NdPacket
{
    public const int Size = 10; // sizeof(MSG_INVEN_MOVE)

    public sbyte AmorPocket;
    public sbyte PantsPocket;
    public sbyte BackPackExtend;
    public sbyte Flag;
    public byte From;  // InvenSlot
    public byte To;    // InvenSlot
    /// <summary>
    /// SendCount is written last, at o + 6, and like the other fields it is copied as is, with no
    /// range check.
    /// </summary>
    public byte SendCount;

    public override int MsgId => global::Nd.Packets.MsgId.InvenMove; // _MNO_INVEN_MOVE

    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        var o = WritePrefix(d); // [0..2]
        Wire.S8(d, o, AmorPocket);
        Wire.S8(d, o + 1, PantsPocket);
        Wire.S8(d, o + 2, BackPackExtend);
        Wire.S8(d, o + 3, Flag);
        Wire.U8(d, o + 4, From);
        Wire.U8(d, o + 5, To);
        Wire.U8(d, o + 6, SendCount);
        return Size;
    }

    public static MsgInvenMove Parse(ReadOnlySpan<byte> d)
    {
        var o = Wire.PrefixSize;
        return new MsgInvenMove
        {
            AmorPocket = Wire.S8(d, o), PantsPocket = Wire.S8(d, o + 1), BackPackExtend = Wire.S8(d, o + 2),
            Flag = Wire.S8(d, o + 3), From = Wire.U8(d, o + 4), To = Wire.U8(d, o + 5),
            SendCount = Wire.U8(d, o + 6)
        };
    }
}
