/*
 * Builds one BotConfig by layering sources in a fixed order: built-in field values, one ndbot.ini,
 * positional arguments, a preset chosen by the policy name, then every --key=value flag. Both the
 * ini reader and the flag loop feed the same ApplyKV switch, so the two sources accept the same
 * keys and aliases. After all overrides, Load rewrites the four data-file paths through
 * ResolveData. Clamp is separate, and the caller must run it after Load. WeaponKindFrom and
 * ParseSkill are static helpers that other code can call directly.
 */
using System.Globalization;

namespace NdBot;

/// <summary>Bot settings: built-ins, then ndbot.ini, then positional arguments,
/// policy defaults and --key=value flags.</summary>
public sealed class BotConfig
{
    // server
    public string Host = "127.0.0.1"; public int LoginPort = 48300; public int GsPort = 25019;
    /// <summary>
    /// The password defaults to empty and comes only from the ini, the third positional argument or
    /// a pw/password flag.
    /// </summary>
    public string Account = "bot", Password = "", Character = "bot2";
    public string Lump              = "C:\\9dragons\\GS\\lump.dat";
    public string Monref            = "C:\\9dragons\\GS\\nfofile\\monster_ref.bmo";
    /// <summary>
    /// Only the listed names get their own preset in ApplyPolicyDefaults; any other string,
    /// including tanker_melee, falls to its default branch.
    /// </summary>
    public string Policy            = "tanker_melee"; // tanker_melee|ranged_kite|healer_support|pk_assassin|berserker
    public string TargetMode        = "monster_nearest"; // monster_nearest|player_nearest|assigned
    /// <summary>Target exactly this player UID.</summary>
    public int    TargetUid         = 0;
    /// <summary>Allow attacking players.</summary>
    public bool   Pk                = false;
    /// <summary>
    /// float.MinValue marks "no override"; a spawnx value that does not parse keeps the previous
    /// value.
    /// </summary>
    public float SpawnX = float.MinValue, SpawnZ = float.MinValue; // override spawn
    /// <summary>
    /// A negative map id counts as unset; ToString prints map= only when it is zero or more.
    /// </summary>
    public int    MapId = -1;

    // what the bot is allowed to do
    public readonly List<SkillEntry> Skills = new();   // --skillid=20001:10 (repeatable, ordered)
    public bool   UseSkills    = true;
    public bool   Attack       = true;
    public bool   Chase        = true;
    /// <summary>
    /// LogCapKB below is the size in kilobytes at which a log is rotated.
    /// </summary>
    public int    LogLevel     = 1;     // 0 = no log file
    public int    LogCapKB     = 1024;  // per-log rotation cap
    public bool   Chat         = true;
    /// <summary>
    /// Being a set, repeated ids across the ini and the flags collapse to one entry.
    /// </summary>
    public readonly HashSet<int> AvoidSkills = new();   // --avoidskills=3,4
    /// <summary>
    /// Unlike AvoidSkills, this list keeps order and duplicates, and each ini line or flag appends
    /// to it.
    /// </summary>
    public readonly List<int> ForceSkills = new();   // --onlyskill=12,13,14 — skill allowlist
    public string ItemTable        = "C:/9dragons/GS/nfofile/item_table.bit";
    public string SkillTable       = "C:/9dragons/GS/nfofile/skill_table.bsk";
    public string AiUrl            = "http://127.0.0.1:11434";
    public string AiModel          = "qwen2.5:7b-instruct";
    public string AiPersona        = "";

    public bool   Reconnect        = true;
    public int    AttackIntervalMs = 1500;
    public int    AttackAnimMs     = 1000;
    public float  AttackRange      = 2.5f;
    public float  KiteRange        = 8f;
    public float  Leash            = 120f;
    public string WeaponKind       = "short";
    public int    MartialType      = 2;
    public short  Animation        = 34;
    public int    HealPct          = 25;
    public int    LowManaPct       = 15;
    public int    ResumePct        = 70;
    /// <summary>
    /// Clamp raises AttackIntervalMs to at least this value.
    /// </summary>
    public const int MinAttackIntervalMs = 960;

