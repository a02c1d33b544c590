/*
 * Runs one bot in this process, or with --serve=PORT hands RunBot to BotHost so that one process
 * can run several bots. Each bot repeats RunSession, which connects, picks the character, derives
 * the weapon kind and castable skills from the item and skill tables, enters the world, then
 * loops: pump packets, tick BotBrain, poll a command file and report. After a session ends, the
 * bot reconnects 5 s later when Reconnect is set, until a stop request or the hold time. Stopping
 * combines a process-wide Ctrl+C flag with a per-task token in AsyncLocal, and every loop polls
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Nd.Net;
using Nd.Packets;
using Nd.Session;
using NineDragons.Data;

namespace NdBot;

/// <summary>
/// NDBot_Windows entry point. Headless autonomous hunter against
/// nd-world / NdCsGameSvr. Configured through BotConfig (built-ins,
/// ndbot.ini, positional host/account/password/character/lump/monref,
/// then --key=value flags such as --holdsec = seconds to hunt, 0 = forever).
/// </summary>
internal static class Program
{
    /// <summary>
    /// Only the Ctrl+C handler sets this. It is volatile so the write from the handler's thread is
    /// seen by loops polling on other threads.
    /// </summary>
    static volatile bool _stop;
    /// <summary>
    /// In single-bot mode nothing assigns _tok, so its value is default(CancellationToken), which
    /// never reports cancellation; only Ctrl+C stops that mode.
    /// </summary>
    static bool Stopping => _stop || _tok.Value.IsCancellationRequested;

    // Per-task cancel. The multi-bot host runs every bot on its own task,
    // so the token lives in AsyncLocal and each bot task carries its own;
    // every loop polls through Stopping rather than reading _stop directly.
    static readonly AsyncLocal<CancellationToken> _tok = new();

    /// <summary>
    /// Returns 0 in both modes; in serve mode it returns only after BotHost.Serve returns, and the
    /// first --serve flag found wins.
    /// </summary>
    static int Main(string[] args)
    {
        // UTF-8, or the log shows `??` for every non-ASCII string.
        // Best effort: a host with no console can refuse to switch.
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }

        // ---- many bots, ONE process ----------------------------------
        // `--serve=PORT` hands control to BotHost, which starts the bots.
        foreach (string arg in args)
            if (arg.StartsWith("--serve="))
            {
                // Anything after "--serve=" that is not an int, including an empty value, falls
                // back to port 8901.
                int port = int.TryParse(arg["--serve=".Length..], out int p) ? p : 8901;
                // Console.Out is the LOG; every line now leaves through
                // ConsoleRouter.
                var real = Console.Out;
                // From here on, plain Console.WriteLine calls from bot code go through the router,
                // while real keeps the original writer so host messages go straight to the
                // console.
                Console.SetOut(new ConsoleRouter(real));
                real.WriteLine($"=== NDBot HOST (nhieu bot trong mot tien trinh) ===");
                // RunBot is handed to BotHost as the per-bot callback together with a cancellation
                // token; host log lines get the "[host]" tag.
                BotHost.Serve(port, RunBot, m => real.WriteLine("  [host] " + m));
                return 0;
            }

        // ---- one bot --------------------------------------------------
        var cfg = BotConfig.Load(args);
        // Clamp runs before the config is printed, so the log shows the values actually used.
        cfg.Clamp();
        Console.WriteLine("=== NDBot_Windows (headless, nd-world / GS) ===");
        Console.WriteLine(cfg);
        Console.WriteLine();

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination keeps the process alive, so loops exit through
            // Stopping and RunSession's finally still disposes the session.
            e.Cancel = true;          // we own shutdown; never Kill()
            _stop = true;
            Console.WriteLine("\n[!] stop requested (Ctrl+C)");
        };

        // A missing or unreadable monref file leaves mobs null, and sessions still run with no
        // monster table.
        MonsterTable? mobs = null;
        try
        {
            if (File.Exists(cfg.Monref))
            {
                mobs = MonsterTable.Load(cfg.Monref);
                Console.WriteLine($"MonsterTable: {mobs.Count} records\n");
            }
        }
        catch (Exception e) { Console.WriteLine("MonsterTable load failed: " + e.Message + "\n"); }

        // The canned source is the default; it also becomes the inner source that AiChatSource
        // receives.
        IChatSource chat = new CannedChatSource(cfg.KillLines, cfg.IdleLines);
        if (cfg.Ai)
        {
            string persona = string.IsNullOrWhiteSpace(cfg.AiPersona)
                ? $"Ban la {cfg.Character}, mot cao thu ngao man trong game kiem hiep Cuu Long Tranh Ba. Luon tra loi bang TIENG VIET, dung MOT cau ngan duoi 12 tu, giong trech thuong khieu khich, khong giai thich, khong dau ngoac kep, khong emoji."
                : cfg.AiPersona;
            var oc = new OllamaClient(cfg.AiUrl, cfg.AiModel, persona, 6000);
            // The AI source replaces the canned one only when the startup Ping succeeds; otherwise
            // the canned lines stay for the whole run.
            if (oc.Ping(out string aiStatus))
            {
                Console.WriteLine("  [ai] " + aiStatus);
                chat = new AiChatSource(chat, oc, m => Console.WriteLine("  [ai] " + m));
            }
            else Console.WriteLine("  [ai] " + aiStatus + " — dung cau mau.");
        }

        // runStart is taken once, so HoldSec here limits total time across all sessions;
        // RunSession also checks HoldSec against its own start time.
        long runStart = Environment.TickCount64;
        int sessionNo = 0;
        while (!Stopping)
        {
            sessionNo++;
            Console.WriteLine($"================ SESSION #{sessionNo} ({cfg.Account}/{cfg.Character}) ================");
            int rc = RunSession(cfg, mobs, chat);
            // Example: HoldSec=600 and 610000 ms since runStart gives hold=true and the loop ends.
            // The 1000L keeps the product in long arithmetic.
            bool hold = cfg.HoldSec > 0 && Environment.TickCount64 - runStart >= cfg.HoldSec * 1000L;
            if (hold || Stopping || !cfg.Reconnect) break;
            Console.WriteLine($"[!] session ended (rc={rc}); reconnecting in 5s...\n");
            // Fifty 100 ms sleeps make the 5 s delay while still checking Stopping every 100 ms.
            for (int i = 0; i < 50 && !Stopping; i++) Thread.Sleep(100);
        }
        Console.WriteLine("NDBot_Windows exited.");
        return 0;
    }

    /// <summary>
    /// One bot, driven by the multi-bot host on its own task. The token
    /// travels with this task through <see cref="_tok"/>.
    /// </summary>
    static int RunBot(BotConfig cfg, CancellationToken tok)
    {
        // AsyncLocal scopes this value to the current execution context, so each bot task sees
        // only its own token.
        _tok.Value = tok;
        Console.WriteLine($"=== {cfg.Account}/{cfg.Character} ===");
        Console.WriteLine(cfg);

        // Host mode uses only canned lines, and every bot shares the monster table from
        // BotHost.Mobs.
        IChatSource chat = new CannedChatSource(cfg.KillLines, cfg.IdleLines);

        long runStart = Environment.TickCount64;
        int sessionNo = 0;
        while (!Stopping)
        {
            sessionNo++;
            Console.WriteLine($"================ SESSION #{sessionNo} ({cfg.Account}/{cfg.Character}) ================");
            int rc = RunSession(cfg, BotHost.Mobs, chat);
            bool hold = cfg.HoldSec > 0 && Environment.TickCount64 - runStart >= cfg.HoldSec * 1000L;
            if (hold || Stopping || !cfg.Reconnect) break;
            Console.WriteLine($"[!] session ended (rc={rc}); reconnecting in 5s...");
            for (int i = 0; i < 50 && !Stopping; i++) Thread.Sleep(100);
        }
        Console.WriteLine("bot " + cfg.Character + " da dung.");
        return 0;
    }

    /// <summary>
    /// Returns 0 on a normal end, 3 when the account has no characters, 1 on IOException and 2 on
    /// any other exception; finally disposes the session on every path, early returns included.
    /// </summary>
    static int RunSession(BotConfig cfg, MonsterTable? mobs, IChatSource chat)
    {
        GameSession? s = null;
        try
        {
            s = new GameSession(cfg.Lump, mobs);
            // Network tracing is attached only at LogLevel 2 or higher.
            if (cfg.LogLevel >= 2) s.Log = m => Log("net", m);

            Console.WriteLine("[1] CONNECT (login -> GS)  policy=" + cfg.Policy + " targetMode=" + cfg.TargetMode);
            s.Connect(cfg.Host, cfg.LoginPort, cfg.GsPort, cfg.Account, cfg.Password);

            var list = s.RequestCharacterList();
            string sel = cfg.Character;
            bool found = false;
            foreach (var e in list.Entries) if (e.Name == cfg.Character) { found = true; break; }
            // The empty check runs before Entries[0] is read. An unknown name falls back to the
            // first character.
            if (list.Count == 0) { Console.WriteLine("    no characters"); return 3; }
            if (!found) { sel = list.Entries[0].Name; Console.WriteLine($"    '{cfg.Character}' not found -> '{sel}'"); }

            // Pick the weapon class that matches what the character has, so
            // the animation the bot sends is not “weapon mismatch".
            var selEntry = list.Entries.FirstOrDefault(e => e.Name == sel);
            if (selEntry != null)
            {
                // A weapon kind the user set explicitly is never overridden.
                if (!cfg.WeaponKindExplicit)
                {
                    // Preferred: ask the ITEM table directly.
                    var items = BotHost.Weapons;
                    // The item table shared by BotHost is preferred. Otherwise it is loaded for
                    // this session, and a failed load leaves items null.
                    if (items == null && File.Exists(cfg.ItemTable))
                    {
                        try { items = WeaponTable.Load(cfg.ItemTable); } catch { }
                    }
                    // The item table decides only when the weapon id has a row in it; otherwise
                    // the kind comes from the character list's weapon type through
                    // BotConfig.WeaponKindFrom.
                    if (items != null && items.Count > 0 &&
                        items.TryGet(selEntry.SelectWeaponId,
                                     out sbyte sec, out sbyte thr))
                    {
                        // This mutates cfg itself. Because WeaponKindExplicit stays false, the
                        // kind is derived again on every reconnect.
                        cfg.WeaponKind = items.KindOf(selEntry.SelectWeaponId);
                        Console.WriteLine(
                            $"    bang vat pham: {items.Count} vu khi; id={selEntry.SelectWeaponId} " +
                            $"cSecondType={sec} cThirdType={thr} -> '{cfg.WeaponKind}'");
                    }
                    else
                    {
                        cfg.WeaponKind = BotConfig.WeaponKindFrom(
                            selEntry.WeaponType, selEntry.SelectWeaponId);
                    }
                }
                // MyLevel is filled only while it is unset (<= 0), so the level from the first
                // session is kept on later reconnects.
                if (cfg.MyLevel <= 0) cfg.MyLevel = selEntry.InnerLevel;
                Console.WriteLine($"    vu khi: cWeaponType={selEntry.WeaponType} -> bo dong tac '{cfg.WeaponKind}'{(cfg.WeaponKindExplicit ? " (nguoi dung ep)" : "")}, id vu khi={selEntry.SelectWeaponId}, cap={selEntry.InnerLevel}");
            }
            Console.WriteLine("[2] SELECT '" + sel + "'");
            s.SelectCharacter(sel);
            Console.WriteLine($"    zone={s.Me.Zone} pos=({s.Me.X:0.##},{s.Me.Z:0.##}) Life {s.Me.CurLife}/{s.Me.MaxLife} skills={s.Skills.Count}");

            s.EnterWorld();
            // The equipment and skill checks below read what arrived during these pumps, so
            // replies that come later than 400 + 1800 ms are not seen.
            s.Pump(400);
            s.RequestInventoryAndSkills();
            int drained = s.Pump(1800);
            int alive = 0; foreach (var m in s.World.AliveMonsters) alive++;
            Console.WriteLine($"[3] ENTER WORLD drained {drained} frames mobs={s.World.Monsters.Count}(alive={alive}) skills={s.Skills.Count}");
            Console.WriteLine("    goi da nhan: " + string.Join(", ", s.PacketCounts.OrderBy(k => k.Key).Select(k => $"{k.Key}x{k.Value}")));
            Console.WriteLine($"    tui do: {s.Me.Inventory.Count} mon, tien={s.Me.Money}");

            // What the server actually put in the CHARACTER'S HANDS. Fed
            // into the skill gate below.
            var equipped = s.Me.EquippedWeapon;
            if (equipped == null) Console.WriteLine("    o vu khi: TRONG -> tay khong");
            else Console.WriteLine($"    o vu khi: slot={equipped.Slot} id={equipped.Id} type={equipped.Type} second={equipped.Second}");
            // With nothing equipped this is -1. UsableWith then accepts only skills whose
            // WeaponCType is negative: a skill needing class 3 gives 3 == -1, false.
            int equippedCType = equipped?.Second ?? -1;

            // Combat skills: active (not passive) and usable with what is
            // actually equipped.
            var skillTable = BotHost.Skills;
            if (skillTable == null)
            {
                // Fallback when the host supplied no skill table; a missing or broken file leaves
                // it null, and then no skill qualifies.
                try { if (File.Exists(cfg.SkillTable)) skillTable = SkillTable.Load(cfg.SkillTable); } catch { }
            }
            Console.WriteLine($"    vo cong: {s.MySkills.Count} mon" +
                              (skillTable != null ? $" (bang vo cong: {skillTable.Count} chieu)" : " (khong doc duoc bang vo cong)"));
            var active = new List<SkillEntry>();
            foreach (var p in s.MySkills)
            {
                var def = skillTable?.Get(p.Id);
                bool usable = def != null && SkillTable.UsableWith(def, equippedCType);
                // A skill is kept only if it is in the table, suits the weapon and has UsefulType
                // 2. Level is step + 1, so step 0 becomes level 1.
                if (usable && def!.UsefulType == 2) active.Add(new SkillEntry { Id = p.Id, Level = p.Step + 1 });
                string why = def == null ? "khong co trong bang" :
                             def.WeaponCType < 0 ? "vu khi nao cung duoc" :
                             $"doi nhom vu khi {def.WeaponCType}";
                Console.WriteLine($"      {p}  |  {why}  ->  {(usable ? "DUNG DUOC" : "khong dung duoc")}");
            }
            Console.WriteLine("    chieu ACTIVE dung duoc voi vu khi hien tai: " +
                (active.Count > 0 ? string.Join(", ", active.ConvertAll(x => x.Id.ToString())) : "khong co"));
            // Expose it to the brain. Replacing the whole list (instead of
            // only adding) means a weapon swap can retire skills too.
            cfg.Skills.Clear(); cfg.Skills.AddRange(active);
            // Only the first 24 inventory items are logged.
            foreach (var it in s.Me.Inventory.Take(24)) Console.WriteLine("      " + it);

            // A first position update.
            s.SendZoneMove(s.Me.X, s.Me.Z, s.Me.X, s.Me.Z, 0);
            // A configured GM command is sent as chat once per session, followed by a 400 ms pump.
            if (!string.IsNullOrEmpty(cfg.GmCmd)) { s.Chat(cfg.GmCmd); s.Pump(400); }

            var brain = new BotBrain(s, cfg, chat, m => Log("bot", m));
            // float.MinValue means no spawn was configured; any larger configured value overrides
            // the current position.
            float hx = cfg.SpawnX > float.MinValue ? cfg.SpawnX : s.Me.X;
            float hz = cfg.SpawnZ > float.MinValue ? cfg.SpawnZ : s.Me.Z;
            brain.SetHome(hx, hz);
            Console.WriteLine($"[4] HUNT start home=({hx:0.#},{hz:0.#}) pk={cfg.Pk} roar={cfg.Roar}\n");

            // ---- live control ---------------------------------------
            // Read once per second; the directory is created here.
            string cmdPath = string.IsNullOrWhiteSpace(cfg.CmdFile)
                ? Path.Combine(Path.GetTempPath(), "ndbot", cfg.Character + ".cmd")
                : cfg.CmdFile;
            // Failures here are ignored, and the polling below then simply never finds a file.
            try { Directory.CreateDirectory(Path.GetDirectoryName(cmdPath)!); } catch { }
            // A stale file from a previous run must not teleport the bot.
            try { if (File.Exists(cmdPath)) File.Delete(cmdPath); } catch { }

            // Three deadlines: the command file every second, a status line every 5 s and the
            // per-session hold.
            long nextCmd = Environment.TickCount64 + 1000;
            long huntStart = Environment.TickCount64;
            long nextRep = huntStart + 5000;
            while (!Stopping)
            {
                // Each pass pumps for up to 90 ms, ticks the brain once, then sleeps 15 ms.
                s.Pump(90);
                brain.Tick();
                long now = Environment.TickCount64;
                if (now >= nextCmd)
                {
                    nextCmd = now + 1000;
                    try
                    {
                        if (File.Exists(cmdPath))
                        {
                            foreach (string line in File.ReadAllLines(cmdPath))
                            {
                                // Only lines of the form "home X Z" act; coordinates are parsed
                                // with the invariant culture, so "12.5" works under any locale.
                                // Other lines are ignored, and when several home lines appear the
                                // last one wins.
                                string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                if (f.Length >= 3 && f[0].Equals("home", StringComparison.OrdinalIgnoreCase) &&
                                    float.TryParse(f[1], System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out float a) &&
                                    float.TryParse(f[2], System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out float b))
                                {
                                    brain.SetHome(a, b);
                                    Console.WriteLine($"  [cmd] doi diem dung -> ({a:0.##}, {b:0.##})");
                                }
                            }
                            // Deleting the file after reading applies each command once. If
                            // reading or deleting throws, the file stays and is tried again a
                            // second later.
                            File.Delete(cmdPath);
                        }
                    }
                    catch { }
                }
                if (now >= nextRep)
                {
                    nextRep = now + 5000;
                    Console.WriteLine($"    [{(now - huntStart) / 1000}s] {brain.Stats()}  mobsAlive={CountAlive(s)}");
                }
                // The break ends only this session with rc 0; the caller's check against runStart
                // then decides whether to reconnect.
                if (cfg.HoldSec > 0 && now - huntStart >= cfg.HoldSec * 1000L)
                {
                    Console.WriteLine("[hold] time up");
                    break;
                }
                Thread.Sleep(15);
            }

            Console.WriteLine("\n[done] " + brain.Stats());
            // Logs the 25 most frequent packet ids.
            var top = s.PacketCounts.OrderByDescending(kv => kv.Value).Take(25);
            Console.WriteLine("[packets] " + string.Join("  ", top.Select(kv => kv.Key + "x" + kv.Value)));
            return 0;
        }
        catch (IOException e)
        {
            Console.WriteLine("!! net error: " + e.Message);
            return 1;
        }
        catch (Exception e)
        {
            Console.WriteLine("!! error: " + e.Message + "\n" + e.StackTrace);
            return 2;
        }
        finally { s?.Dispose(); }
    }

    /// <summary>
    /// Walks AliveMonsters once to count it, the same way the enter-world count does.
    /// </summary>
    static int CountAlive(GameSession s)
    {
        int n = 0;
        foreach (var m in s.World.AliveMonsters) n++;
        return n;
    }

    /// <summary>
    /// Indents and tags a line; the session and the brain use it as their logger.
    /// </summary>
    static void Log(string tag, string m) => Console.WriteLine($"  [{tag}] {m}");
}
