/*
 * Command-line harness that runs one full client session against a server and turns the outcome
 * into an exit code. Optional positional arguments override the host, account, password, character
 * name, lump path and monster-table path. It loads the monster table if present, connects, lists
 * and selects a character, enters the world, pumps incoming frames, walks toward monsters and
 * pumps again, then prints a summary. The exit code is 0 when world entry, the entity stream and
 * movement are all confirmed, 4 when any of these checks fails, 3 with no characters and 1 on any
 * exception.
 */
using System;
using System.IO;
using Nd.Net;

namespace Nd.Session;

/// <summary>
/// Session harness: connect, enter the world, read the world, MOVE, and report
/// what the server says about the entities.
/// </summary>
internal static class Program
{
    private const int LOGIN_PORT = 48300;
    private const int GS_PORT = 25019;
    /// <summary>
    /// The farthest PickDestination will aim in one move, in world units.
    /// </summary>
    private const float WALK_DIST = 30f;

    private static int Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1";
        string id = args.Length > 1 ? args[1] : "bot";
        string pw = args.Length > 2 ? args[2] : "";
        string name = args.Length > 3 ? args[3] : "bot2";
        // FindFirst falls back to its first candidate even when no file exists, so a missing lump
        // path is still passed on.
        string lump = args.Length > 4 ? args[4]
            : FindFirst("C:\\NineDragonsUiTool\\9DLinux\\nd-world\\lump.dat",
                        "C:\\NineDragonsUiTool\\9DLinux\\nd-login\\lump.dat",
                        "lump.dat");
        string monref = args.Length > 5 ? args[5]
            : FindFirst("C:\\NineDragonsUiTool\\9DLinux\\nd-world\\nfofile\\monster_ref.bmo",
                        "monster_ref.bmo");

        Console.WriteLine("=== ND M5 Session / World-state harness ===");
        Console.WriteLine($"host={host} login={LOGIN_PORT} gs={GS_PORT} id={id} char={name}");
        Console.WriteLine("lump=" + lump);
        Console.WriteLine("monref=" + monref);
        Console.WriteLine();

        // ---- monster table (for kill-tracking) -----------------------------
        NineDragons.Data.MonsterTable? mt = null;
        // Any load failure is only reported; mt stays null and the session runs without monster
        // levels, HP or exp.
        try
        {
            if (File.Exists(monref))
            {
                mt = NineDragons.Data.MonsterTable.Load(monref);
                Console.WriteLine($"MonsterTable: {mt.Count} records loaded.\n");
            }
            else
                Console.WriteLine("MonsterTable: monster_ref.bmo not found - monster names/levels unavailable.\n");
        }
        catch (Exception e) { Console.WriteLine("MonsterTable load failed: " + e.Message + "\n"); }

        var gs = new GameSession(lump, mt) { Log = m => Console.WriteLine("  " + m) };

        // Incremented by the event handlers below and read after each Pump.
        int seen = 0, moved = 0, died = 0;
        gs.MonsterSeen += _ => seen++;
        gs.MonsterMoved += _ => moved++;
        gs.MonsterDied += _ => died++;
        gs.UnknownPacket += (mid, raw) => Console.WriteLine($"  [unparsed] ucMessage={mid} len={raw.Length}");

