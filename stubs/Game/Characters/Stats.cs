// Stand-in for the game's own assembly (character stats: health, stamina, mana, burnt values, regen, modifiers) so the plug-in can run here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Stat
{
    [SerializeField] private float m_baseValue;
    private float m_currentValue;
    private readonly Dictionary<string, float> m_rawStack = new Dictionary<string, float>();
    private readonly Dictionary<string, float> m_multStack = new Dictionary<string, float>();

    public Stat(float _baseValue)
    {
        m_baseValue = _baseValue;
        Update();
    }

    public float BaseValue
    {
        get => m_baseValue;
        set => m_baseValue = value;
    }

    public float CurrentValue => m_currentValue;

    public void Update()
    {
        float raw = m_baseValue;
        foreach (float v in m_rawStack.Values)
        {
            raw += v;
        }
        float mult = 1f;
        foreach (float v in m_multStack.Values)
        {
            mult += v * 0.01f;
        }
        m_currentValue = raw * mult;
    }

    internal void SetStack(string _source, float _value, bool _modifier)
    {
        (_modifier ? m_multStack : m_rawStack)[_source] = _value;
        Update();
    }

    internal void RemoveStack(string _source)
    {
        m_rawStack.Remove(_source);
        m_multStack.Remove(_source);
        Update();
    }

    // A stat of its own with the same value and stacks, for a copied character.
    internal Stat Copy()
    {
        Stat s = new Stat(m_baseValue);
        foreach (KeyValuePair<string, float> kv in m_rawStack) s.m_rawStack[kv.Key] = kv.Value;
        foreach (KeyValuePair<string, float> kv in m_multStack) s.m_multStack[kv.Key] = kv.Value;
        s.Update();
        return s;
    }
}

public partial class CharacterStats
{
    [SerializeField] private Stat m_maxHealthStat = new Stat(100f);
    [SerializeField] private Stat m_maxStamina = new Stat(100f);
    [SerializeField] private Stat m_maxManaStat = new Stat(0f);
    [SerializeField] private Stat m_healthRegen = new Stat(0f);
    [SerializeField] private Stat m_staminaRegen = new Stat(2.5f);
    [SerializeField] private Stat m_manaRegen = new Stat(0f);
    [SerializeField] private Stat m_statusEffectBuildUpResistance = new Stat(0f);
    [SerializeField] private Stat[] m_damageTypesModifier = NewStats(1f);
    [SerializeField] private Stat[] m_damageResistance = NewStats(0f);
    [SerializeField] private Stat m_attackSpeed = new Stat(1f);
    private float[] m_totalDamageAttack = new float[(int)DamageType.Types.Count];
    private Dictionary<string, Stat> m_statsByTag = new Dictionary<string, Stat>();
    private readonly List<string> m_statusImmunities = new List<string>();
    private float m_health = -1f;
    private float m_stamina = -1f;
    private float m_mana = -1f;
    private float m_burntHealth;
    private float m_burntStamina;
    private float m_burntMana;
    private int m_manaPoint;

    // Instantiate gives the copy stats of its own, as Unity's serialization does, so a change to
    // one character's stats never reaches the character it was copied from or its other copies.
    internal override void OnCloned()
    {
        base.OnCloned();
        m_maxHealthStat = m_maxHealthStat.Copy();
        m_maxStamina = m_maxStamina.Copy();
        m_maxManaStat = m_maxManaStat.Copy();
        m_healthRegen = m_healthRegen.Copy();
        m_staminaRegen = m_staminaRegen.Copy();
        m_manaRegen = m_manaRegen.Copy();
        m_statusEffectBuildUpResistance = m_statusEffectBuildUpResistance.Copy();
        m_attackSpeed = m_attackSpeed.Copy();
        m_damageTypesModifier = System.Array.ConvertAll(m_damageTypesModifier, s => s.Copy());
        m_damageResistance = System.Array.ConvertAll(m_damageResistance, s => s.Copy());
        var byTag = new Dictionary<string, Stat>();
        foreach (KeyValuePair<string, Stat> kv in m_statsByTag) byTag[kv.Key] = kv.Value.Copy();
        m_statsByTag = byTag;
    }