    public string CmdFile          = "";
    public string GmCmd            = "";
    /// <summary>
    /// The killline, idleline and roarline keys append to these built-in pools; they never replace
    /// them.
    /// </summary>
    public readonly List<string> KillLines  = new() { "Hà! Con {mob} yếu thế mà cũng đòi đánh nhau à?", "Ngã xuống đi, đồ rác rưởi giang hồ!", "Một chiêu bay mạng. Kẻ tiếp!", "Tai nghe ta chưa? Cút khỏi Cửu Long!" };
    public readonly List<string> IdleLines  = new() { "Có ai dám thách đấu không?", "Cửu Long này ta làm chủ!" };
    public readonly List<string> RoarLines  = new() { "Ha ha ha! Ai dám cản đường ta!", "Lại đây chịu chết!" };
    public bool  Roar           = true;
    public bool  Ai             = false;
    public bool  Female         = false;
    /// <summary>
    /// Set only by the weapon/weaponkind key, so code can tell a chosen kind from the default.
    /// </summary>
    public bool  WeaponKindExplicit = false; // set by --weapon
    public int   RangedSkill    = 0;
    public int   MyLevel        = 0;
    public int   HoldSec        = 0;
    public const int RaidLevelGap = 24;

    /// <summary>Maps the equipped weapon type to a weapon kind; no equipped weapon gives "none".</summary>
    public static string WeaponKindFrom(int cWeaponType, int useWeaponId)
    {
        // A zero weapon id wins over any type, for example (1, 0) gives "none" and not "long".
        if (useWeaponId == 0) return "none";
        // Types 1, 3 and 4 all map to "long", 5 maps to "none", and any unlisted type such as 9
        // maps to "short".
        return cWeaponType switch { 0 => "short", 1 => "long", 2 => "soft", 3 or 4 => "long", 5 => "none", _ => "short" };
    }

    /// <summary>Built-ins, then ndbot.ini (cwd, then exe dir), then positional
    /// host/account/password/character/lump/monref, policy defaults, then --key=value flags.</summary>
    public static BotConfig Load(string[] args)
    {
        var cfg = new BotConfig();
        // The working directory is tried first; only the first ini found is read, so an exe-dir
        // ini is ignored whenever one exists in the working directory.
        foreach (var p in new[] { "ndbot.ini", Path.Combine(AppContext.BaseDirectory, "ndbot.ini") })
            if (File.Exists(p)) { cfg.ApplyIni(p); break; }

        var pos = new List<string>();
        // Anything not starting with "--" is positional, including arguments with a single dash.
        foreach (var a in args) if (!a.StartsWith("--")) pos.Add(a);
        if (pos.Count > 0) cfg.Host = pos[0];
        if (pos.Count > 1) cfg.Account = pos[1];
        if (pos.Count > 2) cfg.Password = pos[2];
        if (pos.Count > 3) cfg.Character = pos[3];
        if (pos.Count > 4) cfg.Lump = pos[4];
        if (pos.Count > 5) cfg.Monref = pos[5];
        // The policy is read before the preset is applied, and if several --policy flags are given
        // the last one wins; with none, a policy set in the ini is used.
        foreach (var a in args) if (a.StartsWith("--policy=")) cfg.Policy = a[9..];
        // The preset overwrites ini values for the fields it touches; for example an ini
        // attackintervalms=2500 becomes 1400 under the default branch unless a flag sets it again.
        cfg.ApplyPolicyDefaults();
        foreach (var a in args)
        {
            if (!a.StartsWith("--")) continue;
            // A bare flag becomes "true", so --pk acts like --pk=true; --policy=x runs again here,
            // which only assigns the same name.
            int eq = a.IndexOf('='); if (eq < 0) cfg.ApplyKV(a[2..], "true"); else cfg.ApplyKV(a[2..eq], a[(eq + 1)..]);
        }
        // Resolving after every override means a path from a flag is also searched under data/.
        cfg.ItemTable = ResolveData(cfg.ItemTable);
        cfg.SkillTable = ResolveData(cfg.SkillTable);
        cfg.Lump = ResolveData(cfg.Lump);
        cfg.Monref = ResolveData(cfg.Monref);
        return cfg;
    }

