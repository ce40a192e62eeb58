// Stand-in for the game's own assembly (status effects: add, build-up, refresh, lifespan, their FX on the wearer, remove) so the plug-in can run here.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusData
{
    public float LifeSpan = -1f;
    public EffectSignature EffectSignature;
    internal float remaining = -1f;

    public StatusData()
    {
    }

    public StatusData(StatusData _data)
    {
        if (_data != null)
        {
            LifeSpan = _data.LifeSpan;
            EffectSignature = _data.EffectSignature;
            remaining = _data.LifeSpan;
        }
    }

    public bool IsPermanent => LifeSpan < 0f;

    public void UpdateLifespan(float _time)
    {
        remaining -= _time;
    }
}

public partial class EffectSignature : EffectSynchronizer
{
    public UID SignatureUID;
    public List<Effect> Effects = new List<Effect>();
}

public partial class StatusEffectFamily
{
    public enum StackBehaviors { IndexOverride, Override, Parallel, StackAll }
    public enum LengthTypes { Short, Long, Infinite }

    [SerializeField] private UID m_uid;
    public string Name;
    public StackBehaviors StackBehavior = StackBehaviors.Override;
    public int MaxStackCount = 1;
    public LengthTypes LengthType = LengthTypes.Short;
    public EffectSignature EffectSignature;

    public UID UID => m_uid;
}

public partial class StatusEffect : EffectSynchronizer
{
    public enum FamilyModes { Bind, Reference }
    public enum FXInstantiationTypes { Normal, PermanentCopy, VFXSystem }

    [SerializeField] private string m_identifierName = "";
    [SerializeField] private string m_nameLocKey = "";
    [SerializeField] private string m_descriptionLocKey = "";
    [SerializeField] private bool m_purgeable = true;
    [SerializeField] private StatusEffectFamily m_bindFamily;
    [SerializeField] private FamilyModes m_familyMode = FamilyModes.Bind;
    [SerializeField] private List<StatusData> m_statusStack = new List<StatusData>();
    private float m_remainingTime;
    private float m_refreshTimer;
    private Character m_affectedCharacter;
    private Character m_sourceCharacter;
    private Transform m_fx;

    public StatusData StatusData = new StatusData();
    public float RefreshRate;
    public bool IsHidden;
    public bool DisplayInHud = true;
    public bool IsMalusEffect;
    public StatusEffect RequiredStatus;
    public bool RemoveRequiredStatus;
    public Transform FXPrefab;
    public FXInstantiationTypes FxInstantiation = FXInstantiationTypes.Normal;
    public Vector3 FxOffset;
    public bool PlayFXOnActivation;
    public Sprite OverrideIcon;
    public TagSourceSelector[] InheritedTags = new TagSourceSelector[0];
    public bool IsStackable;

    public string IdentifierName => m_identifierName;
    public string StatusName => m_nameLocKey;
    public string Description => m_descriptionLocKey;
    public bool Purgeable => m_purgeable;
    public StatusEffectFamily EffectFamily => m_bindFamily;
    public float StartLifespan => StatusData != null ? StatusData.LifeSpan : -1f;
    public bool Permanent => StartLifespan < 0f;
    public float RemainingLifespan => Permanent ? -1f : m_remainingTime;
    public float Age => Permanent ? 0f : StartLifespan - m_remainingTime;
    public int StackCount => Mathf.Max(1, m_statusStack.Count);
    public Character AffectedChar => m_affectedCharacter;
    public Character SourceCharacter => m_sourceCharacter;

    public bool HasTag(Tag _tag)
    {
        if (_tag == null || InheritedTags == null)
        {
            return false;
        }
        foreach (TagSourceSelector t in InheritedTags)
        {
            if (t != null && t.Tag == _tag)
            {
                return true;
            }
        }
        return false;
    }

    internal void Begin(Character _affected, Character _source)
    {
        m_affectedCharacter = _affected;
        m_sourceCharacter = _source;
        m_statusStack = new List<StatusData> { new StatusData(StatusData) };
        m_remainingTime = StartLifespan;
        m_refreshTimer = 0f;
        // Its FX is worn at its offset while it lasts.
        if (FXPrefab != null && _affected != null)
        {
            m_fx = Instantiate(FXPrefab, _affected.CharacterFXs);
            m_fx.localPosition = FxOffset;
            m_fx.gameObject.SetActive(true);
            VFXSystem vfx = m_fx.GetComponent<VFXSystem>();
            if (vfx != null)
            {
                vfx.Play(_affected);
            }
        }
        ActivateEffects();
    }

    internal void Refresh(Character _source)
    {
        if (_source != null)
        {
            m_sourceCharacter = _source;
        }
        m_remainingTime = StartLifespan;
        foreach (StatusData d in m_statusStack)
        {
            d.remaining = d.LifeSpan;
        }
        ActivateEffects();
    }

    internal bool Tick(float _dt)
    {
        if (RefreshRate > 0f)
        {
            m_refreshTimer += _dt;
            if (m_refreshTimer >= RefreshRate)
            {
                m_refreshTimer = 0f;
                ActivateEffects();
            }
        }
        if (Permanent)
        {
            return false;
        }
        m_remainingTime -= _dt;
        foreach (StatusData d in m_statusStack)
        {
            d.UpdateLifespan(_dt);
        }
        return m_remainingTime <= 0f;
    }

    private void ActivateEffects()
    {
        foreach (Effect e in GetComponentsInChildren<Effect>(true))
        {
            if (e != null && e.enabled)
            {
                e.Activate(m_affectedCharacter, m_sourceCharacter);
            }
        }
    }

