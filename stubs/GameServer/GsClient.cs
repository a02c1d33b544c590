// Part of the game-server stand-in (see Program.cs): one client on a zone's game-server port.
using System.Net.Sockets;
using Nd.Net;
using Nd.Packets;

namespace Nd.StandIn;

internal sealed class GsClient(World world, NdCrypto lump, int zone)
{
    private const float MaxStep = 50f, HitRange = 5f;
    private const int RespawnMs = 8000, SkillForce = 30;
    /// <summary>The reach of a plain attack and of a targeted skill alike: one fixed figure of this stand-in.</summary>
    private const float Reach = 12f;

    private sealed class Mob
    {
        public required MonsterDef Def;
        public float X, Z;
        /// <summary>Where its last step began: the position the client last saw.</summary>
        public float LastX, LastZ;
        public int Hp;
        public long RespawnAt;
        public bool Alive => Hp > 0;
        public sbyte Rate => (sbyte)(Hp <= 0 ? 0 : Math.Max(1, Hp * 100 / Def.Hp));
    }

    private Stream _st = null!;
    private NdCrypto _cr = null!;
    private ushort _uid;
    private string _account = "";
    private CharacterDef? _me;
    private float _x, _z;
    private int _life, _force;
    private uint _jin;
    private bool _inWorld, _sitting;
    private readonly List<Mob> _mobs = new();
    private long _nextTick;
    private readonly object _sendLock = new();
    private int Zone => zone;

    public void Run(TcpClient c)
    {
        _st = c.GetStream();
        byte startSeq = (byte)Random.Shared.Next(256);
        Send(new MsgSeqGs { StartSeq = startSeq });
        _cr = lump.Clone();
        _cr.SetSeq(startSeq);
        _cr.SetPattern(startSeq);
        try
        {
            while (true)
            {
                if (c.Client.Poll(100_000, SelectMode.SelectRead))
                    Handle(_cr.Decapsulate(GameServer.ReadClientFrame(_st), hasBodyTail: false)!);
                if (_inWorld && Environment.TickCount64 >= _nextTick) { _nextTick = Environment.TickCount64 + 1000; Tick(); }
            }
        }
        finally { lock (world.InWorld) world.InWorld.Remove(this); }
    }

    /// <summary>Other clients' threads send to this one too (moves), so writes take a lock.</summary>
    private void Send(NdPacket p)
    {
        var b = p.ToBytes();
        lock (_sendLock) _st.Write(b);
    }

    private MsgZoneMove Position(int animation = 0) =>
        new() { UniqueId = _uid, X = _x, Z = _z, GotoX = _x, GotoZ = _z, AnimationNumber = animation };

