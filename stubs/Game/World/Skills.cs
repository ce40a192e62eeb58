// Stand-in for the game's own assembly (skills: requirements, cast, cooldown, costs, effects) so the plug-in can run here.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skill : Item
{
    public partial class ActivationCondition
    {
    }

    public float Cooldown;
    public float ManaCost;
    public float StaminaCost;
    internal float HealthCost;
    public float DurabilityCost;
    public float DurabilityCostPercent;
    public Weapon.WeaponType[] RequiredWeaponTypes = new Weapon.WeaponType[0];
    // 2: the weapon must be drawn to cast.
    internal int CastSheathRequired;
    public Sprite SkillTreeIcon;
    private ActivationCondition[] m_additionalConditions = new ActivationCondition[0];
    private float m_lastActivationTime = -99999f;

    internal float RemainingCooldown => Mathf.Max(0f, m_lastActivationTime + Cooldown - Time.time);

    public bool InCooldown()
    {
        return RemainingCooldown > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasAllRequirements(bool _tryingToActivate)
    {
        Character owner = OwnerCharacter;
        if (owner == null || this is PassiveSkill || InCooldown())
        {
            return false;
        }
        if (!ItemWorld.HasResources(owner, ManaCost, StaminaCost, HealthCost))
        {
            return false;
        }
        if (CastSheathRequired == 2 && owner.Sheathed)
        {
            return false;
        }
        if (RequiredWeaponTypes != null && RequiredWeaponTypes.Length > 0)
        {
            Weapon weapon = owner.CurrentWeapon;
            if (weapon == null || System.Array.IndexOf(RequiredWeaponTypes, weapon.Type) < 0)
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEffectsCast()
    {
        Character owner = OwnerCharacter;
        foreach (Transform child in transform)
        {
            if (child.name.StartsWith("ActivationEffects"))
            {
                RunEffects(child, owner);
            }
        }
    }

    internal bool TryActivate()
    {
        if (!HasAllRequirements(true))
        {
            return false;
        }
        Character owner = OwnerCharacter;
        StartEffectsCast();
        m_lastActivationTime = Time.time;
        ItemWorld.PayCosts(owner, ManaCost, StaminaCost, HealthCost);
        foreach (Transform child in transform)
        {
            string n = child.name;
            if (n.StartsWith("ActivationEffects") || n.StartsWith("HitEffects") || n.StartsWith("BlockEffects")
                || n.StartsWith("ReferenceEffects") || n == "Passive" || n == "AdditionalActivationConditions")
            {
                continue;
            }
            RunEffects(child, owner);
        }
        return true;
    }

    internal void ResetCooldown()
    {
        m_lastActivationTime = -99999f;
    }
}

public partial class PassiveSkill : Skill
{
    internal void ApplyPassive(Character owner)
    {
        Transform passive = transform.Find("Passive");
        if (passive != null)
        {
            RunEffects(passive, owner);
        }
    }
}

public partial class AttackSkill : Skill
{
}

public partial class CounterSkill : Skill
{
}

public partial class CounterAbsorbSkill : CounterSkill
{
    public CounterAbsorb[] Absorbs = new CounterAbsorb[0];

    // The parry went through. An absorb's condition holds when the parried hit (a DamageList
    // among the infos) carries an element, and the block effects apply only when one holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CounterSuccess(object[] _infos)
    {
        bool element = System.Array.Exists(_infos, i => i is DamageList hit && hit.List.Exists(d => d.Type != DamageType.Types.Physical && d.Damage > 0f));
        bool absorbed = false;
        foreach (CounterAbsorb absorb in Absorbs)
        {
            if (absorb != null && absorb.Condition != null)
            {
                absorb.Condition.Valid = element;
            }
            if (absorb != null && (absorb.Condition == null || absorb.Condition.Valid))
            {
                absorbed = true;
            }
        }
        if (absorbed || Absorbs.Length == 0)
        {
            SynchronizeEffects(EffectCategories.Block, OwnerCharacter);
        }
        return true;
    }
}

public partial class CounterAbsorb
{
    public AbsorbCondition Condition;
}

public partial class AbsorbCondition
{
    public bool Valid = true;
}
