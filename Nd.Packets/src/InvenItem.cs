/*
 * Serializes the inventory list message. MsgInvenInfo writes a 12-byte header and then asks each
 * InvenItem to write its own row, and InvItemType picks the row width from the item's Type byte.
 * Parse walks the rows in the same order. It reads each row's Type first, because that row's
 * Stride says where the next row starts, so one wrong Type byte shifts every later row. WireSize
 * adds up the same strides, so it matches Write as long as Items is not changed between the two
 * calls.
 */
namespace Nd.Packets;

/// <summary>
///     MsgInvenInfo (121) — the inventory payload (server → client). The header
///     block at [3..12) carries the mode byte, the three pocket bytes, the money
///     and the item count. Per-item rows follow from 12, each Stride bytes wide:
///     90 for weapons (Type 0 / 15 / 19), 83 for clothes (Type 1 / 16 / 20) and
///     10 for everything else. A missing equip tail is written as zeros.
/// </summary>
public static class InvItemType
{
    public const int RowWeapon = 90; // Type 0 / 15 / 19
    public const int RowEquip = 83; // Type 1 / 16 / 20
    public const int RowOther = 10; // sizeof(ITEM)
    public static bool IsWeapon(int t) { return t is 0 or 15 or 19; }

    public static bool IsCloth(int t) { return t is 1 or 16 or 20; }

    public static bool IsEquip(int t) { return IsWeapon(t) || IsCloth(t); }

    /// <summary>Row width on the wire.</summary>
    public static int RowStride(int type)
    {
        return IsWeapon(type) ? RowWeapon : IsCloth(type) ? RowEquip : RowOther;
    }
}

public sealed class InvenItem
{
    public byte Slot; // InvenSlot
    public byte Type;
    public sbyte Second;
    public ushort Id;
    public ushort CurDur;
    public byte SocketCount;
    public byte Count; // stack count
    public byte IncludeLimit;

    public byte[]? EquipTail; // 73 bytes after the 10-byte ITEM prefix (equip types only)
    /// <summary>
    /// Slots below 16 count as worn items, and ToString marks them with "[deo]". ToString adds an
    /// "xN" suffix only when Count is above 1.
    /// </summary>
    public bool IsEquipped => Slot < 16;
    public bool IsEquip => InvItemType.IsEquip(Type);

    public override string ToString()
    {
        var s = $"o{Slot,-3} {(IsEquipped ? "[deo]" : "     ")} loai={Type,-3} nhom={Second,-3} id={Id,-6}";
        return s + (Count > 1 ? $"x{Count}" : "");
    }

    public int Stride => InvItemType.RowStride(Type);

    public int Write(Span<byte> d, int o)
    {
        Wire.U8(d, o, Slot);
        Wire.U8(d, o + 1, Type);
        Wire.S8(d, o + 2, Second);
        Wire.U16(d, o + 3, Id);
        Wire.U16(d, o + 5, CurDur);
        Wire.U8(d, o + 7, SocketCount);
        Wire.U8(d, o + 8, Count);
        Wire.U8(d, o + 9, IncludeLimit);
        var n = Stride;
        // Bytes from offset 10 up to Stride come from EquipTail. Any byte past the end of the tail
        // is zero, and every tail byte is zero when EquipTail is null. A cloth row (83) takes
        // exactly 73 tail bytes. A weapon row (90) takes 73 and then 7 zeros. Other rows (10)
        // write no tail.
        for (var i = 10; i < n; i++) d[o + i] = EquipTail != null && i - 10 < EquipTail.Length ? EquipTail[i - 10] : (byte)0;
        return n;
    }

    public static InvenItem Read(ReadOnlySpan<byte> d, int o)
    {
        var it = new InvenItem
        {
            Slot = Wire.U8(d, o), Type = Wire.U8(d, o + 1), Second = Wire.S8(d, o + 2), Id = Wire.U16(d, o + 3),
            CurDur = Wire.U16(d, o + 5), SocketCount = Wire.U8(d, o + 7), Count = Wire.U8(d, o + 8),
            IncludeLimit = Wire.U8(d, o + 9)
        };
        if (it.IsEquip)
        {
            // For weapon and cloth types alike, exactly 73 bytes are copied from o + 10, so the
            // span must hold at least o + 83 bytes or the indexing throws.
            it.EquipTail = new byte[73];
            for (var i = 0; i < it.EquipTail.Length; i++) it.EquipTail[i] = d[o + 10 + i];
        }

        return it;
    }
}

public sealed class MsgInvenInfo : NdPacket
{
    public const int HeaderBlock = 12; // 3 + mode + 3 pockets + money + count

    public byte InvenMode = 1;
    public byte AmorPocket;
    public byte PantsPocket;
    public byte BackPackExtend;

    public uint Money;
    public List<InvenItem> Items = new();

    public override int MsgId => global::Nd.Packets.MsgId.InvenInfo; // _MNO_INVEN_INFO

    public override int WireSize
    {
        get
        {
            // Example: one weapon and two plain items give 12 + 90 + 10 + 10 = 122 bytes.
            var s = HeaderBlock;
            foreach (var it in Items) s += it.Stride;
            return s;
        }
    }

    public override int Write(Span<byte> d)
    {
        new NdHeader(WireSize, 0, 0).Write(d); // size prefix
        Wire.U8(d, 2, MsgId);
        Wire.U8(d, 3, InvenMode);
        Wire.U8(d, 4, AmorPocket);
        Wire.U8(d, 5, PantsPocket);
        Wire.U8(d, 6, BackPackExtend);
        Wire.U32(d, 7, Money);
        Wire.U8(d, 11, (byte)Items.Count);
        var o = HeaderBlock;
        foreach (var it in Items) o += it.Write(d, o);
        return o;
    }

    public static MsgInvenInfo Parse(ReadOnlySpan<byte> d)
    {
        var m = new MsgInvenInfo
            { InvenMode = Wire.U8(d, 3), AmorPocket = Wire.U8(d, 4), PantsPocket = Wire.U8(d, 5),
              BackPackExtend = Wire.U8(d, 6), Money = Wire.U32(d, 7) };
        var count = Wire.U8(d, 11);
        var o = HeaderBlock;
        for (var i = 0; i < count; i++)
        {
            // Each row is read at o, and o then advances by the Stride of the Type just read, so
            // rows can only be found in order.
            var it = InvenItem.Read(d, o);
            m.Items.Add(it);
            o += it.Stride;
        }

        return m;
    }
}
