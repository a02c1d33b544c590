using System.Diagnostics;
using System.Text;
using Nd.Packets;
using Nd.Session;
using NdBot;
using Xunit;

namespace Nd.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so these never overlap with
/// HostAndChatTests, which shares the collection and also starts bot processes.
/// </summary>
[Collection("stand-in")]
public class BotTests
{
    /// <summary>
    /// Each call makes its own temp subdirectory, so two tests writing skill_table.bsk never share
    /// a file, and the bot test can put its command file in the item table's folder.
    /// </summary>
    static string TempFile(string name, byte[] data)
    {
        var dir = Directory.CreateTempSubdirectory("ndtests-").FullName;
        var p = Path.Combine(dir, name);
        File.WriteAllBytes(p, data);
        return p;
    }

    // item_table.bit as WeaponTable reads it: weapon 1001 is class 0, sub 0 ("sword").
    static byte[] ItemTable()
    {
        // The image is 133 bytes: 0x68 header bytes, a 9-byte section header (flag 0, row size 20
        // at +1, row count 1 at +5, a zero short at +7), then one 20-byte row with its id at row
        // offset 2; the row's other bytes stay 0, which gives the zero kinds named above.
        var b = new byte[0x68 + 9 + 20];
        b[0x68] = 0; BitConverter.TryWriteBytes(b.AsSpan(0x68 + 1), 20); BitConverter.TryWriteBytes(b.AsSpan(0x68 + 5), (short)1);
        BitConverter.TryWriteBytes(b.AsSpan(0x68 + 9 + 2), (short)1001);
        return b;
    }

    // skill_table.bsk as SkillTable reads it: one record per (id, weapon class, reach), all damage-play skills,
    // the first segment with one 6-byte entry.
    static byte[] SkillTable(params (short Id, sbyte WeaponC, float Distance)[] skills)
    {
        // Each record is the short id, a zero byte, a 77-byte fixed part, a zero byte, 64 zero
        // bytes, the segment count 1, then 6 + 2 + 11 × 68 zero bytes; the reader has to consume
        // exactly this much per record or the next id is taken from the wrong place.
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write(new byte[0x68]);
        foreach (var (id, weaponC, distance) in skills)
        {
            w.Write(id); w.Write((byte)0);
            var fixedPart = new byte[38 + 23 + 16];
            // Byte 4 is 2 for every record, and the weapon class is cast to a byte, so a class of
            // -1 is stored as 0xFF.
            fixedPart[4] = 2; fixedPart[7] = (byte)weaponC;
            // The reach is a 4-byte float at offset 38 of the fixed part; the ranged-skill test
            // relies on it being 12.
            BitConverter.TryWriteBytes(fixedPart.AsSpan(38), distance);
            w.Write(fixedPart); w.Write((byte)0);
            w.Write(new byte[64]); w.Write((short)1); w.Write(new byte[6 + 2 + 11 * 68]);
        }
        // A short of -1, 0xFFFF on disk, follows the last record and ends the list.
        w.Write((short)-1);
        return ms.ToArray();
    }