    public void ClearAndStop()
    {
        foreach (Effect e in GetComponentsInChildren<Effect>(true))
        {
            if (e != null)
            {
                e.StopAffectLocally(m_affectedCharacter);
            }
        }
        m_remainingTime = 0f;
        m_statusStack.Clear();
        if (m_fx != null)
        {
            Destroy(m_fx.gameObject);
        }
        if (m_affectedCharacter != null && m_affectedCharacter.StatusEffectMngr != null)
        {
            m_affectedCharacter.StatusEffectMngr.Detach(this);
        }
        Destroy(gameObject);
    }
}

public partial class Disease
{
    private bool m_receding;

    public bool IsReceding => m_receding;

    public void StartRecedingTime()
    {
        m_receding = true;
    }
}

public partial class LevelStatusEffect : StatusEffect
{
}

public partial class StatusEffectManager : MonoBehaviour
{
    private readonly List<StatusEffect> m_statuses = new List<StatusEffect>();
    private readonly Dictionary<string, float> m_buildUps = new Dictionary<string, float>();

    public List<StatusEffect> Statuses
    {
        get
        {
            m_statuses.RemoveAll(s => s == null);
            return m_statuses;
        }
    }

    private Character Owner => GetComponentInParent<Character>();

    private static StatusEffect Prefab(string _identifier)
    {
        return ResourcesPrefabManager.Instance != null ? ResourcesPrefabManager.Instance.GetStatusEffectPrefab(_identifier) : null;
    }

    public StatusEffect AddStatusEffect(string _statusIdentifier)
    {
        return AddStatusEffect(Prefab(_statusIdentifier), null);
    }

    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _source)
    {
        if (_statusEffect == null)
        {
            return null;
        }
        Character owner = Owner;
        if (owner == null || owner.IsDead)
        {
            return null;
        }
        // A character at 100% or more status build-up resistance takes no status at all.
        if (owner.Stats != null && owner.Stats.GetStatusBuildUpModifier(_statusEffect.IdentifierName) <= 0f)
        {
            return null;
        }
        if (_statusEffect.RequiredStatus != null && GetStatusEffectOfName(_statusEffect.RequiredStatus.IdentifierName) == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffectOfName(_statusEffect.IdentifierName);
        if (existing != null && !_statusEffect.IsStackable)
        {
            existing.Refresh(_source);
            return existing;
        }
        GameObject go = Instantiate(_statusEffect.gameObject, transform);
        go.name = _statusEffect.gameObject.name;
        go.SetActive(true);
        StatusEffect status = go.GetComponent<StatusEffect>();
        if (string.IsNullOrEmpty(status.IdentifierName))
        {
            SetIdentifier(status, _statusEffect.IdentifierName);
        }
        m_statuses.Add(status);
        status.Begin(owner, _source);
        if (_statusEffect.RemoveRequiredStatus && _statusEffect.RequiredStatus != null)
        {
            RemoveStatusWithIdentifierName(_statusEffect.RequiredStatus.IdentifierName);
        }
        return status;
    }

    internal static void SetIdentifier(StatusEffect _status, string _identifier)
    {
        typeof(StatusEffect).GetField("m_identifierName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(_status, _identifier);
    }

    public void AddStatusEffectBuildUp(string _statusName, float _value, Character _source)
    {
        AddStatusEffectBuildUp(Prefab(_statusName), _value, _source);
    }

    public void AddStatusEffectBuildUp(StatusEffect _statusEffect, float _value, Character _source)
    {
        if (_statusEffect == null)
        {
            return;
        }
        string id = _statusEffect.IdentifierName;
        Character owner = Owner;
        float mult = owner != null && owner.Stats != null ? owner.Stats.GetStatusBuildUpModifier(id) : 1f;
        if (HasStatusEffect(id))
        {
            if (_value * mult > 0f)
            {
                GetStatusEffectOfName(id).Refresh(_source);
            }
            return;
        }
        m_buildUps.TryGetValue(id, out float level);
        level = Mathf.Clamp(level + _value * mult, 0f, 100f);
        m_buildUps[id] = level;
        if (level >= 100f)
        {
            m_buildUps.Remove(id);
            AddStatusEffect(_statusEffect, _source);
        }
    }

    public bool HasStatusEffect(string _statusIdentifier)
    {
        return GetStatusEffectOfName(_statusIdentifier) != null;
    }

    public bool HasStatusOfAge(string _statusIdentifier, float _age)
    {
        StatusEffect s = GetStatusEffectOfName(_statusIdentifier);
        return s != null && s.Age >= _age;
    }

    public StatusEffect GetStatusEffectOfName(string _statusIdentifier)
    {
        foreach (StatusEffect s in Statuses)
        {
            if (s.IdentifierName == _statusIdentifier)
            {
                return s;
            }
        }
        return null;
    }

    public void RemoveStatusWithIdentifierName(string _statusIdentifier)
    {
        StatusEffect s = GetStatusEffectOfName(_statusIdentifier);
        while (s != null)
        {
            s.ClearAndStop();
            s = GetStatusEffectOfName(_statusIdentifier);
        }
    }

    public void CleanseStatusEffect(string _statusIdentifier)
    {
        RemoveStatusWithIdentifierName(_statusIdentifier);
    }

    internal void Detach(StatusEffect _status)
    {
        m_statuses.Remove(_status);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        foreach (StatusEffect s in Statuses.ToArray())
        {
            if (s != null && s.Tick(dt))
            {
                s.ClearAndStop();
            }
        }
    }
}
