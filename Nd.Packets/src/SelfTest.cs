/*
 * Runs a console self-test over the packet classes. Main builds one sample of each packet with
 * fixed field values and passes it to Check, together with its expected byte size and command
 * number. Check serializes the packet and compares the length against the expected size, the
 * packet's WireSize and the 12-bit length in the header. It compares the byte at offset 2 with the
 * command number, then parses the bytes back and serializes them again, requiring an identical
 * byte array. Results build up in two static counters, which Main turns into the process exit
 * code: 0 when nothing failed and 1 otherwise.
 */
using System;
using System.Text;

namespace Nd.Packets;

/// <summary>
/// Round-trip + size checks for the packets.
/// Each test builds a packet like the one C++ fills in CIOCP::CharacterWorld() and checks:
///   1. ToBytes() length == the C++ struct size (= header's sLength),
///   2. the header is the C++ CSNDPacket header (sLength|crypto<<12|compressed<<14, LE u16),
///   3. the command byte sits at offset 2,
///   4. Parse(ToBytes()) reproduces the identical bytes (nothing lost, nothing shifted).
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Counts of passing and failing checks; they are static and never reset, so a second call to
    /// Main in the same process adds to the earlier totals.
    /// </summary>
    private static int _pass, _fail;

    /// <summary>
    /// Each Check call stands alone, so one failing packet does not stop the rest from running;
    /// args is not read.
    /// </summary>
    public static int Main(string[] args)
    {
        Console.WriteLine("== M2 packet self-tests ==\n");

        // Three bytes is exactly Wire.PrefixSize, so this request carries only the header and the
        // command byte, with no body.
        Check("CHARAC_REQ_LIST", 3, 8, new MsgCharacReqList(),
              b => MsgCharacReqList.Parse(b));

        // NCharac is 2 but three slots of List are filled; the third has id 0 and empty names,
        // which Wire.CStr writes as all-zero name fields.
        var list = new MsgCharacList { NCharac = 2, StateFlag = 0xDEADBEEF };
        list.List[0] = SampleCharac(1, "Hero", "TheBrave");
        list.List[1] = SampleCharac(2, "Mage", "Frost");
        list.List[2] = SampleCharac(0, "", "");
        Check("CHARAC_LIST", 272, 9, list, b => MsgCharacList.Parse(b));

        Check("CHARAC_SELECT", 16, 10, new MsgCharacSelect { NameText = "SelectMe" },
              b => MsgCharacSelect.Parse(b));

        Check("CHARAC_CREATE", 26, 11, new MsgCharacCreate
        {
            NameText = "NewGuy", Constitution = 5, Zen = 4, Intelligence = 3, Dexterity = 2,
            Str = 1, Sex = 1, Face = 7, Hair = 9, InitZone = 3, ClothSet = 2,
        }, b => MsgCharacCreate.Parse(b));

        Check("CHARAC_DELETE", 29, 12, new MsgCharacDelete { NameText = "OldGuy", PasswordText = "secret" },
              b => MsgCharacDelete.Parse(b));

        Check("CHARAC_RESULT", 5, 13, new MsgCharacResult { PrevCommand = 11, Result = 2 },
              b => MsgCharacResult.Parse(b));

        Check("CHARAC_INFO", 133, 16, SampleInfo(), b => MsgCharacInfo.Parse(b));

        Check("SV_ENTER_GSERVER", 70, 153,
              new MsgSvEnterGServer { IdText = "account01", EnterCheck = 0, UniqueId = 4321 },
              b => MsgSvEnterGServer.Parse(b));

        Check("SV_ENTER_RESULT", 5, 154, new MsgSvEnterResult
        {
            Result = 0, Reserved = 0,
        }, b => MsgSvEnterResult.Parse(b));

        // Command number 0 is expected here, so the byte at offset 2 of this packet is zero.
        Check("SEQ_GS", 4, 0, new MsgSeqGs { StartSeq = 77 }, b => MsgSeqGs.Parse(b));

        Check("SET_LEVEL", 7, 104, new MsgSetLevel { Jin = 123456 }, b => MsgSetLevel.Parse(b));

        Check("SET_POWER", 16, 105, new MsgSetPower
        {
            Max = 1, LifePower = 1_000_000, ForcePower = -5, ConcentrationPower = 0x10000,
        }, b => MsgSetPower.Parse(b));

        // LEVEL_UP_REQ and LEVEL_UP_RESULT share command 106, as the point-use pair shares 107,
        // the mastery pair 108 and the state-change pair 19, so within each pair only the expected
        // size tells the two apart in these checks.
        Check("LEVEL_UP_REQ", 3, 106, new MsgLevelUpReq(), b => MsgLevelUpReq.Parse(b));

        Check("LEVEL_UP_RESULT", 10, 106, new MsgLevelUpResult
        {
            InnerLevel = 12, LeftPoint = 3, LeftMasteryPoint = 4, LevelupInfo = 1,
        }, b => MsgLevelUpResult.Parse(b));

        Check("POINT_USE_REQ", 4, 107, new MsgPointUseReq
        {
            Where = 3,
        }, b => MsgPointUseReq.Parse(b));

        Check("POINT_USE_RESULT", 12, 107, new MsgPointUseResult
        {
            Where = 2,
            Point = 9, Power = 1234, Power2 = 0, LeftPoint = 7,
        }, b => MsgPointUseResult.Parse(b));

        Check("MASTERY_POINT_USE", 6, 108,
              new MsgMasteryPointUse { Page = 3, MasteryId = 555 },
              b => MsgMasteryPointUse.Parse(b));

        Check("MASTERY_POINT_RESULT", 9, 108, new MsgMasteryPointResult
        {
            PageFail = 1, MasteryId = 555, MasteryStep = 4, LeftMasteryPoint = 20,
        }, b => MsgMasteryPointResult.Parse(b));

        Check("CHARAC_SET_STATE", 8, 18, new MsgCharacSetState { Flag = 4, State = 987654 },
              b => MsgCharacSetState.Parse(b));

        Check("ZONE_POSITIONING", 18, 25, new MsgZonePositioning
        {
            Zone = 5, InitPosX = 12.5f, InitPosZ = -7.25f, StandingObb = 3, TimeCode = 99,
        }, b => MsgZonePositioning.Parse(b));

        Check("ZONE_RESTART", 18, 17, new MsgZoneRestart
        {
            RestartPosX = 100.5f, RestartPosZ = 200.25f, Jin = 0, VitalPower = 500, ServerNum = -1,
        }, b => MsgZoneRestart.Parse(b));

        Check("CHARAC_CTRL", 8, 32, new MsgCharacCtrl { Flag = 1, Uid = 4321, Time = 0xFFFF },
              b => MsgCharacCtrl.Parse(b));

        Check("CHARAC_SELECT_MODE", 5, 33, new MsgCharacSelectMode { Mode = 2, SelectPosition = 1 },
              b => MsgCharacSelectMode.Parse(b));

        // Mode 4 is the sit-down value; the request is 7 bytes and its result, checked next under
        // the same command 19, is 5.
        Check("STATE_CHANGE", 7, 19, new MsgStateChange { Mode = 4 },
              b => MsgStateChange.Parse(b));

        Check("STATE_CHANGE_RESULT", 5, 19, new MsgStateChangeResult { Mode = 4, Result = 0 },
              b => MsgStateChangeResult.Parse(b));

        Check("MONSTER_EXIST", 20, 40, new MsgMonsterExist
        {
            MobType = 1001, MobId = 42, X = 3.5f, Z = 4.5f, MobVitalRate = 100, ConditionBit = 0x12345678,
        }, b => MsgMonsterExist.Parse(b));

        Check("MONSTER_MOVE", 25, 30, new MsgMonsterMove
        {
            MobType = 1001, MobId = 42, X = 1, Z = 2, GotoX = 3, GotoZ = 4, MobVitalRate = 55,
            WalkMode = 1, SpeedRate = 20,
        }, b => MsgMonsterMove.Parse(b));

        Check("MONSTER_VITAL", 6, 31, new MsgMonsterVital { MobId = 42, MobVitalRate = -1 },
              b => MsgMonsterVital.Parse(b));

        Check("B_ATKRES_FROM_MOB", 21, 50, new MsgBAtkResFromMob
        {
            AttackerId = 42, DefenderId = 1, AtkByte = 0xB5, Damage = 250, PassiveTitle = -2,
            ItemDropPosX = 9.5f, ItemDropPosZ = 8.5f,
        }, b => MsgBAtkResFromMob.Parse(b));

        Check("ZONE_MOVE", 25, 24, new MsgZoneMove
        {
            UniqueId = 7, X = 1.1f, Z = 2.2f, GotoX = 3.3f, GotoZ = 4.4f,
            StandingObb = 6,
            CharacIndex = 9,
            AnimationNumber = 1234,
        }, b => MsgZoneMove.Parse(b));

        Check("MARTIAL_FIRE (ACTIVE_FIRE)", 9, 69, new MsgActiveFire
        {
            MartialType = 2,
            TargetId = 42, TargetType = 0,
            Sequence = 1, Animation = 300,
        }, b => MsgActiveFire.Parse(b));

        Check("MARTIAL_RESULT (ACTIVE_RESULT_MOB)", 26, 70, new MsgActiveResultMob
        {
            MartialType = 2,
            TargetType = 0, Sequence = 1,
            LeftForce = 9999, AttackerId = 1, TargetId = 42, Animation = 300,
            Damage1 = 150, MobVitalRate1 = 60, AtkInfo1 = 1,
            Damage2 = 40, MobVitalRate2 = 55, AtkInfo2 = 3,
            Damage3 = 10, MobVitalRate3 = 50, AtkInfo3 = 2,
            BattleResult = 0,
        }, b => MsgActiveResultMob.Parse(b));

        Check("INVEN_REQ", 3, 146, new MsgInvenReq(), b => MsgInvenReq.Parse(b));

        Check("INVEN_MOVE", 10, 114, new MsgInvenMove
        {
            AmorPocket = 2, PantsPocket = 1, BackPackExtend = 0, Flag = 3, From = 25, To = 0, SendCount = 1,
        }, b => MsgInvenMove.Parse(b));

        // INVEN_INFO is variable-length.
        var inven = new MsgInvenInfo
        {
            InvenMode = 1, AmorPocket = 2, PantsPocket = 1, BackPackExtend = 0, Money = 987654,
        };
        // The 73 bytes hold the values 1 to 73, all nonzero and distinct, so a dropped, shifted or
        // zeroed byte in the equipment tail shows up in the round-trip comparison.
        var equipBlob = new byte[73];
        for (int k = 0; k < equipBlob.Length; k++) equipBlob[k] = (byte)(k + 1);
        inven.Items.Add(new InvenItem
        {
            Slot = 10,
            Type = 0, Second = 3, Id = 1234, CurDur = 3000,
            SocketCount = 2, Count = 1, IncludeLimit = 0, EquipTail = equipBlob,
        });
        // The second item leaves EquipTail unset, so the list mixes an item that has a tail with
        // one that has none.
        inven.Items.Add(new InvenItem
        {
            Slot = 26,
            Type = 9, Second = 1, Id = 3479, CurDur = 3000,
            SocketCount = 0, Count = 5, IncludeLimit = 0,
        });
        // The expected total for the header plus both items; because the packet is
        // variable-length, the WireSize comparison in Check only passes if WireSize accounts for
        // the items added above.
        int invenSize = 112;
        Check("INVEN_INFO (variable)", invenSize, 121, inven, b => MsgInvenInfo.Parse(b));

        Console.WriteLine($"\n== {_pass} passed, {_fail} failed ==");
        return _fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// The checks run in a fixed order and stop at the first mismatch, so each packet adds exactly
    /// one to either _pass or _fail. Any exception thrown while serializing or parsing is caught
    /// and counted as a failure, with its message.
    /// </summary>
    private static void Check(string name, int expectSize, int expectMsg, NdPacket pkt,
                              Func<byte[], NdPacket> parse)
    {
        try
        {
            byte[] a = pkt.ToBytes();
            if (a.Length != expectSize) { Fail(name, $"size {a.Length} != expected {expectSize}"); return; }
            if (pkt.WireSize != expectSize) { Fail(name, $"WireSize {pkt.WireSize} != {expectSize}"); return; }
            // PeekLength keeps only the low 12 bits of the little-endian header word. For example,
            // 272 is 0x110, written as bytes 10 01 when no flags are set; the top four bits, which
            // hold the crypto and compressed flags, are masked off before the comparison.
            if (Wire.PeekLength(a) != expectSize) { Fail(name, $"header sLength {Wire.PeekLength(a)} != {expectSize}"); return; }
            if (Wire.PeekMsgId(a) != expectMsg) { Fail(name, $"ucMessage {Wire.PeekMsgId(a)} != {expectMsg}"); return; }
            // The parsed object is serialized again and compared byte for byte, so a field that
            // Parse skips or reads from the wrong offset shows up as a difference.
            byte[] b = parse(a).ToBytes();
            if (!Eq(a, b)) { Fail(name, "round-trip bytes differ\n     " + Hex(a) + "\n     " + Hex(b)); return; }
            _pass++;
            // The name is left-aligned in 34 columns and the size right-aligned in 4, so the OK
            // and FAIL lines form columns.
            Console.WriteLine($"  OK   {name,-34} {expectSize,4}B  msg={expectMsg}");
        }
        catch (Exception e) { Fail(name, "exception: " + e.Message); }
    }

    private static void Fail(string name, string why)
    {
        _fail++;
        Console.WriteLine($"  FAIL {name,-34} {why}");
    }

    private static bool Eq(byte[] a, byte[] b)
    {
        // Arrays of different lengths are unequal without comparing contents; arrays of equal
        // length are compared position by position.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private static string Hex(byte[] b)
    {
        // Each byte becomes two lowercase hex digits plus a space, three characters in all, which
        // is the capacity reserved up front.
        var sb = new StringBuilder(b.Length * 3);
        foreach (var x in b) sb.Append(x.ToString("x2")).Append(' ');
        return sb.ToString();
    }

    /// <summary>
    /// The fields get distinct small values, so two swapped fields change the bytes. Name and Nick
    /// are filled through Wire.CStr, which writes at most 13 characters and zero-pads the rest: the
    /// empty strings give all-zero fields, and longer names would be cut at 13 characters.
    /// </summary>
    private static GsCharacList SampleCharac(int uid, string name, string nick)
    {
        var c = new GsCharacList
        {
            UniqueId = uid, Zone = 1, Sex = 0, Face = 3, Hair = 4, Group = 2,
            AmorType = 1, PantsType = 1, CapType = 2, AdaeType = 3, ShoesType = 4, BackPackType = 7,
            WeaponType = 0, MaskType = 8,
            Amor = 10, Pants = 11, Cap = 12, Adae = 13, Shoes = 14, BackPack = 15, SelectWeaponId = 1, Mask = 16,
            WeaponStrength = 5, Str = 20, Zen = 21, Intelligence = 22, Constitution = 23, Dexterity = 24,
            InnerLevel = 30, Class = 2, ClassGrade = 1, Gm = 0, PosX = 111.5f, PosZ = 222.25f,
            BlockingEndDate = 0, NameFlags = 1,
        };
        Wire.CStr(c.Name, 0, 13, name);
        Wire.CStr(c.Nick, 0, 13, nick);
        return c;
    }

    /// <summary>
    /// Nearly every field gets a different nonzero value, including negatives for Retribution and
    /// RespawnServerNo, so a misplaced field in MsgCharacInfo changes the serialized bytes.
    /// </summary>
    private static MsgCharacInfo SampleInfo() => new()
    {
        Zone = 1, CurLifePower = 1500, CurForcePower = 800, CurConcentrationPower = 400,
        MaxLifePower = 2000, MaxForcePower = 1000, MaxConcentrationPower = 500,
        LeftPoint = 6, LeftMasteryPoint = 3, LeftJin = 250000, LeftGong = 1000,
        Retribution = -3, Honor = 123456, Showdown = 7, InitPosX = 333.5f, InitPosZ = 444.25f,
        TimeCode = 555, StandingObb = 9, WoundRate = 10, InsideWoundRate = 20, FatigueRate = 30,
        FuryParameter = 40, RespawnServerNo = -1, WinScore = 5, LostScore = 2, TieScore = 1,
        SeriesCount = 8, MaxSeriesWinCount = 4, MaxSeriesLoseCount = 3, AbuseCount = 0,
        PrevMatchResult = 1, Class = 2, ClassGrade = 1, Contribution = 777, Gm = 0,
        LeftLevelupLimit = 99, ModeBits = 5, PrevDeadFrom = 1, DeadCountInCombat = 2, LeftCombatPenaltyTime = 60,
    };
}
