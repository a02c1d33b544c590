/*
 * Defines one-byte message type codes, grouped under login, game entry, character and world
 * headings, each value distinct.
 */
namespace Nd.Net;

public static class Msg
{
    // ---- shared ----
    public const byte SEQUENCE_NUMBER = 0x00;

    // ---- login server ----
    public const byte LOGIN = 0x01;
    public const byte LOGIN_SUCCESS = 0x03;
    public const byte LOGIN_FAIL = 0x04;

    // ---- enter / game ----
    public const byte SV_ENTER_GSERVER = 0x99;
    public const byte SV_ENTER_RESULT = 0x9A;

    // ---- character ----
    public const byte CHARAC_REQ_LIST = 0x08;
    public const byte CHARAC_LIST = 0x09;
    public const byte CHARAC_SELECT = 0x0A;
    public const byte CHARAC_INFO = 0x10;

    // ---- world ----
    public const byte ZONE_POSITIONING = 0x19;
    /// <summary>
    /// Codes are not sorted within groups (0x14 sits below 0x19), so check a new code against every
    /// value before adding it.
    /// </summary>
    public const byte GAMESTARTSIGNAL = 0x14;

}
