using Nd.Packets;

namespace Nd.Net;

/// <summary>
/// The login passport: account, password and server number, masked with the 16-byte session key
/// of the login SEQ frame, so it is only good for that one login.
/// </summary>
public static class NdPassport
{
    public const int Size = 211;   // the LOGIN body (214) less its 3-byte prefix
    private const int FieldLen = 32;

    public static byte[] Encode(byte[] sessionKey, string id, string pw, int serverNo)
    {
        var p = new byte[Size];
        Wire.CStr(p, 0, FieldLen, id);
        Wire.CStr(p, FieldLen, FieldLen, pw);
        Wire.S32(p, 2 * FieldLen, serverNo);
        Mask(p, sessionKey);
        return p;
    }

    public static (string Id, string Password, int ServerNo) Decode(byte[] sessionKey, ReadOnlySpan<byte> passport)
    {
        var p = passport[..Size].ToArray();
        Mask(p, sessionKey);
        return (Wire.CStr(p, 0, FieldLen), Wire.CStr(p, FieldLen, FieldLen), Wire.S32(p, 2 * FieldLen));
    }

    private static void Mask(byte[] p, byte[] key)
    {
        for (int i = 0; i < p.Length; i++) p[i] ^= (byte)(key[i % key.Length] + i);
    }
}
