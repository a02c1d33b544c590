// Part of the game-server stand-in (see Program.cs): the world file it answers from.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nd.StandIn;

internal sealed record CharacterDef(string Account, string Name, int Zone, float X, float Z, int Class, int Level,
                                    int WeaponId, int WeaponType, int Life, int Force);
internal sealed record MonsterDef(int Zone, ushort Id, ushort Type, float X, float Z, int Level, int Hp, int Attack);
internal sealed record ItemDef(string Character, byte Slot, byte Type, sbyte Second, ushort Id);
internal sealed record SkillDef(string Character, short Id, byte Step);

internal sealed class World
{
    public readonly Dictionary<string, string> Accounts = new();
    public readonly List<CharacterDef> Characters = new();
    public readonly List<MonsterDef> Monsters = new();
    public readonly List<ItemDef> Items = new();
    public readonly List<SkillDef> Skills = new();
    /// <summary>The clients in the world now, across the zones' threads; used under its lock.</summary>
    public readonly List<GsClient> InWorld = new();
    private readonly ConcurrentDictionary<ushort, string> _uids = new();
    private int _nextUid = 1000;

    public IEnumerable<int> Zones => Characters.Select(c => c.Zone).Concat(Monsters.Select(m => m.Zone)).Distinct();

    public ushort NewUid(string account)
    {
        var uid = (ushort)Interlocked.Increment(ref _nextUid);
        _uids[uid] = account;
        return uid;
    }
    public string? AccountOf(ushort uid) => _uids.TryGetValue(uid, out var a) ? a : null;

    public static World Load(string path)
    {
        var w = new World();
        foreach (var line in File.ReadAllLines(path))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith('#')) continue;
            int I(int k) => int.Parse(f[k], CultureInfo.InvariantCulture);
            float F(int k) => float.Parse(f[k], CultureInfo.InvariantCulture);
            switch (f[0])
            {
                case "account": w.Accounts[f[1]] = f.Length > 2 ? f[2] : ""; break;
                case "character": w.Characters.Add(new(f[1], f[2], I(3), F(4), F(5), I(6), I(7), I(8), I(9), I(10), I(11))); break;
                case "monster": w.Monsters.Add(new(I(1), (ushort)I(2), (ushort)I(3), F(4), F(5), I(6), I(7), I(8))); break;
                case "item": w.Items.Add(new(f[1], (byte)I(2), (byte)I(3), (sbyte)I(4), (ushort)I(5))); break;
                case "skill": w.Skills.Add(new(f[1], (short)I(2), (byte)I(3))); break;
                default: throw new FormatException("world: unknown record '" + f[0] + "'");
            }
        }
        return w;
    }
}
