// Stand-in for the game's own assembly (effects: activation on a target, the common stat, health and status effects) so the plug-in can run here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Effect
{
    public enum SyncTypes { OwnerSync, MultiTargetClientOnly, Everyone }

    public bool UseOnce;
    public SyncTypes SyncType = SyncTypes.OwnerSync;
    public float Delay;
    private bool m_used;
    internal Character sourceCharacter;

    public EffectSynchronizer ParentSynchronizer => GetComponentInParent<EffectSynchronizer>();

    public Character OwnerCharacter
    {
        get
        {
            if (sourceCharacter != null)
            {
                return sourceCharacter;
            }
            Item item = GetComponentInParent<Item>();
            if (item != null && item.OwnerCharacter != null)
            {
                return item.OwnerCharacter;
            }
            StatusEffect status = GetComponentInParent<StatusEffect>();
            if (status != null)
            {
                return status.SourceCharacter != null ? status.SourceCharacter : status.AffectedChar;
            }
            Projectile p = GetComponentInParent<Projectile>();
            if (p != null && p.OwnerCharacter != null)
            {
                return p.OwnerCharacter;
            }
            return GetComponentInParent<Character>();
        }
    }

    internal void Activate(Character _target, Character _caster)
    {
        if ((UseOnce && m_used) || !EffectCondition.AllMet(transform, _target != null ? _target : _caster))
        {
            return;
        }
        m_used = true;
        if (_caster != null)
        {
            sourceCharacter = _caster;
        }
        ActivateLocally(_target, new object[0]);
    }

    public virtual void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
    }

    internal virtual void StopAffectLocally(Character _affectedCharacter)
    {
    }

    internal static void RunAll(Transform _root, Character _target, Character _caster)
    {
        if (_root == null)
        {
            return;
        }
        foreach (Effect e in _root.GetComponentsInChildren<Effect>())
        {
            if (e != null && e.enabled)
            {
                e.Activate(_target, _caster);
            }
        }
    }
}

// The game's effect conditions: components on an effect transform; that transform's effects run
// only while every one of its conditions is met.
public partial class EffectCondition : MonoBehaviour
{
    internal static bool AllMet(Transform _effectTransform, Character _affectedCharacter)
    {
        foreach (EffectCondition c in _effectTransform.GetComponents<EffectCondition>())
        {
            if (c != null && c.enabled && !c.CheckIsValid(_affectedCharacter))
            {
                return false;
            }
        }
        return true;
    }

    protected virtual bool CheckIsValid(Character _affectedCharacter)
    {
        return true;
    }
}

// Met when a soul spot lies within Distance of the affected character.
public partial class ProximitySoulSpotCondition : EffectCondition
{
    public float Distance = 20f;

    protected override bool CheckIsValid(Character _affectedCharacter)
    {
        if (_affectedCharacter == null)
        {
            return false;
        }
        Vector3 pos = _affectedCharacter.transform.position;
        foreach (SoulSpot spot in FindObjectsOfType<SoulSpot>())
        {
            if (Vector3.Distance(spot.transform.position, pos) <= Distance)
            {
                return true;
            }
        }
        return false;
    }
}

// A soul spot in the world: a scene object Reveal Soul's summon looks for.
public partial class SoulSpot : MonoBehaviour
{
}

public partial class AddStatusEffect
{
    public StatusEffect Status;
    public int BaseChancesToContract = 100;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || Status == null || _affectedCharacter.StatusEffectMngr == null)
        {
            return;
        }
        if (BaseChancesToContract < 100 && Random.Range(0, 100) >= BaseChancesToContract)
        {
            return;
        }
        _affectedCharacter.StatusEffectMngr.AddStatusEffect(Status, OwnerCharacter);
    }
}