        try
        {
            Console.WriteLine("[1] CONNECT (login -> GS)");
            gs.Connect(host, LOGIN_PORT, GS_PORT, id, pw);

            Console.WriteLine("\n[2] CHARACTER LIST");
            var list = gs.RequestCharacterList();
            foreach (var e in list.Entries)
                Console.WriteLine($"    - '{e.Name}' zone={e.Zone} class={e.Class}/{e.ClassGrade} lvl={e.InnerLevel} pos=({e.PosX:0.#},{e.PosZ:0.#})");
            // Returning inside try still runs finally, so the session is disposed.
            if (list.Count == 0) { Console.WriteLine("  no characters."); return 3; }

            string pick = name;
            bool found = false;
            // Exact, case-sensitive match; with no match the first listed character is used
            // instead.
            foreach (var e in list.Entries) if (e.Name == name) { found = true; break; }
            if (!found) { pick = list.Entries[0].Name; Console.WriteLine($"  '{name}' not found -> '{pick}'"); }

            Console.WriteLine($"\n[3] SELECT '{pick}'");
            gs.SelectCharacter(pick);
            Console.WriteLine($"    zone={gs.Me.Zone} pos=({gs.Me.X:0.##},{gs.Me.Z:0.##}) " +
                              $"Life {gs.Me.CurLife}/{gs.Me.MaxLife} Force {gs.Me.CurForce}/{gs.Me.MaxForce} Conc {gs.Me.CurConc}/{gs.Me.MaxConc}");

            // ---- ENTER THE WORLD ----
            Console.WriteLine("\n[4] ENTER WORLD (GAMESTARTSIGNAL) + drain the entity stream");
            gs.EnterWorld();
            // The returned frame count feeds the world-entry check at the end.
            int drained = gs.Pump(1800);
            Console.WriteLine($"    drained {drained} frames  (MONSTER_EXIST seen={seen})");
            Console.WriteLine(gs.Snapshot(20));

            // ---- MOVE ----
            Console.WriteLine("\n[5] MOVE (ZONE_MOVE 24) toward a target");
            // Captured before MoveTo so the distance actually moved can be measured afterwards.
            float ox = gs.Me.X, oz = gs.Me.Z;
            var (tx, tz) = PickDestination(gs);
            Console.WriteLine($"    from ({ox:0.##},{oz:0.##}) -> ({tx:0.##},{tz:0.##})");
            int n = gs.MoveTo(tx, tz, 15, 130);
            Console.WriteLine($"    sent {n} ZONE_MOVE packets");

            // VERIFY: where does the server think we are?
            Console.WriteLine($"    reported pos BEFORE=({ox:0.##},{oz:0.##})  AFTER=({gs.Me.X:0.##},{gs.Me.Z:0.##})  moved={Distance(ox, oz, gs.Me.X, gs.Me.Z):0.##} units");

            Console.WriteLine("\n[6] OBSERVE the world reacting (mob wander / vital / regen)");
            int more = gs.Pump(3500);
            Console.WriteLine($"    drained {more} more frames  (MONSTER_MOVE={moved} MONSTER_DIED={died})");
            Console.WriteLine(gs.Snapshot(20));
            Console.WriteLine(gs.PacketSummary());

            // World entry needs both drained frames and at least one MonsterSeen event.
            bool world = drained > 0 && seen > 0;
            bool entities = gs.World.Monsters.Count > 0;
            // Movement counts only if the position moved more than 0.5 units, so rounding noise is
            // not taken as a move.
            bool moving = Distance(ox, oz, gs.Me.X, gs.Me.Z) > 0.5;

            Console.WriteLine();
            Console.WriteLine($"RESULT: world-entry={(world ? "OK" : "NO")}  " +
                              $"entity-stream={(entities ? "OK" : "NO")}({gs.World.Monsters.Count} mobs)  " +
                              $"movement={(moving ? "OK" : "NO")}");
            return (world && entities && moving) ? 0 : 4;
        }
        catch (Exception e)
        {
            Console.WriteLine("\n!! ERROR: " + e.Message);
            Console.WriteLine(e.StackTrace);
            return 1;
        }
        finally
        {
            gs.Dispose();
        }
    }

    /// <summary>
    /// Head toward live monsters (their centroid), capped at WALK_DIST.
    /// If there is nothing alive, step diagonally.
    /// </summary>
    private static (float, float) PickDestination(GameSession s)
    {
        // With me at (0,0) and monsters at (100,0) and (100,40), the centroid is (100,20), len ≈
        // 101.98, scale = 30/101.98 ≈ 0.294, and the target is ≈ (29.4, 5.9).
        double sx = 0, sz = 0;
        int n = 0;
        foreach (var m in s.World.AliveMonsters) { sx += m.X; sz += m.Z; n++; }
        if (n == 0)
            return (s.Me.X + 12f, s.Me.Z + 12f);

        sx /= n; sz /= n;
        float dx = (float)(sx - s.Me.X), dz = (float)(sz - s.Me.Z);
        double len = Math.Sqrt(dx * dx + dz * dz);
        // A centroid this close gives no usable direction, so the move goes WALK_DIST along +X
        // instead of dividing by a near-zero length.
        if (len < 0.01) return (s.Me.X + WALK_DIST, s.Me.Z);
        float scale = (float)(Math.Min(WALK_DIST, len) / len);
        return (s.Me.X + dx * scale, s.Me.Z + dz * scale);
    }

    /// <summary>
    /// Planar distance over X and Z only.
    /// </summary>
    private static double Distance(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx, dz = az - bz;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static string FindFirst(params string[] cands)
    {
        foreach (var c in cands) if (File.Exists(c)) return c;
        // The first candidate is returned even when missing, so error messages later name the
        // preferred path.
        return cands[0];
    }
}
