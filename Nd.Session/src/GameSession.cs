/*
 * Runs one character over an NdWorldConnection and keeps a WorldState up to date from the frames
 * it receives. Calls go in order: Connect logs in and enters the game server, then
 * RequestCharacterList, SelectCharacter (which fills Me from CHARAC_INFO), EnterWorld, and then
 * Pump or MoveTo to read frames. Every received frame goes through Apply, which dispatches on byte
 * 2 into the monsters, players, Me and the skill list, and raises the monster events as it goes.
 * Ids it does not handle are still counted and are passed to UnknownPacket.
 */
using System.Text;
using Nd.Packets;
using NineDragons.Data;

namespace Nd.Session;

/// <summary>
/// One character's session: the connection, and the world state built from the frames the game
/// server sends.
/// </summary>
public sealed class GameSession : IDisposable
{
    private readonly NdWorldConnection _conn;
    private readonly MonsterTable? _mobs;

    public readonly WorldState World = new();
    public MyCharacter Me => World.Me;
    /// <summary>Frames received, per message id.</summary>
    public readonly Dictionary<int, int> PacketCounts = new();
    /// <summary>The learned skills, from the LEARN_SKILL frames that answer INVEN_REQ.</summary>
    public readonly List<LearnedSkill> MySkills = new();
    public IReadOnlyList<LearnedSkill> Skills => MySkills;
    /// <summary>As the last STATE_CHANGE_RESULT that succeeded left it.</summary>
    public bool Sitting { get; private set; }

    public event Action<MonsterEntity>? MonsterSeen;
    public event Action<MonsterEntity>? MonsterMoved;
    public event Action<MonsterEntity>? MonsterDied;
    public event Action<int, byte[]>? UnknownPacket;

    public Action<string> Log { get => _conn.Log; set => _conn.Log = value; }

    public GameSession(string lumpPath, MonsterTable? mobs)
    {
        _conn = new NdWorldConnection(lumpPath);
        _mobs = mobs;
    }

    /// <summary>Logs in, then enters the game server on host:gsPort. Throws on any refusal.</summary>
    public void Connect(string host, int loginPort, int gsPort, string id, string pw)
    {
        var ok = _conn.Login(host, loginPort, id, pw);
        // The uid returned by login is presented again, together with the account id, when
        // entering the game server.
        if (!_conn.EnterGameServer(host, gsPort, id, ok.Uid))
            throw new IOException("gs: ENTER_RESULT refused");
    }

    public Nd.Net.CharacList RequestCharacterList() => _conn.RequestCharacterList();

    public void SelectCharacter(string name)
    {
        // Apply is handed to the connection while selecting, and the returned info is then stored
        // on Me with the connection's uid.
        var ci = _conn.SelectCharacter(name, Apply);
        Me.ApplyCharacInfo(ci, name, _conn.Uid);
    }

    public void EnterWorld() => _conn.SendGameStartSignal();

    public void RequestInventoryAndSkills()
    {
        // Clearing first lets the LEARN_SKILL replies rebuild the list; they arrive only as Pump
        // or another reader applies frames.
        MySkills.Clear();
        Send(new MsgInvenReq());
    }

    public void Send(INdPacket p) => _conn.Send(p);

    /// <summary>Reads and applies frames for ms milliseconds; returns how many.</summary>
    public int Pump(int ms)
    {
        int n = 0;
        // The remaining time is recomputed from a fixed deadline on each pass, so a wait cut short
        // by a frame only waits out what is left. For example, with ms = 500 and a frame at 200
        // ms, the next read waits about 300 ms.
        long end = Environment.TickCount64 + ms;
        for (long left = ms; left > 0; left = end - Environment.TickCount64)
        {
            var f = _conn.TryReadFrame((int)left);
            // A read that yields no frame within its wait does not stop the loop; the loop
            // condition re-checks the clock.
            if (f == null) continue;
            Apply(f);
            n++;
        }
        return n;
    }