public partial class AddStatusEffectBuildUp : Effect
{
    public StatusEffect Status;
    public float BuildUpValue = 10f;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter != null && Status != null && _affectedCharacter.StatusEffectMngr != null)
        {
            _affectedCharacter.StatusEffectMngr.AddStatusEffectBuildUp(Status, BuildUpValue, OwnerCharacter);
        }
    }
}

public partial class RemoveStatusEffect : Effect
{
    public string StatusIdentifier;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter != null && _affectedCharacter.StatusEffectMngr != null && !string.IsNullOrEmpty(StatusIdentifier))
        {
            _affectedCharacter.StatusEffectMngr.RemoveStatusWithIdentifierName(StatusIdentifier);
        }
    }
}

public partial class AffectStat : Effect
{
    public string Stat_Tag;
    public float AffectQuantity;
    public bool IsModifier;
    private readonly List<Character> m_affected = new List<Character>();

    private string Source => "effect" + GetInstanceID();

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Stat s = _affectedCharacter != null && _affectedCharacter.Stats != null ? _affectedCharacter.Stats.GetStat(Stat_Tag) : null;
        if (s == null)
        {
            return;
        }
        s.SetStack(Source, AffectQuantity, IsModifier);
        _affectedCharacter.Stats.UpdateStats();
        if (!m_affected.Contains(_affectedCharacter))
        {
            m_affected.Add(_affectedCharacter);
        }
    }

    internal override void StopAffectLocally(Character _affectedCharacter)
    {
        Stat s = _affectedCharacter != null && _affectedCharacter.Stats != null ? _affectedCharacter.Stats.GetStat(Stat_Tag) : null;
        if (s != null)
        {
            s.RemoveStack(Source);
            _affectedCharacter.Stats.UpdateStats();
        }
        m_affected.Remove(_affectedCharacter);
    }

    private void OnDestroy()
    {
        foreach (Character c in m_affected.ToArray())
        {
            if (c != null)
            {
                StopAffectLocally(c);
            }
        }
    }
}

public partial class AffectHealth : Effect
{
    public float AffectQuantity;
    public bool IsModifier;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter != null && _affectedCharacter.Stats != null)
        {
            _affectedCharacter.Stats.AffectHealth(IsModifier ? _affectedCharacter.Stats.ActiveMaxHealth * AffectQuantity * 0.01f : AffectQuantity);
        }
    }
}

public partial class AffectStamina : Effect
{
    public float AffectQuantity;
    public bool IsModifier;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter != null && _affectedCharacter.Stats != null)
        {
            _affectedCharacter.Stats.AffectStamina(IsModifier ? _affectedCharacter.Stats.ActiveMaxStamina * AffectQuantity * 0.01f : AffectQuantity);
        }
    }
}

public partial class AffectMana : Effect
{
    public enum AffectTypes { Restaure, Recovery }

    public float AffectQuantity;
    public AffectTypes AffectType = AffectTypes.Restaure;
    public bool IsModifier;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter != null && _affectedCharacter.Stats != null)
        {
            _affectedCharacter.Stats.AffectMana(IsModifier ? _affectedCharacter.Stats.ActiveMaxMana * AffectQuantity * 0.01f : AffectQuantity);
        }
    }
}

public partial class AffectBurntHealth : Effect
{
    public float AffectQuantity;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter != null && _affectedCharacter.Stats != null)
        {
            _affectedCharacter.Stats.AffectBurnt(0, AffectQuantity);
        }
    }
}