    private void Handle(byte[] b)
    {
        switch (b[2])
        {
            case Msg.SV_ENTER_GSERVER:
            {
                var p = MsgSvEnterGServer.Parse(b);
                bool ok = world.AccountOf(p.UniqueId) == p.IdText;
                if (ok) { _uid = p.UniqueId; _account = p.IdText; }
                Send(new MsgSvEnterResult { Result = (sbyte)(ok ? 0 : 1) });
                break;
            }
            case Msg.CHARAC_REQ_LIST:
            {
                var list = new MsgCharacList();
                foreach (var ch in world.Characters.Where(ch => ch.Account == _account && _uid != 0).Take(MsgCharacList.Slots))
                {
                    var e = list.List[list.NCharac++];
                    Wire.CStr(e.Name, 0, GsCharacList.NameLen, ch.Name);
                    e.UniqueId = _uid; e.Zone = (sbyte)ch.Zone; e.Class = (sbyte)ch.Class; e.InnerLevel = (short)ch.Level;
                    e.PosX = ch.X; e.PosZ = ch.Z; e.SelectWeaponId = (ushort)ch.WeaponId; e.WeaponType = (sbyte)ch.WeaponType;
                }
                Send(list);
                break;
            }
            case Msg.CHARAC_SELECT:
            {
                var name = MsgCharacSelect.Parse(b).NameText;
                _me = world.Characters.FirstOrDefault(ch => ch.Account == _account && _uid != 0 && ch.Name == name);
                if (_me == null) { Send(new MsgCharacResult { PrevCommand = (sbyte)Msg.CHARAC_SELECT, Result = 1 }); break; }
                (_x, _z, _life, _force) = (_me.X, _me.Z, _me.Life, _me.Force);
                Send(new MsgCharacInfo
                {
                    Zone = (sbyte)_me.Zone, Class = (sbyte)_me.Class, InitPosX = _x, InitPosZ = _z,
                    CurLifePower = _life, MaxLifePower = _me.Life, CurForcePower = _force, MaxForcePower = _me.Force,
                    CurConcentrationPower = 100, MaxConcentrationPower = 100, LeftJin = _jin,
                });
                break;
            }
            case Msg.GAMESTARTSIGNAL when _me != null:
            {
                _inWorld = true;
                Send(new MsgZonePositioning { Zone = (sbyte)zone, InitPosX = _x, InitPosZ = _z });
                Send(new MsgSetPower { Max = 1, LifePower = _me.Life, ForcePower = _me.Force, ConcentrationPower = 100 });
                SendPower();
                _mobs.Clear();
                foreach (var d in world.Monsters.Where(m => m.Zone == zone))
                {
                    var m = new Mob { Def = d, X = d.X, Z = d.Z, LastX = d.X, LastZ = d.Z, Hp = d.Hp };
                    _mobs.Add(m);
                    SendExist(m);
                }
                // The characters already in this zone show where they stand.
                lock (world.InWorld)
                {
                    foreach (var o in world.InWorld.Where(o => o.Zone == zone)) Send(o.Position());
                    world.InWorld.Add(this);
                }
                break;
            }
            case MsgId.ZoneMove:
            {
                var p = MsgZoneMove.Parse(b);
                // A step longer than MaxStep from the accepted position is refused: the echo keeps it.
                if (Dist(_x, _z, p.GotoX, p.GotoZ) <= MaxStep) (_x, _z) = (p.GotoX, p.GotoZ);
                var mv = Position(p.AnimationNumber);
                Send(mv);
                // The other characters in this zone see the move too; one gone meanwhile is skipped.
                List<GsClient> others;
                lock (world.InWorld) others = world.InWorld.Where(o => o != this && o.Zone == zone).ToList();
                foreach (var o in others)
                    try { o.Send(mv); } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
                break;
            }
            case MsgId.InvenReq when _me != null:
            {
                var inv = new MsgInvenInfo();
                foreach (var it in world.Items.Where(i => i.Character == _me.Name))
                    inv.Items.Add(new InvenItem { Slot = it.Slot, Type = it.Type, Second = it.Second, Id = it.Id, CurDur = 1000, Count = 1 });
                Send(inv);
                sbyte slot = 0;
                foreach (var sk in world.Skills.Where(k => k.Character == _me.Name))
                    Send(new MsgLearnSkill { Slot = slot++, SkillId = sk.Id, Step = sk.Step });
                break;
            }
            case MsgId.MartialFire when _me != null: Fire(b, _me); break;
            case MsgId.StateChange:
                _sitting = MsgStateChange.Parse(b).Mode == 4;
                Send(new MsgStateChangeResult { Mode = (byte)(_sitting ? 4 : 0) });
                break;
            case MsgId.ZoneChatNormal:
            {
                var p = MsgZoneChatNormal.Parse(b);
                p.Name = _me?.Name ?? "";
                Send(p);
                break;
            }
        }
    }

    private void SendPower() => Send(new MsgSetPower { LifePower = _life, ForcePower = _force, ConcentrationPower = 100 });
    private void SendExist(Mob m) =>
        Send(new MsgMonsterExist { MobType = m.Def.Type, MobId = m.Def.Id, X = m.X, Z = m.Z, MobVitalRate = m.Rate });

