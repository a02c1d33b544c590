namespace Nd.Packets;

/// <summary>
/// Change the character's combat stance. Client → GSServer.
/// byCommand=19, 7 bytes on the wire: Mode followed by three zero bytes.
///
/// Mode values (PACKET_STATECHANGE enum in StatePackage.h):
///   PACKET_STATECHANGE_NORMAL  = 0  (leave Sit-Down, stand up)
///   PACKET_STATECHANGE_SITDOWN = 4  (enter Sit-Down / regen state)
/// </summary>
public sealed class MsgStateChange : NdPacket
{
    /// <summary>
    /// Only Mode carries data; the trailing three bytes are padding up to the 7-byte size.
    /// </summary>
    public const int Size = 7; // 3 prefix + Mode + 3 zero bytes

    /// <summary>0 = NORMAL (stand up), 4 = SIT_DOWN (regen). See PACKET_STATECHANGE enum.</summary>
    public byte Mode;

    public override int MsgId => global::Nd.Packets.MsgId.StateChange;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o, Mode);
        // The padding bytes are written explicitly so they never carry whatever the buffer held
        // before.
        Wire.U8(d, o + 1, 0);
        Wire.U8(d, o + 2, 0);
        Wire.U8(d, o + 3, 0);
        return Size;
    }

    /// <summary>Parses a received MsgStateChange.</summary>
    public static MsgStateChange Parse(ReadOnlySpan<byte> d)
        => new() { Mode = Wire.U8(d, Wire.PrefixSize) };
}

/// <summary>
/// Martial ready: byCommand=68, 8 bytes. Martial-type byte, target id, learn index and step.
/// </summary>
public sealed class MsgMartialReady : NdPacket
{
    /// <summary>
    /// This class has no Parse and is write-only.
    /// </summary>
    public const int Size = 8; // 3 prefix + 1 + 2 + 1 + 1

    public ushort TargetId;
    public byte LearnIndex;
    public sbyte Step;
    public byte MtByte = 7;

    public override int MsgId => global::Nd.Packets.MsgId.MartialReady;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o, MtByte);             // @3
        Wire.U16(d, o + 1, TargetId);      // @4
        Wire.U8(d, o + 3, LearnIndex);     // @6
        // The cast keeps the bit pattern, so a Step of -1 is sent as 0xFF.
        Wire.U8(d, o + 4, (byte)Step);     // @7
        return Size;
    }
}

/// <summary>
/// Casting fire: byCommand=69, 4 bytes. Only the martial-type byte.
/// </summary>
public sealed class MsgCastingFire : NdPacket
{
    /// <summary>
    /// Shares command 69 with MsgFinishFire. The two differ by length (4 against 12 bytes) and by
    /// the MtByte default (5 against 7).
    /// </summary>
    public const int Size = 4; // 3 prefix + 1

    public byte MtByte = 5;

    public override int MsgId => global::Nd.Packets.MsgId.MartialFire;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o, MtByte);
        return Size;
    }
}

/// <summary>
/// Finish fire: byCommand=69, 12 bytes. Martial-type byte and a target position.
/// </summary>
public sealed class MsgFinishFire : NdPacket
{
    public const int Size = 12; // 3 prefix + 1 + 4 + 4

    public float X;
    public float Z;
    public byte MtByte = 7;

    public override int MsgId => global::Nd.Packets.MsgId.MartialFire;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o, MtByte);       // @3
        Wire.F32(d, o + 1, X);       // @4
        Wire.F32(d, o + 5, Z);       // @8
        return Size;
    }
}

/// <summary>
/// Self channel: byCommand=64, 7 bytes. Mode, slot and skill id.
/// </summary>
public sealed class MsgSelfChannel : NdPacket
{
    public const int Size = 7; // 3 prefix + 1 + 1 + 2

    public byte Mode;
    public byte Slot;
    public short SkillId;

    public override int MsgId => 64;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o, Mode);           // @3
        Wire.U8(d, o + 1, Slot);       // @4
        // SkillId sits at the odd offset 5. Wire writes byte by byte, so no alignment is needed.
        Wire.S16(d, o + 2, SkillId);   // @5
        return Size;
    }
}

/// <summary>
/// Server's acknowledgment of a MSG_StateChange. GSServer → Client.
///
/// Wire layout:
///   offset  0..1  PACKET_HEADER       2 bytes
///   offset  2     byCommand = 19      1 byte
///   offset  3     ucMode              1 byte  (PACKET_STATECHANGE)
///   offset  4     ucResult            1 byte  (PACKET_STATECHANGE_RESULT)
///   --- wire total: 5 bytes ---
///
/// Result values (PACKET_STATECHANGE_RESULT enum in StatePackage.h):
///   PACKET_STATECHANGE_RESULT_SUCCESS = 0  (mode change applied)
///   PACKET_STATECHANGE_RESULT_FAIL    = 1  (request rejected)
/// </summary>
public sealed class MsgStateChangeResult : NdPacket
{
    /// <summary>
    /// Uses the same command 19 as MsgStateChange, but is 5 bytes long instead of 7.
    /// </summary>
    public const int Size = 5; // 3 prefix + Mode + Result

    /// <summary>Echoed PACKET_STATECHANGE mode that the server processed (0=Normal, 4=SitDown).</summary>
    public byte Mode;
    /// <summary>PACKET_STATECHANGE_RESULT: 0=SUCCESS, 1=FAIL.</summary>
    public byte Result;

    /// <summary>CMD 19 — same command number as MsgStateChange but flows server→client.</summary>
    public override int MsgId => global::Nd.Packets.MsgId.StateChange;
    public override int WireSize => Size;

    public override int Write(Span<byte> d)
    {
        int o = WritePrefix(d);
        Wire.U8(d, o,     Mode);
        Wire.U8(d, o + 1, Result);
        return Size;
    }

    /// <summary>Parses a received MsgStateChangeResult from raw wire bytes.</summary>
    public static MsgStateChangeResult Parse(ReadOnlySpan<byte> d)
    {
        int o = Wire.PrefixSize;
        return new MsgStateChangeResult
        {
            Mode   = Wire.U8(d, o),
            Result = Wire.U8(d, o + 1),
        };
    }
}