public partial class PunctualDamage
{
    public DamageType[] Damages = new DamageType[0];
    public float Knockback;
    private DamageList m_tempList = new DamageList();

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || !_affectedCharacter.Alive)
        {
            return;
        }
        Character owner = OwnerCharacter;
        m_tempList = BuildDamage(_affectedCharacter);
        Vector3 dir = owner != null ? (_affectedCharacter.transform.position - owner.transform.position).normalized : Vector3.forward;
        if (_affectedCharacter.Blocking)
        {
            DealBlock(_affectedCharacter);
            return;
        }
        _affectedCharacter.ReceiveHit(this, m_tempList, dir, _affectedCharacter.CenterPosition, 180f, 0f, owner, BuildKnockback(), true);
    }

    internal virtual DamageList BuildDamage(Character _target)
    {
        return new DamageList(Damages);
    }

    internal virtual float BuildKnockback()
    {
        return Knockback;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void DealBlock(Character _targetCharacter)
    {
        _targetCharacter.ReceiveBlock(this, m_tempList.TotalDamage, Vector3.forward, 0f, 0f, OwnerCharacter, Knockback);
    }
}

public partial class WeaponDamage
{
    public float WeaponDamageMult = 1f;
    public float WeaponKnockbackMult = 1f;

    internal override DamageList BuildDamage(Character _target)
    {
        Character owner = OwnerCharacter;
        DamageList list = new DamageList(Damages);
        Weapon w = owner != null ? owner.CurrentWeapon : null;
        if (w != null && w.Damage != null)
        {
            DamageList wd = w.Damage.Clone();
            wd.Multiply(WeaponDamageMult);
            list.Add(wd);
        }
        return list;
    }

    // The hit's impact: the held weapon's impact times WeaponKnockbackMult, on top of Knockback.
    internal override float BuildKnockback()
    {
        Character owner = OwnerCharacter;
        Weapon w = owner != null ? owner.CurrentWeapon : null;
        return Knockback + (w != null ? w.Impact * WeaponKnockbackMult : 0f);
    }
}

public partial class ImbueWeapon
{
    public ImbueEffectPreset ImbuedEffect;
    public Weapon.WeaponSlot AffectSlot = Weapon.WeaponSlot.MainHand;
    public float Lifespan = 60f;

    public virtual Item GetImbuedItem(Character _targetCharacter)
    {
        if (_targetCharacter == null)
        {
            return null;
        }
        return AffectSlot == Weapon.WeaponSlot.OffHand ? _targetCharacter.LeftHandWeapon : _targetCharacter.CurrentWeapon;
    }

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Weapon w = GetImbuedItem(_affectedCharacter) as Weapon;
        if (w != null && ImbuedEffect != null)
        {
            w.AddImbueEffect(ImbuedEffect, Lifespan, this);
        }
    }
}

public partial class PlayVFX : Effect
{
    public GameObject VFXPrefab;
}

public partial class PlaySoundEffect : Effect
{
}

public partial class Shooter : Effect
{
    public enum CastPositionType { Local, Appendage, Character, Transform }
    public enum TargetTypes { Any, Allies, Enemies, Local }

    public CastPositionType CastPosition = CastPositionType.Local;
    public TargetTypes TargetType = TargetTypes.Enemies;
    public string TransformName = "";

    internal bool IsTarget(Character _caster, Character _c)
    {
        if (_c == null || !_c.Alive)
        {
            return false;
        }
        switch (TargetType)
        {
            case TargetTypes.Local:
                return _c == _caster;
            case TargetTypes.Allies:
                return _caster == null || _caster.IsAlly(_c);
            case TargetTypes.Enemies:
                return _c != _caster && (_caster == null || !_caster.IsAlly(_c));
            default:
                return true;
        }
    }
}

