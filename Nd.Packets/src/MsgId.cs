/*
 * These are the numeric message ids that each packet class returns from its MsgId override. They
 * are grouped loosely by feature, not sorted by value. No two constants share a value, so an id
 * maps to at most one name.
 */
namespace Nd.Packets;

/// <summary>Message IDs. Payload sizes are in their respective packet structs.</summary>
public static class MsgId
{
    /// <summary>
    /// The 152–154 server-entry ids are kept apart from the character and zone ids below.
    /// </summary>
    public const int SvEnterGame = 152;
    public const int SvEnterGServer = 153;
    public const int SvEnterResult = 154;

    public const int CharacReqList = 8;
    public const int CharacList = 9;
    public const int CharacSelect = 10;
    public const int CharacCreate = 11;
    public const int CharacDelete = 12;
    public const int CharacResult = 13;
    public const int CharacInfo = 16;
    public const int CharacGameStartSig = 20;
    public const int SeqNumberGs = 0;
    public const int TimeCheck = 14;
    public const int ZoneRestart = 17;
    public const int CharacSetState = 18;
    public const int StateChange = 19;
    public const int ZoneMove = 24;
    public const int ZonePositioning = 25;
    public const int ZoneChatNormal = 28;
    public const int MonsterMove = 30;
    public const int MonsterVital = 31;
    public const int CharacCtrl = 32;
    public const int CharacSelectMode = 33;
    public const int MonsterExist = 40;
    /// <summary>
    /// The value 50 is the 0x0032 given in MsgBAtkResFromMob's summary, written in decimal here.
    /// </summary>
    public const int BAtkResFromMob = 50;
    public const int MartialReady = 68;
    public const int MartialFire = 69;
    public const int MartialResult = 70;
    public const int MartialEnd = 71;
    public const int SetLevel = 104;
    public const int SetPower = 105;
    public const int LevelUp = 106;
    public const int PointUse = 107;
    public const int MasteryPointUse = 108;
    /// <summary>
    /// LearnSkill (82) comes after the 104–108 group, so this block is not in numeric order.
    /// </summary>
    public const int LearnSkill = 82;

    public const int InvenMove = 114;
    public const int InvenInfo = 121;

    public const int WorldItem = 144;
    public const int InvenReq = 146;
}
