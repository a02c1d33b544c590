/*
 * Tests GameSession against a server on 127.0.0.1. One group logs in, lists characters and selects
 * one. Another runs the NdSession.dll harness as a process and checks its output and exit code.
 * The last builds packets, turns them into bytes and passes them to Apply, then checks World, Me
 * and the packet counters. The networked tests rely on the server knowing bot/secret with one
 * character, bot2, and an account called "empty" with no characters.
 */
using Nd.Packets;
using Nd.Session;
using Xunit;

namespace Nd.Tests;

/// <summary>
/// xUnit runs the test classes in one collection one after another, so these tests never hit the
/// shared server at the same time.
/// </summary>
[Collection("stand-in")]
public class SessionTests
{
    static GameSession NewSession() => new(StandInFixture.Lump, null);

    [Fact]
    public void Login_SucceedsAndAWrongPasswordIsRefusedWithCode4()
    {
        using (var ok = NewSession()) ok.Connect("127.0.0.1", 48300, 25019, "bot", "secret");
        using var bad = NewSession();
        // The first session is disposed before this one connects. Here only the password differs,
        // and the server's refusal code 4 arrives inside the IOException message.
        var e = Assert.Throws<IOException>(() => bad.Connect("127.0.0.1", 48300, 25019, "bot", "wrong"));
        Assert.Contains("LOGIN_FAIL errorCode=4", e.Message);
    }

    [Fact]
    public void CharacterListAndSelect_FillMe()
    {
        using var s = NewSession();
        s.Connect("127.0.0.1", 48300, 25019, "bot", "secret");
        var list = s.RequestCharacterList();
        var e = Assert.Single(list.Entries);
        Assert.Equal(("bot2", 19, 10, 1001), (e.Name, (int)e.Zone, (int)e.InnerLevel, (int)e.SelectWeaponId));
        s.SelectCharacter("bot2");
        Assert.Equal(("bot2", 19, 100f, 500, 300), (s.Me.Name, (int)s.Me.Zone, s.Me.X, s.Me.MaxLife, s.Me.CurForce));
        Assert.NotEqual(0, s.Me.Uid);
    }

    [Fact]
    public void Harness_RunsEndToEnd()
    {
        var (code, output) = StandInFixture.Run("NdSession.dll", "127.0.0.1", "bot", "secret", "bot2", StandInFixture.Lump, "none");
        // The match is exact, so it needs the two spaces between parts and a count of 3 mobs.
        Assert.Contains("RESULT: world-entry=OK  entity-stream=OK(3 mobs)  movement=OK", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void Harness_ExitsWith3ForAnAccountWithoutCharacters()
    {
        // The harness exits with 3 when the account has no characters to select.
        var (code, output) = StandInFixture.Run("NdSession.dll", "127.0.0.1", "empty", "secret", "x", StandInFixture.Lump, "none");
        Assert.Contains("no characters", output);
        Assert.Equal(3, code);
    }

    [Fact]
    public void Apply_VitalRateKillsAMonsterOnceAndZoneMoveSplitsMeFromPlayers()
    {
        using var s = NewSession();
        s.Me.Uid = 7;
        int died = 0;
        s.MonsterDied += _ => died++;
        s.Apply(new MsgMonsterExist { MobId = 5, MobType = 4123, X = 1, Z = 2, MobVitalRate = 100 }.ToBytes());
        s.Apply(new MsgMonsterVital { MobId = 5, MobVitalRate = 1 }.ToBytes());
        Assert.True(s.World.Monsters[5].Alive);
        // A vital rate of 0 kills the monster and raises MonsterDied. A later -1 doesn't raise it
        // again, so died stays at 1.
        s.Apply(new MsgMonsterVital { MobId = 5, MobVitalRate = 0 }.ToBytes());
        s.Apply(new MsgMonsterVital { MobId = 5, MobVitalRate = -1 }.ToBytes());
        Assert.False(s.World.Monsters[5].Alive);
        Assert.Equal(1, died);
        Assert.Empty(s.World.AliveMonsters);

        // UniqueId 7 matches Me.Uid, so this move updates Me and never enters Players. Uid 9 goes
        // into Players with its position and its goto target. PacketCounts counts both moves.
        s.Apply(new MsgZoneMove { UniqueId = 7, X = 30, Z = 40, GotoX = 31, GotoZ = 41 }.ToBytes());
        s.Apply(new MsgZoneMove { UniqueId = 9, X = 50, Z = 60, GotoX = 51, GotoZ = 61 }.ToBytes());
        Assert.Equal((30f, 40f), (s.Me.X, s.Me.Z));
        Assert.Equal((50f, 61f), (s.World.Players[9].X, s.World.Players[9].GotoZ));
        Assert.False(s.World.Players.ContainsKey(7));
        Assert.Equal(2, s.PacketCounts[MsgId.ZoneMove]);
    }
}
