/*
 * Mutable models for the client's view of the world as packets arrive: the own character, plus
 * monsters and players keyed by 16-bit id. MyCharacter is filled from CharacInfo on selection and
 * then updated by power and inventory messages. MonsterEntity can take level, HP and exp reward
 * from a MonsterTable.
 */
using System;
using System.Collections.Generic;
using NineDragons.Data;
using Nd.Net;
using Nd.Packets;

namespace Nd.Session;

public sealed class MyCharacter
{
    public ushort Uid;
    public string Name = "";
    public sbyte Zone;
    public sbyte Class;
    public sbyte ClassGrade;
    public float X, Z;
    // Three separate vital pools.
    public int CurLife, MaxLife;
    public int CurForce, MaxForce;
    public int CurConc, MaxConc;
    public uint Exp;
    public int Honor;
    public short LeftPoint, LeftMasteryPoint;
    public uint Money;

    public void ApplyCharacInfo(CharacInfo ci, string name, ushort uid)
    {
        Uid = uid;
        Name = name;
        Zone = ci.Zone;
        Class = ci.Class;
        ClassGrade = ci.ClassGrade;
        X = ci.InitPosX;
        Z = ci.InitPosZ;
        CurLife = ci.CurLife; MaxLife = ci.MaxLife;
        CurForce = ci.CurForce; MaxForce = ci.MaxForce;
        CurConc = ci.CurConc; MaxConc = ci.MaxConc;
        // Exp is taken from the LeftJin field of CharacInfo.
        Exp = ci.LeftJin;
        Honor = ci.Honor;
        LeftPoint = ci.LeftPoint;
        LeftMasteryPoint = ci.LeftMasteryPoint;
    }

    public void ApplySetPower(MsgSetPower p)
    {
        if (p.Max != 0)
        {
            // nMax set -> the given values are the maxima; current values stay.
            MaxLife = p.LifePower; MaxForce = p.ForcePower; MaxConc = p.ConcentrationPower;
            return;
        }
        // With Max zero the same three values are the current pools, so Max=0, LifePower=120 sets
        // CurLife to 120 and leaves MaxLife.
        CurLife = p.LifePower; CurForce = p.ForcePower; CurConc = p.ConcentrationPower;
    }

    /// <summary>
    /// Replaced wholesale by ApplyInventory rather than merged.
    /// </summary>
    public readonly List<InvenItem> Inventory = new();

    public const int EquipItemTypeWeapon = 0;
    /// <summary>Slots below this value are equipment slots.</summary>
    public const int EquipSlotMax = 16;

    /// <summary>The currently equipped weapon, or null.</summary>
    public InvenItem? EquippedWeapon
    {
        get
        {
            // Returns the first item in list order that is in an equipment slot, has a weapon type
            // and has a positive Id.
            foreach (var it in Inventory)
            {
                if (it.Slot >= EquipSlotMax) continue;        // equipped = armor/weapon slot
                if (InvItemType.IsWeapon(it.Type) && it.Id > 0) return it;
            }
            return null;
        }
    }

    /// <summary>The equipped weapon's item id, or 0 for bare hands.</summary>
    public int EquippedWeaponId => EquippedWeapon?.Id ?? 0;

    public void ApplyInventory(MsgInvenInfo p)
    {
        Money = p.Money;
        // RESET on repeat ENTERWORLD / character reload.
        Inventory.Clear();
        Inventory.AddRange(p.Items);
    }
}

public sealed class MonsterEntity
{
    public ushort Id;
    public ushort WireType;
    public float X, Z;
    public float GotoX, GotoZ;   // where the server says it is going
    public sbyte VitalRate;
    /// <summary>
    /// Starts true; AliveMonsters filters on it.
    /// </summary>
    public bool Alive = true;

    // joined from monster_ref.bmo once we have a table
    public int Level;
    public int Hp;
    public uint ExpReward;

    /// <summary>
    /// Wire types above 4000 have 4000 removed: 4012 becomes 12, while 4000 itself stays 4000.
    /// </summary>
    public int RawType => WireType <= 4000 ? WireType : WireType - 4000;

    public void Enrich(MonsterTable? t)
    {
        if (t == null) return;
        // An unknown type leaves Level, Hp and ExpReward at their current values, which are 0 for
        // a new entity.
        if (t.TryGet(RawType, out var r))
        {
            Level = r.Level;
            Hp = r.Hp;
            ExpReward = r.Exp;
        }
    }
}

public sealed class LearnedSkill
{
    public sbyte Slot;
    public short Id;
    public byte Level;
    public byte State;    // non-zero = needs upgrade
    /// <summary>Level is the learned step, 0-based.</summary>
    public int Step => Level;
    public override string ToString() =>
        $"skill id={Id} lvl={Level} slot={Slot}" + (State != 0 ? " (needs-upgrade)" : "");
}

public sealed class PlayerEntity
{
    public ushort Uid;
    public string Name = "";
    public float X, Z;
    public float GotoX, GotoZ;
    public int AnimationNumber;
}

public sealed class WorldState
{
    public readonly MyCharacter Me = new();
    /// <summary>
    /// Keyed by entity id, so an entry stored again under the same id replaces the old one.
    /// </summary>
    public readonly Dictionary<ushort, MonsterEntity> Monsters = new();
    public readonly Dictionary<ushort, PlayerEntity> Players = new();

    public IEnumerable<MonsterEntity> AliveMonsters
    {
        get
        {
            // Evaluated lazily, so changing Monsters while a caller enumerates this throws
            // InvalidOperationException.
            foreach (var m in Monsters.Values)
                if (m.Alive) yield return m;
        }
    }
}
