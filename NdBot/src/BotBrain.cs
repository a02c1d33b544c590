using Nd.Packets;
using Nd.Session;

namespace NdBot;

/// <summary>
/// The hunt. Program calls Tick between pumps: sit to heal, stay inside the leash, pick a target
/// by TargetMode, chase or kite it, and attack it or cast a skill on it every AttackIntervalMs.
/// </summary>
public sealed class BotBrain
{
    private const float StepDist = 8f;
    private const int MoveMs = 300, StateMs = 1000, IdleChatMs = 30000;
    /// <summary>Martial type of a targeted skill cast.</summary>
    private const int SkillMartialType = 5;

    internal readonly record struct Target(ushort Id, bool Player, float X, float Z);

    private readonly GameSession _s;
    private readonly BotConfig _cfg;
    private readonly IChatSource _chat;
    private readonly Action<string> _log;
    private readonly SkillTable? _skills;
    private float _homeX, _homeZ;
    private Target? _target;
    private long _nextAttack, _holdUntil, _nextMove, _nextState, _idleSince = Environment.TickCount64;
    private int _kills, _attacks, _casts, _seq, _skillTurn, _stance;

    public BotBrain(GameSession s, BotConfig cfg, IChatSource chat, Action<string> log)
    {
        _s = s; _cfg = cfg; _chat = chat; _log = log;
        // Motions and stances of the skills: the host's shared table, else the configured one.
        _skills = BotHost.Skills;
        if (_skills == null && File.Exists(cfg.SkillTable)) try { _skills = SkillTable.Load(cfg.SkillTable); } catch { }
        s.MonsterDied += OnDied;
    }

    public void SetHome(float x, float z) { _homeX = x; _homeZ = z; }

    public string Stats() =>
        $"kills={_kills} attacks={_attacks} skills={_casts} target=" +
        (_target is { } t ? (t.Player ? "player " : "mob ") + t.Id : "-");

    public void Tick()
    {
        long now = Environment.TickCount64;
        var me = _s.Me;
        int life = me.MaxLife > 0 ? me.CurLife * 100 / me.MaxLife : 100;
        // Below HealPct: stop fighting and sit; stand again at ResumePct. Sitting is the server's word.
        if (_s.Sitting || life < _cfg.HealPct)
        {
            _target = null;
            bool stand = _s.Sitting && life >= _cfg.ResumePct;
            if ((stand || !_s.Sitting) && now >= _nextState)
            {
                _nextState = now + StateMs;
                _s.Send(new MsgStateChange { Mode = (byte)(stand ? 0 : 4) });
                _log(stand ? $"dung day (mau {life}%)" : $"ngoi xuong hoi mau (mau {life}%)");
            }
            return;
        }
        if (now < _holdUntil) return;
        if (Dist(me.X, me.Z, _homeX, _homeZ) > _cfg.Leash) { _target = null; MoveToward(_homeX, _homeZ, now); return; }

        var t = PickTarget();
        if (t == null) { Idle(now); return; }
        if (_target is not { } old || old.Id != t.Value.Id || old.Player != t.Value.Player) Engage(t.Value);
        _target = t;
        _idleSince = now;
        var (tx, tz) = (t.Value.X, t.Value.Z);
        float d = Dist(me.X, me.Z, tx, tz);
        if (_cfg.Policy == "ranged_kite" && d < _cfg.KiteRange)
        {
            // Back off along the line from the target until KiteRange.
            float k = d > 0.01f ? _cfg.KiteRange / d : 0f;
            MoveToward(d > 0.01f ? tx + (me.X - tx) * k : me.X + _cfg.KiteRange, tz + (me.Z - tz) * k, now);
            return;
        }
        if (!_cfg.Attack || now < _nextAttack)
        {
            if (d > _cfg.AttackRange && _cfg.Chase) MoveToward(tx, tz, now);
            return;
        }
        if (d > _cfg.AttackRange)
        {
            var ranged = _cfg.UseSkills ? PickSkill(ranged: true) : null;
            // The ranged skill only within its reach, when the skill table knows it.
            if (ranged != null && (_skills?.Get((short)ranged.Value.Id) is not { } def || d <= def.Distance)) Cast(t.Value, ranged.Value, now);
            else if (_cfg.Chase) MoveToward(tx, tz, now);
            return;
        }
        var sk = _cfg.UseSkills ? PickSkill(ranged: false) : null;
        if (sk != null) Cast(t.Value, sk.Value, now);
        else Hit(t.Value, now);
    }

    /// <summary>
    /// The current target while it stays eligible, else one by TargetMode. Eligible: alive, inside
    /// the leash around home, not more than RaidLevelGap levels above MyLevel when both are known;
    /// players only with Pk.
    /// </summary>
    internal Target? PickTarget()
    {
        var mobs = new List<(Target T, int Vital)>();
        foreach (var m in _s.World.AliveMonsters)
        {
            if (Dist(m.X, m.Z, _homeX, _homeZ) > _cfg.Leash) continue;
            if (m.Level > 0 && _cfg.MyLevel > 0 && m.Level - _cfg.MyLevel > BotConfig.RaidLevelGap) continue;
            mobs.Add((new Target(m.Id, false, m.X, m.Z), m.VitalRate));
        }
        var players = new List<Target>();
        if (_cfg.Pk)
            foreach (var p in _s.World.Players.Values)
                if (Dist(p.X, p.Z, _homeX, _homeZ) <= _cfg.Leash) players.Add(new Target(p.Uid, true, p.X, p.Z));

        if (_target is { } cur)
            foreach (var t in cur.Player ? players : mobs.Select(x => x.T))
                if (t.Id == cur.Id) return t;

        var me = _s.Me;
        Target? Nearest(IEnumerable<Target> ts) =>
            ts.OrderBy(t => Dist(me.X, me.Z, t.X, t.Z)).Select(t => (Target?)t).FirstOrDefault();
        return _cfg.TargetMode switch
        {
            "monster_weakest" => mobs.OrderBy(x => x.Vital).ThenBy(x => Dist(me.X, me.Z, x.T.X, x.T.Z)).Select(x => (Target?)x.T).FirstOrDefault(),
            "player_nearest" => Nearest(players) ?? Nearest(mobs.Select(x => x.T)),
            "assigned" or "target_uid" => players.Where(p => p.Id == _cfg.TargetUid).Select(p => (Target?)p).FirstOrDefault(),
            "mixed" => Nearest(players.Concat(mobs.Select(x => x.T))),
            _ => Nearest(mobs.Select(x => x.T)),
        };
    }