public partial class ShootBlast : Shooter
{
    public Blast BaseBlast;
    public float Radius = 3f;
    public float BlastLifespan = 1f;
    private SubEffect[] m_subEffects = new SubEffect[0];

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Character caster = OwnerCharacter != null ? OwnerCharacter : _affectedCharacter;
        if (caster == null)
        {
            return;
        }
        Vector3 pos = caster.CenterPosition;
        float radius = BaseBlast != null && BaseBlast.Radius > 0f ? BaseBlast.Radius : Radius;
        List<Character> inRange = new List<Character>();
        CharacterManager.Instance.FindCharactersInRange(pos, radius, ref inRange);
        Transform effects = BaseBlast != null ? BaseBlast.transform : null;
        if (BaseBlast != null)
        {
            Blast live = Instantiate(BaseBlast.gameObject).GetComponent<Blast>();
            live.gameObject.SetActive(true);
            live.ownerCharacter = caster;
            live.Shoot(pos, caster.transform.forward, BaseBlast.Lifespan > 0f ? BaseBlast.Lifespan : BlastLifespan);
            effects = live.transform;
        }
        foreach (Character c in inRange)
        {
            if (IsTarget(caster, c) && !(c == caster && BaseBlast != null && BaseBlast.IgnoreShooter))
            {
                RunAll(effects, c, caster);
            }
        }
    }
}

public partial class ShootProjectile : Shooter
{
    public enum TargetMode { None, ClosestTarget, ClosestToCharacterAutoTarget, Target }

    public Projectile BaseProjectile;
    public TargetMode TargetingMode = TargetMode.None;
    public float ProjectileForce = 10f;
    public bool DontFindTargetSelf;
    // The shots it declares: one projectile each.
    internal int ProjectileShotCount = 1;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Character caster = OwnerCharacter != null ? OwnerCharacter : _affectedCharacter;
        if (caster == null || BaseProjectile == null)
        {
            return;
        }
        List<Character.Factions> targets = new List<Character.Factions>();
        foreach (Character.Factions f in System.Enum.GetValues(typeof(Character.Factions)))
        {
            bool ally = f == caster.Faction;
            if (TargetType == TargetTypes.Any || (TargetType == TargetTypes.Allies) == ally)
            {
                targets.Add(f);
            }
        }
        for (int i = 0; i < Mathf.Max(1, ProjectileShotCount); i++)
        {
            Projectile p = Instantiate(BaseProjectile.gameObject).GetComponent<Projectile>();
            p.gameObject.SetActive(true);
            p.Setup(this, i, targets.ToArray(), null);
            p.Shoot(caster.CenterPosition, caster.transform.forward, Vector3.zero, ProjectileForce, caster, "");
        }
    }
}

public partial class Summon : Effect
{
    public enum InstantiationManagement { Standalone, WorldSceneItem, Parented }
    public enum SummonPositionTypes { InFrontOfCaster, RandomAroundCaster, AtCaster }

    public Transform SummonedPrefab;
    public InstantiationManagement SummonMode = InstantiationManagement.Standalone;
    public SummonPositionTypes PositionType = SummonPositionTypes.InFrontOfCaster;
    public float MinDistance = 1f;
    public float MaxDistance = 2f;
    public bool SameDirectionAsSummoner;
    public Vector3 SummonLocalForward = Vector3.forward;
    internal Transform lastSummoned;

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Character caster = OwnerCharacter != null ? OwnerCharacter : _affectedCharacter;
        if (caster == null || SummonedPrefab == null)
        {
            return;
        }
        Vector3 offset = caster.transform.forward * MaxDistance;
        if (PositionType == SummonPositionTypes.RandomAroundCaster)
        {
            Vector2 r = Random.insideUnitCircle.normalized * Random.Range(MinDistance, MaxDistance);
            offset = new Vector3(r.x, 0f, r.y);
        }
        else if (PositionType == SummonPositionTypes.AtCaster)
        {
            offset = Vector3.zero;
        }
        // A world-scene item is generated as a world item (with its UID); anything else is a copy.
        Item item = SummonMode == InstantiationManagement.WorldSceneItem ? SummonedPrefab.GetComponent<Item>() : null;
        Transform t = item != null ? ItemManager.Instance.GenerateItem(item.ItemID).transform : Instantiate(SummonedPrefab.gameObject).transform;
        t.gameObject.SetActive(true);
        t.position = caster.transform.position + offset;
        if (SameDirectionAsSummoner)
        {
            t.rotation = caster.transform.rotation;
        }
        lastSummoned = t;
    }
}