    // Resolve a data path that does not exist as given: look for data/<file name>
    // under the working directory, the exe directory and four levels above it.
    private static string ResolveData(string p)
    {
        // Any exception from the file or path calls leaves the path unchanged.
        try
        {
            if (string.IsNullOrEmpty(p) || File.Exists(p)) return p;
            // Backslashes count as separators too, so the Windows defaults resolve on any system.
            var name = Path.GetFileName(p.Replace('\\', '/'));
            // The search order is the working directory, the exe directory, then four directory
            // levels above the exe directory.
            foreach (var root in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory,
                                         Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..") })
            {
                var alt = Path.Combine(root, "data", name);
                if (File.Exists(alt)) return alt;
            }
        }
        catch { }
        return p;
    }
    private void ApplyIni(string path)
    {
        foreach (var line in File.ReadAllLines(path))
        {
            // Blank lines, comment lines and [section] headers are skipped, so keys from every
            // section merge into one flat set.
            var t = line.Trim(); if (t.Length == 0 || t[0] is '#' or ';' or '[') continue;
            var eq = t.IndexOf('='); if (eq < 0) continue;
            // The value is cut at an inline comment before trimming, for example "leash=150 ; far"
            // yields "150".
            var v = t[(eq + 1)..]; int hash = IndexOfInlineComment(v); if (hash >= 0) v = v[..hash];
            ApplyKV(t[..eq].Trim(), v.Trim());
        }
    }
    /// <summary>Parses `id` or `id:level`; a level below 1 becomes 1.</summary>
    public static SkillEntry ParseSkill(string v)
    {
        // The id stays 0 when the text does not parse, and callers can use that to reject the
        // entry.
        var e = new SkillEntry { Id = 0, Level = 1 };
        int c = v.IndexOf(':');
        // Examples: "20001:10" gives id 20001 at level 10; "20001:x" and "20001:0" both give level
        // 1.
        if (c < 0) e.Id = ParseInt(v, 0);
        else { e.Id = ParseInt(v[..c], 0); e.Level = ParseInt(v[(c + 1)..], 1); }
        if (e.Level < 1) e.Level = 1;
        return e;
    }
    private void ApplyKV(string key, string val)
    {
        // Keys are matched case-insensitively, and unknown keys are ignored without any error.
        switch (key.ToLowerInvariant())
        {
            case "host": Host = val; break;
            case "loginport": LoginPort = ParseInt(val, LoginPort); break;
            case "gsport": GsPort = ParseInt(val, GsPort); break;
            case "account": case "acc": case "id": Account = val; break;
            case "pw": case "password": Password = val; break;
            case "char": case "character": Character = val; break;
            case "lump": Lump = val; break;
            case "monref": Monref = val; break;
            case "spawnx": SpawnX = ParseFloat(val, SpawnX); break;
            case "spawnz": SpawnZ = ParseFloat(val, SpawnZ); break;
            case "map": case "mapid": MapId = ParseInt(val, MapId); break;
            case "policy": Policy = val; break;
            case "ai": Ai = ParseBool(val, Ai); break;
            case "aiurl": AiUrl = val; break;
            case "aimodel": AiModel = val; break;
            case "aipersona": AiPersona = val; break;
            // Entries with an id of 0 or less are dropped; each valid one is appended, so the ini
            // and the flags add up.
            case "skillid": case "skill": { var sk = ParseSkill(val); if (sk.Id > 0) Skills.Add(sk); break; }
            case "useskills":      UseSkills   = ParseBool(val, UseSkills); break;
            case "attack":         Attack      = ParseBool(val, Attack); break;
            case "chase":          Chase       = ParseBool(val, Chase); break;
            case "chat":           Chat        = ParseBool(val, Chat); break;
            case "log": case "loglevel": LogLevel = ParseInt(val, LogLevel); break;
            case "logcapkb":       LogCapKB    = ParseInt(val, LogCapKB); break;
            case "mylevel": MyLevel = ParseInt(val, MyLevel); break;
            // Entries that do not parse are skipped; the rest of the list is still used.
            case "avoidskills":  foreach (var p in val.Split(',')) if (int.TryParse(p.Trim(), out int k)) AvoidSkills.Add(k); break;
            case "phikich": case "rangedskill": RangedSkill = ParseInt(val, RangedSkill); break;
            case "female": Female = ParseBool(val, Female); break;
            // Only 1 means female; any other number, or text that does not parse, sets Female to
            // false.
            case "sex": Female = ParseInt(val, 0) == 1; break;
            case "onlyskill": case "skills": case "forceskill": foreach (var p in val.Split(',')) if (int.TryParse(p.Trim(), out int k) && k > 0) ForceSkills.Add(k); break;
            case "itemtable": ItemTable = val; break;
            case "skilltable": SkillTable = val; break;
            case "reconnect": Reconnect = ParseBool(val, Reconnect); break;
            // The kind is stored lowercased and trimmed, and WeaponKindExplicit is set even if the
            // value is empty.
            case "weapon": case "weaponkind": WeaponKind = val.Trim().ToLowerInvariant(); WeaponKindExplicit = true; break;
            case "attackintervalms": AttackIntervalMs = ParseInt(val, AttackIntervalMs); break;
            case "attackanimms":   AttackAnimMs   = ParseInt(val, AttackAnimMs); break;
            case "attackrange": AttackRange = ParseFloat(val, AttackRange); break;
            case "kiterange": KiteRange = ParseFloat(val, KiteRange); break;
            case "leash": Leash = ParseFloat(val, Leash); break;
            case "martialtype": MartialType = ParseInt(val, MartialType); break;
            // The cast is unchecked, so out-of-range numbers wrap, for example 70000 becomes 4464.
            case "animation": Animation = (short)ParseInt(val, Animation); break;
            case "healpct": HealPct = ParseInt(val, HealPct); break;
            case "lowmanapct": LowManaPct = ParseInt(val, LowManaPct); break;
            case "resumepct": ResumePct = ParseInt(val, ResumePct); break;
            case "holdsec": HoldSec = ParseInt(val, HoldSec); break;
            case "cmdfile": CmdFile = val; break;
            case "gmcmd": GmCmd = val; break;
            case "targetmode": case "target_mode": TargetMode = val; break;
            case "targetuid": case "target_uid": TargetUid = ParseInt(val, TargetUid); break;
            case "pk": Pk = ParseBool(val, Pk); break;
            case "roar":  Roar  = ParseBool(val, Roar); break;
            case "killline": KillLines.Add(val); break;
            case "idleline": IdleLines.Add(val); break;
            case "roarline": RoarLines.Add(val); break;
        }
    }

    /// <summary>Overwrites the timing, range and heal knobs with the preset of the chosen
    /// policy; --key=value flags applied afterwards still win.</summary>
    public void ApplyPolicyDefaults()
    {
        // The match is exact and case-sensitive, so "Ranged_Kite" takes the default branch; Pk and
        // TargetMode set by pk_assassin can still be changed by later flags.
        switch (Policy)
        {
            case "ranged_kite":
                AttackRange = 5.0f; KiteRange = 3.0f; AttackIntervalMs = 2000; AttackAnimMs = 1500;
                break;
            case "healer_support":
                // This preset turns Attack back on even if the ini turned it off.
                Attack = true; AttackIntervalMs = 2000; HealPct = 55; ResumePct = 90;
                break;
            case "pk_assassin":
                Pk         = true;
                TargetMode = "player_nearest";
                AttackIntervalMs = 900; AttackRange = 2.5f;
                break;
            case "berserker":
                HealPct = 10; ResumePct = 40; AttackIntervalMs = 800; Leash = 200;
                break;
            default:
                AttackRange = 2.5f; AttackIntervalMs = 1400;
                break;
        }
    }

    /// <summary>Clamp timing knobs to wire-valid ranges. Called after Load.</summary>
    public void Clamp()
    {
        // Example: berserker's 800 ms rises to 960, then an AttackAnimMs of 1000 (960 or more)
        // drops to 760.
        if (AttackIntervalMs < MinAttackIntervalMs) AttackIntervalMs = MinAttackIntervalMs;
        if (AttackAnimMs >= AttackIntervalMs) AttackAnimMs = AttackIntervalMs - 200;
        // Runs last, so a very small interval can still leave the animation at 100 ms.
        if (AttackAnimMs < 100) AttackAnimMs = 100;
    }

    private static int IndexOfInlineComment(string s)
    {
        // The scan starts at index 1 and needs whitespace before the mark, so "pw=a#b" and a value
        // that begins with '#' are kept whole, while "key= #x" becomes empty.
        for (int i = 1; i < s.Length; i++)
            if ((s[i] == '#' || s[i] == ';') && char.IsWhiteSpace(s[i - 1]))
                return i;
        return -1;
    }
    /// <summary>
    /// Invariant culture makes "2.5" parse on any locale; text such as "2,5" fails and the previous
    /// value is kept.
    /// </summary>
    private static int ParseInt(string s, int d) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : d;
    private static float ParseFloat(string s, float d) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : d;
    /// <summary>
    /// Any word outside the two lists returns the current value, so --chase=maybe leaves Chase as
    /// it was.
    /// </summary>
    private static bool ParseBool(string s, bool d) => s.ToLowerInvariant() switch { "1" or "true" or "yes" or "on" => true, "0" or "false" or "no" or "off" => false, _ => d };

    /// <summary>Human-readable config summary.</summary>
    public override string ToString() =>
        $"host={Host} gs={GsPort}{(MapId >= 0 ? " map=" + MapId : "")} acc={Account} char={Character}\n" +
        $"policy={Policy} targetMode={TargetMode}{(TargetUid != 0 ? " targetUid=" + TargetUid : "")} pk={Pk} roar={Roar} skills={Skills.Count}\n" +
        $"attack={Attack} chase={Chase} interval={AttackIntervalMs}ms range={AttackRange} kite={KiteRange} leash={Leash} heal<{HealPct}% resume>{ResumePct}% hold={HoldSec}s";
}