    /// <summary>Walks to (x, z) in ZONE_MOVE steps of at most stepDist, pumping stepMs after each.</summary>
    public int MoveTo(float x, float z, float stepDist, int stepMs)
    {
        // Starts from Me's position and then moves on its own running position, so server echoes
        // applied during the pumps don't change the path.
        float cx = Me.X, cz = Me.Z;
        int sent = 0;
        while (true)
        {
            float dx = x - cx, dz = z - cz;
            float len = MathF.Sqrt(dx * dx + dz * dz);
            if (len < 0.01f) break;
            // Each step goes stepDist along the line, or the rest of the way when nearer. From
            // (0,0) to (10,0) with stepDist 4, k is 0.4, then 4/6, then 1, giving (4,0), (8,0) and
            // (10,0): three moves, returned as 3.
            float k = MathF.Min(stepDist, len) / len;
            float nx = cx + dx * k, nz = cz + dz * k;
            SendZoneMove(cx, cz, nx, nz, 0);
            sent++;
            Pump(stepMs);
            cx = nx; cz = nz;
        }
        return sent;
    }

    public void SendZoneMove(float x, float z, float gotoX, float gotoZ, int animation) =>
        Send(new MsgZoneMove { UniqueId = Me.Uid, X = x, Z = z, GotoX = gotoX, GotoZ = gotoZ, AnimationNumber = animation });

    public void Chat(string text) => Send(new MsgZoneChatNormal { Name = Me.Name, Say = text });

    /// <summary>Applies one server frame to the world state; a header-only frame has nothing to apply.</summary>
    public void Apply(byte[] f)
    {
        if (f.Length < 3) return;
        // Byte 2 holds the message id. A frame under 3 bytes is dropped before counting.
        int id = f[2];
        PacketCounts[id] = PacketCounts.TryGetValue(id, out var c) ? c + 1 : 1;
        switch (id)
        {
            case MsgId.MonsterExist:
            {
                var p = MsgMonsterExist.Parse(f);
                // A new monster's goto is its own position, so it starts standing. Its VitalRate
                // is set directly rather than through SetVital, so no death event fires and Alive
                // keeps whatever MonsterEntity gives it.
                var m = new MonsterEntity { Id = p.MobId, WireType = p.MobType, X = p.X, Z = p.Z, GotoX = p.X, GotoZ = p.Z, VitalRate = p.MobVitalRate };
                m.Enrich(_mobs);
                // An existing entry with the same id is replaced, not merged.
                World.Monsters[m.Id] = m;
                MonsterSeen?.Invoke(m);
                break;
            }
            case MsgId.MonsterMove:
            {
                var p = MsgMonsterMove.Parse(f);
                if (!World.Monsters.TryGetValue(p.MobId, out var m))
                {
                    // A move for an id never seen is still tracked, with the same enrichment as an
                    // EXIST.
                    m = World.Monsters[p.MobId] = new MonsterEntity { Id = p.MobId, WireType = p.MobType };
                    m.Enrich(_mobs);
                }
                m.X = p.X; m.Z = p.Z; m.GotoX = p.GotoX; m.GotoZ = p.GotoZ;
                SetVital(m, p.MobVitalRate);
                MonsterMoved?.Invoke(m);
                break;
            }
            case MsgId.MonsterVital:
            {
                var p = MsgMonsterVital.Parse(f);
                // A vital for an unknown id is ignored rather than creating an entry.
                if (World.Monsters.TryGetValue(p.MobId, out var m)) SetVital(m, p.MobVitalRate);
                break;
            }
            case MsgId.ZoneMove:
            {
                var p = MsgZoneMove.Parse(f);
                // Our own echo only updates our position; other uids get a PlayerEntity made on
                // first sight, and none is ever removed here.
                if (p.UniqueId == Me.Uid) { Me.X = p.X; Me.Z = p.Z; break; }
                if (!World.Players.TryGetValue(p.UniqueId, out var pl)) pl = World.Players[p.UniqueId] = new PlayerEntity { Uid = p.UniqueId };
                pl.X = p.X; pl.Z = p.Z; pl.GotoX = p.GotoX; pl.GotoZ = p.GotoZ; pl.AnimationNumber = p.AnimationNumber;
                break;
            }
            case MsgId.ZonePositioning:
            {
                var p = MsgZonePositioning.Parse(f);
                Me.Zone = p.Zone; Me.X = p.InitPosX; Me.Z = p.InitPosZ;
                break;
            }
            case MsgId.SetPower: Me.ApplySetPower(MsgSetPower.Parse(f)); break;
            // The SET_LEVEL Jin value is what gets stored as Me.Exp.
            case MsgId.SetLevel: Me.Exp = MsgSetLevel.Parse(f).Jin; break;
            case MsgId.InvenInfo: Me.ApplyInventory(MsgInvenInfo.Parse(f)); break;
            case MsgId.LearnSkill:
            {
                var p = MsgLearnSkill.Parse(f);
                // Entries are appended; RequestInventoryAndSkills is what clears the list, so
                // duplicates can build up if LEARN_SKILL arrives without it.
                MySkills.Add(new LearnedSkill { Slot = p.Slot, Id = p.SkillId, Level = p.Step, State = p.State });
                break;
            }
            case MsgId.MartialResult:
            {
                var p = MsgActiveResultMob.Parse(f);
                if (p.AttackerId == Me.Uid) Me.CurForce = p.LeftForce;
                // Only target type 0 is looked up among the monsters.
                if (p.TargetType == 0 && World.Monsters.TryGetValue(p.TargetId, out var m)) SetVital(m, p.MobVitalRate1);
                break;
            }
            case MsgId.BAtkResFromMob:
            {
                var p = MsgBAtkResFromMob.Parse(f);
                // Clamped at zero: CurLife 30 hit for 50 becomes 0, not −20.
                if (p.DefenderId == Me.Uid) Me.CurLife = Math.Max(0, Me.CurLife - p.Damage);
                break;
            }
            // STATE_CHANGE_RESULT is the 5-byte form of command 19.
            case MsgId.StateChange when f.Length == MsgStateChangeResult.Size:
            {
                var p = MsgStateChangeResult.Parse(f);
                // Only a zero result changes Sitting; mode 4 means sitting and any other mode
                // means not sitting.
                if (p.Result == 0) Sitting = p.Mode == 4;
                break;
            }
            // A command-19 frame of any other length also lands here.
            default: UnknownPacket?.Invoke(id, f); break;
        }
    }