    private static Stat[] NewStats(float _value)
    {
        Stat[] s = new Stat[(int)DamageType.Types.Count];
        for (int i = 0; i < s.Length; i++)
        {
            s[i] = new Stat(_value);
        }
        return s;
    }

    public float MaxHealth => m_maxHealthStat.CurrentValue;
    public float BaseMaxHealth => m_maxHealthStat.BaseValue;
    public float ActiveMaxHealth => Mathf.Max(0f, MaxHealth - m_burntHealth);
    public float CurrentHealth => Health;
    public float BurntHealth => m_burntHealth;
    public float MaxStamina => m_maxStamina.CurrentValue;
    public float ActiveMaxStamina => Mathf.Max(0f, MaxStamina - m_burntStamina);
    public float CurrentStamina => Stamina;
    public float BurntStamina => m_burntStamina;
    public float MaxMana => m_maxManaStat.CurrentValue;
    public float ActiveMaxMana => Mathf.Max(0f, MaxMana - m_burntMana);
    public float CurrentMana => Mana;
    public float BurntMana => m_burntMana;
    public int ManaPoint => m_manaPoint;

    private float Health
    {
        get
        {
            if (m_health < 0f)
            {
                m_health = ActiveMaxHealth;
            }
            return m_health;
        }
    }

    private float Stamina
    {
        get
        {
            if (m_stamina < 0f)
            {
                m_stamina = ActiveMaxStamina;
            }
            return m_stamina;
        }
    }

    private float Mana
    {
        get
        {
            if (m_mana < 0f)
            {
                m_mana = ActiveMaxMana;
            }
            return m_mana;
        }
    }

    private Character Owner => GetComponent<Character>();

    private void Awake()
    {
        m_statsByTag["MaxHealth"] = m_maxHealthStat;
        m_statsByTag["MaxStamina"] = m_maxStamina;
        m_statsByTag["MaxMana"] = m_maxManaStat;
        m_statsByTag["HealthRegen"] = m_healthRegen;
        m_statsByTag["StaminaRegen"] = m_staminaRegen;
        m_statsByTag["ManaRegen"] = m_manaRegen;
        m_statsByTag["AttackSpeed"] = m_attackSpeed;
        m_statsByTag["StatusEffectBuildUpResistance"] = m_statusEffectBuildUpResistance;
        for (int i = 0; i < (int)DamageType.Types.Count; i++)
        {
            string type = ((DamageType.Types)i).ToString();
            m_statsByTag[type + "Damage"] = m_damageTypesModifier[i];
            m_statsByTag[type + "Resistance"] = m_damageResistance[i];
        }
        UpdateStats();
    }

    private void Update()
    {
        Character c = Owner;
        if (c != null && c.IsDead)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_health = Mathf.Clamp(Health + m_healthRegen.CurrentValue * dt, 0f, ActiveMaxHealth);
        m_stamina = Mathf.Clamp(Stamina + m_staminaRegen.CurrentValue * dt, 0f, ActiveMaxStamina);
        m_mana = Mathf.Clamp(Mana + m_manaRegen.CurrentValue * dt, 0f, ActiveMaxMana);
    }

    internal Stat GetStat(string _tag)
    {
        if (string.IsNullOrEmpty(_tag))
        {
            return null;
        }
        if (!m_statsByTag.TryGetValue(_tag, out Stat s))
        {
            s = new Stat(0f);
            m_statsByTag[_tag] = s;
        }
        return s;
    }