    /// <summary>
    /// An attack (9 bytes: [4] sequence, [5..7) target, [7..9) animation) or a targeted skill
    /// (8 bytes: [4..6) target) on a monster: damage, the result, the monster's vital, then a kill's
    /// Jin or the monster hitting back. A target beyond Reach at both ends of its last step gets
    /// no answer.
    /// </summary>
    private void Fire(byte[] b, CharacterDef me)
    {
        bool skill = b.Length == 8;
        ushort target = Wire.U16(b, skill ? 4 : 5);
        var m = _mobs.FirstOrDefault(x => x.Def.Id == target && x.Alive);
        if (m == null || ((b[3] >> 4) & 7) != 0 || (skill && _force < SkillForce)) return;
        if (Dist(m.X, m.Z, _x, _z) > Reach && Dist(m.LastX, m.LastZ, _x, _z) > Reach) return;
        if (skill) _force -= SkillForce;
        int dmg = (skill ? 2 : 1) * (20 + me.Level * 5);
        m.Hp = Math.Max(0, m.Hp - dmg);
        var r = new MsgActiveResultMob
        {
            MartialType = b[3] & 0x0F, LeftForce = _force, AttackerId = _uid, TargetId = target,
            Animation = skill ? (short)0 : Wire.S16(b, 7), Damage1 = (ushort)dmg, MobVitalRate1 = m.Rate, AtkInfo1 = 1,
        };
        if (!skill) r.Sequence = b[4];
        Send(r);
        Send(new MsgMonsterVital { MobId = target, MobVitalRate = m.Rate });
        if (m.Alive)
        {
            HitBy(m);
            SendPower();
            return;
        }
        m.RespawnAt = Environment.TickCount64 + RespawnMs;
        _jin += (uint)(m.Def.Level * 10);
        Send(new MsgSetLevel { Jin = _jin });
    }

    private void HitBy(Mob m)
    {
        _life = Math.Max(1, _life - m.Def.Attack);
        Send(new MsgBAtkResFromMob { AttackerId = m.Def.Id, DefenderId = _uid, Damage = m.Def.Attack });
    }

    /// <summary>
    /// Once a second: dead monsters respawn when due, monsters in reach hit back, sitting
    /// regenerates a tenth of the maxima, and one monster wanders.
    /// </summary>
    private void Tick()
    {
        var me = _me!;
        long now = Environment.TickCount64;
        int life = _life, force = _force;
        foreach (var m in _mobs)
        {
            if (!m.Alive && now >= m.RespawnAt) { (m.Hp, m.X, m.Z, m.LastX, m.LastZ) = (m.Def.Hp, m.Def.X, m.Def.Z, m.Def.X, m.Def.Z); SendExist(m); }
            if (m.Alive && Dist(m.X, m.Z, _x, _z) <= HitRange) HitBy(m);
        }
        if (_sitting)
        {
            _life = Math.Min(me.Life, _life + me.Life / 10);
            _force = Math.Min(me.Force, _force + me.Force / 10);
        }
        if (_sitting || life != _life || force != _force) SendPower();

        var alive = _mobs.Where(m => m.Alive).ToList();
        if (alive.Count == 0) return;
        var w = alive[Random.Shared.Next(alive.Count)];
        float gx = w.Def.X + Random.Shared.Next(-8, 9), gz = w.Def.Z + Random.Shared.Next(-8, 9);
        Send(new MsgMonsterMove { MobType = w.Def.Type, MobId = w.Def.Id, X = w.X, Z = w.Z, GotoX = gx, GotoZ = gz, MobVitalRate = w.Rate, WalkMode = 1, SpeedRate = 10 });
        (w.LastX, w.LastZ, w.X, w.Z) = (w.X, w.Z, gx, gz);
    }

    private static float Dist(float ax, float az, float bx, float bz) => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
}
