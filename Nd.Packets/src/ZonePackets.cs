/*
 * Serializes and parses four fixed-size packets: zone positioning, zone restart, character control
 * and character select mode. Each Write lets WritePrefix put the 3-byte header and command at the
 * front, lays the fields at fixed offsets from o with no alignment padding, and returns the
 * constant Size. Each Parse starts at Wire.PrefixSize and reads the same offsets with the matching
 * Wire readers, so the two must change together for the self-test round trip to hold. Parse does
 * no length check, so a span shorter than Size throws as soon as an index falls outside it.
 */
namespace Nd.Packets;

/// <summary>
/// GSServer → Client "I landed in the zone — here is where you spawned."
/// From CIOCP::CharacterWorld(): new MSG_ZoneInfo, sLength=18, byCommand=25, Packet_Zone.
/// </summary>
public sealed class MsgZonePositioning : NdPacket
{
    /// <summary>
    /// Fields are packed back to back: Zone at 3, the two floats at 4 and 8, StandingObb at 12 and
    /// TimeCode at 14, ending at byte 17.
    /// </summary>
    public const int Size = 18; // 3 prefix + 1 + 4 + 4 + 2 + 4

    public sbyte Zone;
    public float InitPosX;
    public float InitPosZ;
    public short StandingObb;
    public int TimeCode;

    public override int MsgId => global::Nd.Packets.MsgId.ZonePositioning;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);      // byCommand @2 ← offset 3
        Wire.S8(d, o + 0, Zone);     // byZone @3
        Wire.F32(d, o + 1, InitPosX); // fInitPosX @4
        Wire.F32(d, o + 5, InitPosZ); // fInitPosZ @8
        Wire.S16(d, o + 9, StandingObb);  // ShortStandingObb @12
        Wire.S32(d, o + 11, TimeCode);    // TimeCode @14
        return Size;
    }

    public static MsgZonePositioning Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgZonePositioning
        {
            Zone = Wire.S8(d, o + 0), InitPosX = Wire.F32(d, o + 1), InitPosZ = Wire.F32(d, o + 5),
            StandingObb = Wire.S16(d, o + 9), TimeCode = Wire.S32(d, o + 11),
        };
    }
}

/// <summary>
/// ZONE_RESTART: byCommand=17, 18 bytes. Restart position, Jin, vital power and server number.
/// </summary>
public sealed class MsgZoneRestart : NdPacket
{
    /// <summary>
    /// ServerNum is the last byte, at offset 17, right after the two-byte VitalPower at 15.
    /// </summary>
    public const int Size = 18; // 3 prefix + 4 + 4 + 4 + 2 + 1

    public float RestartPosX;
    public float RestartPosZ;
    public uint Jin;
    public short VitalPower;
    /// <summary>
    /// Written with Wire.S8, so -1 goes on the wire as 0xFF and reads back as -1.
    /// </summary>
    public sbyte ServerNum;

    public override int MsgId => global::Nd.Packets.MsgId.ZoneRestart;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.F32(d, o + 0, RestartPosX);  // @3
        Wire.F32(d, o + 4, RestartPosZ);  // @7
        Wire.U32(d, o + 8, Jin);          // @11
        Wire.S16(d, o + 12, VitalPower);  // @15
        Wire.S8(d, o + 14, ServerNum);     // @17
        return Size;
    }

    public static MsgZoneRestart Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgZoneRestart
        {
            RestartPosX = Wire.F32(d, o + 0), RestartPosZ = Wire.F32(d, o + 4), Jin = Wire.U32(d, o + 8),
            VitalPower = Wire.S16(d, o + 12), ServerNum = Wire.S8(d, o + 14),
        };
    }
}

/// <summary>
/// CHARAC_CTRL: byCommand=32, 8 bytes. Flag, character unique id and time.
/// </summary>
public sealed class MsgCharacCtrl : NdPacket
{
    /// <summary>
    /// Uid and Time are two-byte little-endian values at offsets 4 and 6, so a Uid of 4321 is
    /// written as E1 10.
    /// </summary>
    public const int Size = 8; // 3 prefix + 1 + 2 + 2

    public sbyte Flag;
    public ushort Uid;
    public ushort Time;

    public override int MsgId => global::Nd.Packets.MsgId.CharacCtrl;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o + 0, Flag);   // @3
        Wire.U16(d, o + 1, Uid);   // @4
        Wire.U16(d, o + 3, Time);  // @6
        return Size;
    }

    public static MsgCharacCtrl Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgCharacCtrl { Flag = Wire.S8(d, o + 0), Uid = Wire.U16(d, o + 1), Time = Wire.U16(d, o + 3) };
    }
}

/// <summary>
/// CHARAC_SELECT_MODE: byCommand=33, 5 bytes. Mode and selected position.
/// </summary>
public sealed class MsgCharacSelectMode : NdPacket
{
    /// <summary>
    /// Two signed single bytes follow the prefix: Mode at offset 3 and SelectPosition at 4.
    /// </summary>
    public const int Size = 5; // 3 prefix + 1 + 1

    public sbyte Mode;
    public sbyte SelectPosition;

    public override int MsgId => global::Nd.Packets.MsgId.CharacSelectMode;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.S8(d, o + 0, Mode);            // @3
        Wire.S8(d, o + 1, SelectPosition);  // @4
        return Size;
    }

    public static MsgCharacSelectMode Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgCharacSelectMode { Mode = Wire.S8(d, o + 0), SelectPosition = Wire.S8(d, o + 1) };
    }
}
