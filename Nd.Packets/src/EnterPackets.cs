namespace Nd.Packets;

/// <summary>
/// SEQ on the game server: byCommand=0, 4 bytes. The start seq that seeds the client's cipher.
/// </summary>
public sealed class MsgSeqGs : NdPacket
{
    public const int Size = 4; // 3 prefix + 1

    public byte StartSeq;

    public override int MsgId => global::Nd.Packets.MsgId.SeqNumberGs;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o, StartSeq);   // @3
        return Size;
    }

    public static MsgSeqGs Parse(ReadOnlySpan<byte> d) => new() { StartSeq = Wire.U8(d, Wire.PrefixSize) };
}

/// <summary>
/// SV_ENTER_GSERVER: byCommand=153, 70 bytes. Client → GSServer: account, check word and the
/// unique id that the login server handed out.
/// </summary>
public sealed class MsgSvEnterGServer : NdPacket
{
    public const int IdLen = 61;
    public const int Size = 70; // 3 prefix + 61 + 4 + 2

    public string IdText = "";
    public int EnterCheck;
    public ushort UniqueId;

    public override int MsgId => global::Nd.Packets.MsgId.SvEnterGServer;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.CStr(d, o, IdLen, IdText);          // @3
        Wire.S32(d, o + IdLen, EnterCheck);      // @64
        Wire.U16(d, o + IdLen + 4, UniqueId);    // @68
        return Size;
    }

    public static MsgSvEnterGServer Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgSvEnterGServer
        {
            IdText = Wire.CStr(d, o, IdLen), EnterCheck = Wire.S32(d, o + IdLen), UniqueId = Wire.U16(d, o + IdLen + 4),
        };
    }
}

/// <summary>
/// SV_ENTER_RESULT: byCommand=154, 5 bytes. Result 0 is success.
/// </summary>
public sealed class MsgSvEnterResult : NdPacket
{
    public const int Size = 5; // 3 prefix + 1 + 1

    public sbyte Result;
    public sbyte Reserved;

    public override int MsgId => global::Nd.Packets.MsgId.SvEnterResult;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o, Result);        // @3
        Wire.S8(d, o + 1, Reserved);  // @4
        return Size;
    }

    public static MsgSvEnterResult Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgSvEnterResult { Result = Wire.S8(d, o), Reserved = Wire.S8(d, o + 1) };
    }
}