    [Fact]
    public void Bot_HuntsWithWeaponKindAndSkillsFromItsTablesAndTakesLiveHome()
    {
        // Skill 102 needs weapon class 5 and 101 has class -1; with the table's sword, class 0,
        // only 101 may be reported usable.
        var items = TempFile("item_table.bit", ItemTable());
        var skills = TempFile("skill_table.bsk", SkillTable((102, 5, 0f), (101, -1, 0f)));
        // The command file sits next to the tables; the bot is pointed at it by --cmdfile, and the
        // test writes it only from the loop below.
        var cmd = Path.Combine(Path.GetDirectoryName(items)!, "bot2.cmd");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(items)! };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "ndbot2.dll"), "127.0.0.1", "bot", "secret", "bot2",
                                  StandInFixture.Lump, "none", "--holdsec=8", "--reconnect=0", "--itemtable=" + items,
                                  "--skilltable=" + skills, "--cmdfile=" + cmd })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var log = new StringBuilder();
        string? line;
        // Reading ends when the process closes its output at exit, so the loop covers the whole
        // eight-second hold.
        while ((line = p.StandardOutput.ReadLine()) != null)
        {
            log.AppendLine(line);
            // The hunt loop has started (and cleared any stale command file) once the brain logs.
            if (line.Contains("[bot] muc tieu") && !log.ToString().Contains("[cmd]")) File.WriteAllText(cmd, "home 101.5 99\n");
        }
        p.WaitForExit();
        string o = log.ToString();
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("id=1001 cSecondType=0 cThirdType=0 -> 'sword'", o);
        // Line endings are normalised so the exact line, newline included, also matches where the
        // console writes CRLF.
        Assert.Contains("chieu ACTIVE dung duoc voi vu khi hien tai: 101\n", o.Replace("\r", ""));
        Assert.Contains("[cmd] doi diem dung -> (101.5, 99)", o);
        // \s+ lets the kill line and the following "[bot] noi: " line sit on separate lines; the
        // done line must then report at least one kill.
        Assert.Matches(@"ha guc quai \d+ \(#1\)\s+\[bot\] noi: ", o);
        Assert.Matches(@"\[done\] kills=[1-9]", o);
    }

    [Fact]
    public void Session_SeesTheOtherCharactersInItsZone()
    {
        using var a = Connected();
        using var b = Connected("pk", "pk1");
        // b, logged in as pk1, must see bot2 at (100, 100) straight after login.
        Assert.Equal((100f, 100f), (b.World.Players[a.Me.Uid].X, b.World.Players[a.Me.Uid].Z));
        // b reports a move from its current spot to (97, 95), and a learns of it within a 300 ms
        // pump.
        b.SendZoneMove(b.Me.X, b.Me.Z, 97, 95, 0);
        a.Pump(300);
        Assert.Equal((97f, 95f), (a.World.Players[b.Me.Uid].X, a.World.Players[b.Me.Uid].Z));
    }

    [Fact]
    public void BotConfig_LoadsIniThenPositionalThenPolicyThenFlagsAndClamps()
    {
        var ini = Path.Combine(AppContext.BaseDirectory, "ndbot.ini");
        File.WriteAllText(ini, "[bot]\nhost=ini-host\npw=a#b\nleash=50 ; comment\nskillid=7:3\n");
        try
        {
            // Positional host and account override the ini host, the pw value keeps its # whole,
            // berserker's leash of 200 replaces the ini's 50, and the flags come last, so 1200
            // wins over the policy's interval and the repeated 3 in avoidskills counts once.
            var c = BotConfig.Load(new[] { "127.0.0.1", "acc", "--policy=berserker", "--attackintervalms=1200", "--avoidskills=3,3,4", "--pk" });
            Assert.Equal(("127.0.0.1", "acc", "a#b", 200f), (c.Host, c.Account, c.Password, c.Leash));
            Assert.Equal((10, 40, 1200, true), (c.HealPct, c.ResumePct, c.AttackIntervalMs, c.Pk));
            // skillid=7:3 is read as id 7 at level 3.
            Assert.Equal((7, 3), (c.Skills[0].Id, c.Skills[0].Level));
            Assert.Equal(2, c.AvoidSkills.Count);
            // d still sees the ini but has no positional arguments; after Clamp its attack
            // interval and animation times are 960 and 760.
            var d = BotConfig.Load(new[] { "--policy=berserker" });
            d.Clamp();
            Assert.Equal((960, 760), (d.AttackIntervalMs, d.AttackAnimMs));
        }
        finally { File.Delete(ini); }
    }

    /// <summary>
    /// A session with no connection: its World and Me change only through the packets a test passes
    /// to Apply.
    /// </summary>
    static GameSession Unconnected() => new(StandInFixture.Lump, null);

    /// <summary>
    /// Logs in through the full sequence with password secret; the closing 400 ms Pump lets the
    /// zone's players and monsters arrive before a test reads World or Me.
    /// </summary>
    static GameSession Connected(string account = "bot", string character = "bot2")
    {
        var s = new GameSession(StandInFixture.Lump, null);
        s.Connect("127.0.0.1", 48300, 25019, account, "secret");
        s.RequestCharacterList();
        s.SelectCharacter(character);
        s.EnterWorld();
        s.Pump(400);
        return s;
    }

    /// <summary>
    /// Injects a monster as if the server had announced it, always of type 4123, with a vital rate
    /// that defaults to 100.
    /// </summary>
    static void Mob(GameSession s, ushort id, float x, float z, sbyte vital = 100) =>
        s.Apply(new MsgMonsterExist { MobId = id, MobType = 4123, X = x, Z = z, MobVitalRate = vital }.ToBytes());

    [Fact]
    public void PickTarget_FollowsTargetModeLeashLevelGapAndPk()
    {
        using var s = Unconnected();
        // Mobs 1 to 4 sit on the x axis at 10, 20, 200 and 5 with vital 90, 30, 5 and 80; mob 4 is
        // raised to level 60, and a zone move packet puts a player with uid 50 at x 3.
        Mob(s, 1, 10, 0, 90); Mob(s, 2, 20, 0, 30); Mob(s, 3, 200, 0, 5); Mob(s, 4, 5, 0, 80);
        s.World.Monsters[4].Level = 60;
        s.Apply(new MsgZoneMove { UniqueId = 50, X = 3, Z = 0 }.ToBytes());
        // Each call builds a fresh brain homed at the origin with leash 100 and own level 10, so
        // no earlier pick carries over.
        ushort? Pick(string mode, bool pk = false, int uid = 0)
        {
            var cfg = new BotConfig { TargetMode = mode, Pk = pk, TargetUid = uid, Leash = 100, MyLevel = 10 };
            var b = new BotBrain(s, cfg, new CannedChatSource(null, null), _ => { });
            b.SetHome(0, 0);
            return b.PickTarget()?.Id;
        }
        Assert.Equal((ushort)1, Pick("monster_nearest"));      // 4 is too high, 3 is beyond the leash
        // Lowest vital wins among eligible targets: 2 at 30 beats 1 at 90, while 3 at 5 lies
        // outside the leash.
        Assert.Equal((ushort)2, Pick("monster_weakest"));
        Assert.Equal((ushort)1, Pick("player_nearest"));       // no Pk: monsters only
        // With Pk the player 50, 3 away, is nearer than any monster.
        Assert.Equal((ushort)50, Pick("player_nearest", pk: true));
        Assert.Equal((ushort)50, Pick("mixed", pk: true));
        Assert.Equal((ushort)50, Pick("target_uid", pk: true, uid: 50));
        Assert.Null(Pick("assigned", pk: true, uid: 51));
    }

    [Fact]
    public void PickSkill_HonoursAvoidForceAndLowForce()
    {
        using var s = Unconnected();
        s.Me.MaxForce = 100; s.Me.CurForce = 50;
        var cfg = new BotConfig { RangedSkill = 12 };
        cfg.Skills.AddRange(new[] { new SkillEntry { Id = 11, Level = 1 }, new SkillEntry { Id = 12, Level = 2 }, new SkillEntry { Id = 13, Level = 1 } });
        cfg.AvoidSkills.Add(11);
        var b = new BotBrain(s, cfg, new CannedChatSource(null, null), _ => { });
        // Skill 11 is on the avoid list, so melee picks cycle through 12 and 13 only.
        Assert.Equal(new int?[] { 12, 13, 12 }, new[] { b.PickSkill(false)?.Id, b.PickSkill(false)?.Id, b.PickSkill(false)?.Id });
        // A ranged pick returns the RangedSkill entry, 12, with its configured level 2.
        Assert.Equal(2, b.PickSkill(ranged: true)?.Level);
        cfg.ForceSkills.Add(13);
        Assert.Equal(13, b.PickSkill(false)?.Id);
        // At 10 of 100 force no skill is returned, while 50 of 100 still allowed one.
        s.Me.CurForce = 10;
        Assert.Null(b.PickSkill(false));
    }

    [Fact]
    public void Brain_CastsTheRangedSkillOnlyWithinItsTableDistance()
    {
        using var s = Connected();
        // The table gives skill 103 a reach of 12 with class -1; Roar is off, so the brain's only
        // actions are the walk and the cast.
        var cfg = new BotConfig { TargetMode = "monster_weakest", Roar = false, RangedSkill = 103,
                                  SkillTable = TempFile("skill_table.bsk", SkillTable((103, -1, 12f))) };
        cfg.Skills.Add(new SkillEntry { Id = 103, Level = 1 });
        var log = new List<string>();
        var b = new BotBrain(s, cfg, new CannedChatSource(null, null), log.Add);
        b.SetHome(s.Me.X, s.Me.Z);
        // The monster is 18 below the character on z, beyond the reach of 12.
        Mob(s, 9, s.Me.X, s.Me.Z - 18, vital: 1);
        b.Tick();
        s.Pump(300);
        Assert.Equal(92f, s.Me.Z);                              // 18 away: it walks instead
        b.Tick();
        // After the walk the mob is within reach, so the second Tick casts; the walk itself adds
        // no log line.
        Assert.Equal(new[] { "muc tieu quai 9", "chieu 103 -> 9" }, log);
    }

    [Fact]
    public void Brain_WalksBackIntoTheLeash()
    {
        using var s = Connected();
        var b = new BotBrain(s, new BotConfig { Leash = 30 }, new CannedChatSource(null, null), _ => { });
        // Home lies far along +x with a leash of 30, so one Tick walks the character along x
        // toward it while z stays 100.
        b.SetHome(160, 100);
        b.Tick();
        s.Pump(300);
        Assert.Equal((108f, 100f), (s.Me.X, s.Me.Z));
    }

    [Fact]
    public void Brain_SitsWhenHurtAndStandsAtResume()
    {
        using var s = Connected();
        var log = new List<string>();
        var b = new BotBrain(s, new BotConfig { HealPct = 25, ResumePct = 70 }, new CannedChatSource(null, null), log.Add);
        // Life 50 is logged as 10%, so the maximum is 500, below HealPct 25; during the 1500 ms
        // pump the server refills life to 500 while seated.
        s.Me.CurLife = 50;
        b.Tick();
        s.Pump(1500);
        Assert.True(s.Sitting);
        Assert.Equal(500, s.Me.CurLife);
        // At full life, above ResumePct 70, the next Tick stands up.
        b.Tick();
        s.Pump(300);
        Assert.False(s.Sitting);
        Assert.Equal(new[] { "ngoi xuong hoi mau (mau 10%)", "dung day (mau 100%)" }, log);
    }

    /// <summary>
    /// Records each kill the brain reports, with its running count, and answers with a fixed line.
    /// </summary>
    sealed class Recorder : IChatSource
    {
        public readonly List<(ushort, int)> Kills = new();
        public string KillLine(ushort mobId, int killCount) { Kills.Add((mobId, killCount)); return "xong"; }
        public string IdleLine() => "...";
    }

    [Fact]
    public void Brain_SaysAKillLineWhenItsTargetDies()
    {
        using var s = Connected();
        var chat = new Recorder();
        var b = new BotBrain(s, new BotConfig { Roar = false }, chat, _ => { });
        b.SetHome(s.Me.X, s.Me.Z);
        b.Tick();
        // Stats() is expected to end with "mob " and the chosen id, which is parsed back here.
        var target = ushort.Parse(b.Stats().Split("mob ")[1]);
        // A death of a different mob comes first and must not count as a kill.
        s.Apply(new MsgMonsterVital { MobId = (ushort)(target + 1), MobVitalRate = 0 }.ToBytes());
        s.Apply(new MsgMonsterVital { MobId = target, MobVitalRate = 0 }.ToBytes());
        // The target's death gives exactly one KillLine call, with count 1.
        Assert.Equal(new[] { (target, 1) }, chat.Kills);
        Assert.StartsWith("kills=1 ", b.Stats());
    }
}