    /// <summary>
    /// The next skill to cast: none while force is under LowManaPct. For a target out of melee
    /// range, RangedSkill when it is among the usable skills; else the usable skills in turn,
    /// less AvoidSkills and, when ForceSkills is given, only those.
    /// </summary>
    internal SkillEntry? PickSkill(bool ranged)
    {
        var me = _s.Me;
        if (me.MaxForce > 0 && me.CurForce * 100 / me.MaxForce < _cfg.LowManaPct) return null;
        var usable = _cfg.Skills.Where(s => !_cfg.AvoidSkills.Contains(s.Id)).ToList();
        if (ranged) return usable.Where(s => s.Id == _cfg.RangedSkill).Select(s => (SkillEntry?)s).FirstOrDefault();
        if (_cfg.ForceSkills.Count > 0) usable.RemoveAll(s => !_cfg.ForceSkills.Contains(s.Id));
        return usable.Count == 0 ? null : usable[_skillTurn++ % usable.Count];
    }

    /// <summary>The attack animation of WeaponKind, unless Animation was changed from its default.</summary>
    internal short AttackAnimation() => _cfg.Animation != WeaponTable.AnimAttackShort ? _cfg.Animation : (short)(_cfg.WeaponKind switch
    {
        "none" => WeaponTable.AnimAttackKk, "long" => WeaponTable.AnimAttackLong, "soft" => WeaponTable.AnimAttackSoft,
        "sword" => WeaponTable.AnimAttackSword, "axe" => WeaponTable.AnimAttackAxe, _ => WeaponTable.AnimAttackShort,
    });

    private void Engage(Target t)
    {
        _log($"muc tieu {(t.Player ? "nguoi" : "quai")} {t.Id}");
        if (_cfg.Chat && _cfg.Roar && _cfg.RoarLines.Count > 0) Say(_cfg.RoarLines[Random.Shared.Next(_cfg.RoarLines.Count)]);
    }

    private void Hit(Target t, long now)
    {
        _s.Send(new MsgActiveFirePk
        {
            MartialType = _cfg.MartialType, TargetType = t.Player ? 1 : 0, Sequence = _seq, TargetId = t.Id, Animation = AttackAnimation(),
        });
        _seq = (_seq + 1) & 3;
        _attacks++;
        Hold(now);
    }

    private void Cast(Target t, SkillEntry sk, long now)
    {
        var def = _skills?.Get((short)sk.Id);
        var learned = _s.MySkills.FirstOrDefault(l => l.Id == sk.Id);
        _s.Send(new MsgSkillSelect { SkillId = (short)sk.Id, Level = (sbyte)sk.Level });
        _s.Send(new MsgTargetedSkillFire
        {
            TargetId = t.Id, TargetType = t.Player ? 1 : 0, MartialType = SkillMartialType,
            LearnSkillIndex = (byte)(learned?.Slot ?? 0), SpellStep = (sbyte)(sk.Level - 1),
        });
        if (def != null)
        {
            // The skill's motion plays in place; its stance stays for the moves that follow.
            _stance = _cfg.Female ? def.StanceFemale : def.StanceMale;
            var me = _s.Me;
            _s.SendZoneMove(me.X, me.Z, me.X, me.Z, _cfg.Female ? def.MotionFemale : def.MotionMale);
        }
        _log($"chieu {sk.Id} -> {t.Id}");
        _casts++;
        Hold(now);
    }

    private void Hold(long now)
    {
        _nextAttack = now + _cfg.AttackIntervalMs;
        _holdUntil = now + _cfg.AttackAnimMs;
    }

    private void MoveToward(float x, float z, long now)
    {
        if (now < _nextMove) return;
        _nextMove = now + MoveMs;
        var me = _s.Me;
        float d = Dist(me.X, me.Z, x, z);
        if (d < 0.01f) return;
        float k = MathF.Min(StepDist, d) / d;
        _s.SendZoneMove(me.X, me.Z, me.X + (x - me.X) * k, me.Z + (z - me.Z) * k, _stance);
    }

    private void Idle(long now)
    {
        _target = null;
        if (!_cfg.Chat || now - _idleSince < IdleChatMs) return;
        _idleSince = now;
        Say(_chat.IdleLine());
    }

    private void OnDied(MonsterEntity m)
    {
        if (_target is not { Player: false } t || t.Id != m.Id) return;
        _kills++;
        _target = null;
        _log($"ha guc quai {m.Id} (#{_kills})");
        if (_cfg.Chat) Say(_chat.KillLine(m.Id, _kills));
    }

    private void Say(string line)
    {
        _s.Chat(line);
        _log("noi: " + line);
    }

    private static float Dist(float ax, float az, float bx, float bz) => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
}