    /// <summary>A rate of 0 or less marks the monster dead; a positive one brings it back.</summary>
    private void SetVital(MonsterEntity m, sbyte rate)
    {
        // The rate is stored before the check, so a listener sees the final rate.
        m.VitalRate = rate;
        bool wasAlive = m.Alive;
        m.Alive = rate > 0;
        // The event fires only on an alive-to-dead change. A repeated zero rate fires nothing, and
        // a revival through a positive rate fires no event.
        if (wasAlive && !m.Alive) MonsterDied?.Invoke(m);
    }

    /// <summary>Our position and vitals, then up to n monsters, nearest first.</summary>
    public string Snapshot(int n)
    {
        var sb = new StringBuilder();
        sb.Append($"    me uid={Me.Uid} '{Me.Name}' zone={Me.Zone} pos=({Me.X:0.##},{Me.Z:0.##}) Life {Me.CurLife}/{Me.MaxLife}");
        sb.Append($"  mobs={World.Monsters.Count} players={World.Players.Count}");
        // Sorting by squared distance gives the same order as true distance without a square root.
        // An n of zero or less lists no monsters.
        foreach (var m in World.Monsters.Values.OrderBy(m => (m.X - Me.X) * (m.X - Me.X) + (m.Z - Me.Z) * (m.Z - Me.Z)).Take(n))
            sb.Append($"\n      mob id={m.Id} type={m.RawType} lvl={m.Level} pos=({m.X:0.#},{m.Z:0.#}) vital={m.VitalRate}{(m.Alive ? "" : " DEAD")}");
        return sb.ToString();
    }

    public string PacketSummary() =>
        "    packets: " + string.Join(", ", PacketCounts.OrderBy(k => k.Key).Select(k => $"{k.Key}x{k.Value}"));

    public void Dispose() => _conn.Dispose();
}
