// Part of the game-server stand-in (see Program.cs): one client on a zone's game-server port.
using System.Net.Sockets;
using Nd.Net;
using Nd.Packets;

namespace Nd.StandIn;

internal sealed class GsClient(World world, NdCrypto lump, int zone)
{
    private const float MaxStep = 50f, HitRange = 5f;
    private const int RespawnMs = 8000;

    private sealed class Mob
    {
        public required MonsterDef Def;
        public float X, Z;
        public int Hp;
        public long RespawnAt, NextHit;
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
        finally { if (_uid != 0) world.SetOffline(_account); }
    }

    private void Send(NdPacket p) => _st.Write(p.ToBytes());

    private void Handle(byte[] b)
    {
        switch (b[2])
        {
            case Msg.SV_ENTER_GSERVER:
            {
                var p = MsgSvEnterGServer.Parse(b);
                bool ok = world.AccountOf(p.UniqueId) == p.IdText && world.SetOnline(p.IdText);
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
                    var m = new Mob { Def = d, X = d.X, Z = d.Z, Hp = d.Hp };
                    _mobs.Add(m);
                    SendExist(m);
                }
                break;
            }
            case MsgId.ZoneMove:
            {
                var p = MsgZoneMove.Parse(b);
                // A step longer than MaxStep from the accepted position is refused: the echo keeps it.
                if (Dist(_x, _z, p.GotoX, p.GotoZ) <= MaxStep) (_x, _z) = (p.GotoX, p.GotoZ);
                Send(new MsgZoneMove { UniqueId = _uid, X = _x, Z = _z, GotoX = _x, GotoZ = _z, AnimationNumber = p.AnimationNumber });
                break;
            }
        }
    }

    private void SendPower() => Send(new MsgSetPower { LifePower = _life, ForcePower = _force, ConcentrationPower = 100 });
    private void SendExist(Mob m) =>
        Send(new MsgMonsterExist { MobType = m.Def.Type, MobId = m.Def.Id, X = m.X, Z = m.Z, MobVitalRate = m.Rate });

    /// <summary>Once a second: one monster wanders.</summary>
    private void Tick()
    {
        var alive = _mobs.Where(m => m.Alive).ToList();
        if (alive.Count == 0) return;
        var w = alive[Random.Shared.Next(alive.Count)];
        float gx = w.Def.X + Random.Shared.Next(-8, 9), gz = w.Def.Z + Random.Shared.Next(-8, 9);
        Send(new MsgMonsterMove { MobType = w.Def.Type, MobId = w.Def.Id, X = w.X, Z = w.Z, GotoX = gx, GotoZ = gz, MobVitalRate = w.Rate, WalkMode = 1, SpeedRate = 10 });
        (w.X, w.Z) = (gx, gz);
    }

    private static float Dist(float ax, float az, float bx, float bz) => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
}
