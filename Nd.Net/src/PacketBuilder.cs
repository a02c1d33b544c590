using Nd.Packets;

namespace Nd.Net;

/// <summary>
/// The buffers NdWorldConnection hands to NdCrypto.Encapsulate: the body written from offset 0,
/// with room for the 2-byte store header.
/// </summary>
public static class PacketBuilder
{
    /// <summary>LOGIN: prefix plus passport (214 bytes) in a buffer of the given size.</summary>
    public static byte[] Login(byte[] passport, int size)
    {
        var b = new byte[size];
        int o = Wire.WritePrefix(b, Wire.PrefixSize + passport.Length, Msg.LOGIN);
        passport.CopyTo(b, o);
        return b;
    }

    public static byte[] EnterGServer(string id, ushort uid) => Framed(new MsgSvEnterGServer { IdText = id, UniqueId = uid });
    public static byte[] CharacReqList() => Framed(new MsgCharacReqList());
    public static byte[] CharacSelect(string name) => Framed(new MsgCharacSelect { NameText = name });

    /// <summary>GAMESTARTSIGNAL: the bare 3-byte prefix.</summary>
    public static byte[] GameStartSignal()
    {
        var b = new byte[Wire.PrefixSize + 2];
        Wire.WritePrefix(b, Wire.PrefixSize, Msg.GAMESTARTSIGNAL);
        return b;
    }

    private static byte[] Framed(NdPacket p)
    {
        var b = new byte[p.WireSize + 2];
        p.Write(b);
        return b;
    }
}
