/*
 * Wraps the login and character-select replies in shapes the session reads. LoginSuccess writes
 * and parses its own fixed 36-byte frame. CharacList and CharacInfo instead parse through the
 * Nd.Packets messages and expose only the rows and fields the caller needs. The entries keep the
 * raw message objects and read through them on every access.
 */
using Nd.Packets;

namespace Nd.Net;

/// <summary>
/// LOGIN_SUCCESS: byCommand=3, 36 bytes. The unique id, the account, and the game server's
/// address.
/// </summary>
public sealed class LoginSuccess : NdPacket
{
    public const int Size = 36; // 3 prefix + 2 + 25 + 4 + 2

    public ushort Uid;
    public string Account = "";
    public byte[] Ip = new byte[4];
    public ushort ServerPort;

    public override int MsgId => Msg.LOGIN_SUCCESS;
    public override int WireSize => Size;

    public string IpString() => string.Join('.', Ip);

    public override int Write(Span<byte> d)
    {
        // The fields follow the prefix with no padding: Uid at o, 25 account bytes at o+2, 4
        // address bytes at o+27 and the port at o+31, ending at o+33 = 36.
        int o = WritePrefix(d);
        Wire.U16(d, o, Uid);
        Wire.CStr(d, o + 2, 25, Account);
        Wire.FixedBytes(d, o + 27, 4, Ip);
        Wire.U16(d, o + 31, ServerPort);
        return Size;
    }

    public static LoginSuccess Parse(ReadOnlySpan<byte> d)
    {
        // Parse reads at the same offsets that Write uses, starting after the fixed prefix and not
        // at a prefix length read from the frame.
        int o = Wire.PrefixSize;
        return new LoginSuccess
        {
            Uid = Wire.U16(d, o), Account = Wire.CStr(d, o + 2, 25), Ip = Wire.FixedBytes(d, o + 27, 4),
            ServerPort = Wire.U16(d, o + 31),
        };
    }
}

/// <summary>The characters of CHARAC_LIST, only the NCharac rows that are filled.</summary>
public sealed class CharacList
{
    public readonly List<CharacEntry> Entries = new();
    public int Count => Entries.Count;

    public static CharacList Parse(byte[] frame)
    {
        var m = MsgCharacList.Parse(frame);
        var l = new CharacList();
        // Both bounds apply, so a count above Slots still yields at most three entries, and a zero
        // or negative sbyte count yields none.
        for (int i = 0; i < m.NCharac && i < MsgCharacList.Slots; i++) l.Entries.Add(new CharacEntry(m.List[i]));
        return l;
    }
}

public sealed class CharacEntry
{
    /// <summary>
    /// Every property below reads through this row, so it reflects any later change to Raw, and
    /// Name is decoded again on each read.
    /// </summary>
    public readonly GsCharacList Raw;
    public CharacEntry(GsCharacList raw) { Raw = raw; }

    public string Name => Wire.CStr(Raw.Name, 0, GsCharacList.NameLen);
    public sbyte Zone => Raw.Zone;
    public sbyte Class => Raw.Class;
    public sbyte ClassGrade => Raw.ClassGrade;
    public short InnerLevel => Raw.InnerLevel;
    public float PosX => Raw.PosX;
    public float PosZ => Raw.PosZ;
    public ushort SelectWeaponId => Raw.SelectWeaponId;
    public sbyte WeaponType => Raw.WeaponType;
}

/// <summary>CHARAC_INFO under the names MyCharacter reads.</summary>
public sealed class CharacInfo
{
    public readonly MsgCharacInfo Raw;
    /// <summary>
    /// The constructor is private, so an instance can only come from Parse on a received frame.
    /// </summary>
    private CharacInfo(MsgCharacInfo raw) { Raw = raw; }
    public static CharacInfo Parse(byte[] frame) => new(MsgCharacInfo.Parse(frame));

    public sbyte Zone => Raw.Zone;
    public sbyte Class => Raw.Class;
    public sbyte ClassGrade => Raw.ClassGrade;
    public float InitPosX => Raw.InitPosX;
    public float InitPosZ => Raw.InitPosZ;
    public int CurLife => Raw.CurLifePower;
    public int MaxLife => Raw.MaxLifePower;
    public int CurForce => Raw.CurForcePower;
    public int MaxForce => Raw.MaxForcePower;
    public int CurConc => Raw.CurConcentrationPower;
    public int MaxConc => Raw.MaxConcentrationPower;
    public uint LeftJin => Raw.LeftJin;
    public int Honor => Raw.Honor;
    public short LeftPoint => Raw.LeftPoint;
    public short LeftMasteryPoint => Raw.LeftMasteryPoint;
}