    public void UpdateStats()
    {
        m_maxHealthStat.Update();
        m_maxStamina.Update();
        m_maxManaStat.Update();
        for (int i = 0; i < m_totalDamageAttack.Length; i++)
        {
            m_damageTypesModifier[i].Update();
            m_totalDamageAttack[i] = m_damageTypesModifier[i].CurrentValue;
        }
        ClampVitals();
    }

    private void ClampVitals()
    {
        m_health = Mathf.Min(Health, ActiveMaxHealth);
        m_stamina = Mathf.Min(Stamina, ActiveMaxStamina);
        m_mana = Mathf.Min(Mana, ActiveMaxMana);
    }

    public void AffectHealth(float _quantity)
    {
        m_health = Mathf.Clamp(Health + _quantity, 0f, ActiveMaxHealth);
        Character c = Owner;
        if (m_health <= 0f && c != null && !c.IsDead)
        {
            c.Die(Vector3.zero, false);
        }
    }

    public void AffectStamina(float _quantity)
    {
        m_stamina = Mathf.Clamp(Stamina + _quantity, 0f, ActiveMaxStamina);
    }

    public void AffectMana(float _quantity)
    {
        m_mana = Mathf.Clamp(Mana + _quantity, 0f, ActiveMaxMana);
    }

    public void RestaureBurntHealth(float _quantity, bool _ratioOfMax)
    {
        AffectBurnt(0, -(_ratioOfMax ? _quantity * MaxHealth : _quantity));
    }

    internal void AffectBurnt(int _vital, float _quantity)
    {
        if (_vital == 0)
        {
            m_burntHealth = Mathf.Clamp(m_burntHealth + _quantity, 0f, MaxHealth);
        }
        else if (_vital == 1)
        {
            m_burntStamina = Mathf.Clamp(m_burntStamina + _quantity, 0f, MaxStamina);
        }
        else
        {
            m_burntMana = Mathf.Clamp(m_burntMana + _quantity, 0f, MaxMana);
        }
        ClampVitals();
    }

    public void RestaureMana(Tag[] _tags, float _amount)
    {
        AffectMana(_amount);
    }

    public void SetManaPoint(int _amount)
    {
        m_manaPoint = _amount;
        m_maxManaStat.BaseValue = _amount * 20f;
        UpdateStats();
        m_mana = ActiveMaxMana;
    }

    public void FullHealth()
    {
        m_health = ActiveMaxHealth;
    }

    public void FullStamina()
    {
        m_stamina = ActiveMaxStamina;
    }

    public void FullMana()
    {
        m_mana = ActiveMaxMana;
    }

    internal void ReceiveDamage(float _damage)
    {
        m_health = Mathf.Clamp(Health - Mathf.Max(0f, _damage), 0f, ActiveMaxHealth);
    }

    internal void SetHealthZero()
    {
        m_health = 0f;
    }

    internal void RestoreAfterResurrect()
    {
        m_health = Mathf.Max(1f, ActiveMaxHealth * 0.5f);
    }

    internal void ApplyResistances(DamageList _damage)
    {
        foreach (DamageType d in _damage.List)
        {
            int i = (int)d.Type;
            if (i >= 0 && i < m_damageResistance.Length)
            {
                d.Damage *= Mathf.Max(0f, 1f - m_damageResistance[i].CurrentValue * 0.01f); // a negative resistance raises the damage
            }
        }
    }

    public float GetAmplifiedAttackSpeed(Weapon _weapon)
    {
        return m_attackSpeed.CurrentValue;
    }

    public bool HasStatusImmunity(TagSourceSelector[] _tags)
    {
        if (_tags == null)
        {
            return false;
        }
        foreach (TagSourceSelector t in _tags)
        {
            if (t != null && m_statusImmunities.Contains(t.ToString()))
            {
                return true;
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStatusBuildUpModifier(string _statusIdentifier)
    {
        return Mathf.Clamp01(1f - m_statusEffectBuildUpResistance.CurrentValue * 0.01f);
    }
}
