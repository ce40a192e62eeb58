// Stand-in for the game's own assembly (the Character component: identity, what it carries, damage, blocking, casting) so the plug-in can run here.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : Photon.MonoBehaviour
{
    public enum SpellCastModifier { Normal, Immobilized, Mobile, Attack }

    [SerializeField] private string m_name = "Character";
    [SerializeField] private UID m_uid;
    private bool m_isDead;
    private CharacterStats m_stats;
    private StatusEffectManager m_statusEffectMngr;
    private TargetingSystem m_targetingSystem;
    private bool m_registered;

    public Factions Faction = Factions.NONE;
    public bool NoFall;
    public bool IsAI;
    public bool Blocking;
    public bool Countering;
    public bool Sheathed = true;
    public bool QuestStatusImmunity;
    public bool IsUndyingDead;
    public Vector3 WantedPosition;
    public SpellCastType CurrentSpellCast = SpellCastType.NONE;
    internal bool localPlayer;
    internal bool inputBlocked;
    internal int lastAttackType = -1;
    // Lowered by the impact of each hit taken, less impact resistance.
    internal float stability = 100f;

    public event Action OnDeath;

    public string Name => m_name;
    public UID UID
    {
        get
        {
            if (m_uid.IsNull)
            {
                m_uid = UID.Generate();
            }
            return m_uid;
        }
    }

    public bool Alive => !m_isDead;
    public bool IsDead => m_isDead;
    public bool IsLocalPlayer => localPlayer;
    public bool IsPhotonPlayerLocal => !PhotonNetwork.inRoom || localPlayer || PhotonNetwork.isMasterClient;
    public bool Initialized => m_registered;
    public bool IsLateInitDone => m_registered;
    public bool AnimatorInitialized => Animator != null;
    public Vector3 CenterPosition => transform.position + Vector3.up;
    public CharacterStats Stats => m_stats != null ? m_stats : (m_stats = GetComponent<CharacterStats>());
    public StatusEffectManager StatusEffectMngr => m_statusEffectMngr != null ? m_statusEffectMngr : (m_statusEffectMngr = GetComponentInChildren<StatusEffectManager>(true));
    public CharacterInventory Inventory => GetComponent<CharacterInventory>();
    public TargetingSystem TargetingSystem => m_targetingSystem != null ? m_targetingSystem : (m_targetingSystem = GetComponentInChildren<TargetingSystem>(true));
    public CharacterControl CharacterControl => GetComponentInChildren<CharacterControl>(true);
    public CharacterUI CharacterUI { get; internal set; }
    public Animator Animator => GetComponentInChildren<Animator>(true);
    public CharacterController CharacterController => GetComponent<CharacterController>();
    public CharacterVisuals Visuals => GetComponentInChildren<CharacterVisuals>(true);
    public Transform CharacterFXs => transform;
    public Weapon CurrentWeapon => Inventory != null && Inventory.Equipment != null ? Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand) as Weapon : null;
    public Equipment LeftHandEquipment => Inventory != null && Inventory.Equipment != null ? Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.LeftHand) : null;
    public Weapon LeftHandWeapon => LeftHandEquipment as Weapon;
    public bool ShieldEquipped => LeftHandWeapon != null && LeftHandWeapon.Type == Weapon.WeaponType.Shield;

    internal static Character Create(string _name, Vector3 _position, bool _localPlayer, Factions _faction)
    {
        GameObject go = new GameObject(_name);
        go.transform.position = _position;
        Character c = go.AddComponent<Character>();
        c.m_name = _name;
        c.localPlayer = _localPlayer;
        c.IsAI = !_localPlayer;
        c.Faction = _faction;
        if (c.GetComponent<CharacterStats>() == null)
        {
            go.AddComponent<CharacterStats>();
        }
        if (c.GetComponentInChildren<StatusEffectManager>(true) == null)
        {
            go.AddComponent<StatusEffectManager>();
        }
        if (c.GetComponentInChildren<TargetingSystem>(true) == null)
        {
            go.AddComponent<TargetingSystem>().TargetableFactions = HostileTo(_faction);
        }
        if (c.Inventory == null)
        {
            go.AddComponent<CharacterInventory>();
        }
        // Its network view, owned by the machine that made it; its RPCs (SendResurrect) go through it.
        if (c.photonView == null)
        {
            go.AddComponent<PhotonView>().viewID = PhotonNetwork.AllocateViewID();
        }
        // The locking point the targeting finds it by, at its centre.
        Transform point = ResourcesPrefabManager.NewChild("LockingPoint", go.transform);
        point.localPosition = Vector3.up;
        point.gameObject.AddComponent<SphereCollider>();
        point.gameObject.AddComponent<LockingPoint>();
        // Its over-head health bar, and its animator with the head bone at head height.
        go.AddComponent<CharacterBarManager>().BarDisplayPrefab = CharacterBarManager.BarDisplay;
        Transform head = ResourcesPrefabManager.NewChild("Head", go.transform);
        head.localPosition = new Vector3(0f, 1.7f, 0f);
        go.AddComponent<Animator>().boneMap[HumanBodyBones.Head] = head;
        // A local player's UI, with the bar holder the characters' over-head bars go into.
        if (_localPlayer)
        {
            c.CharacterUI = go.AddComponent<CharacterUI>();
            ResourcesPrefabManager.NewChild("CharacterBarDisplayHolder", go.transform).gameObject.AddComponent<CharacterBarDisplayHolder>();
            go.AddComponent<NodeCanvas.DialogueTrees.DialogueActor>().SetName(_name);
        }
        c.Register();
        return c;
    }

    // The factions hostile to a faction: the player's side and the wild ones target each other.
    private static Factions[] HostileTo(Factions _faction)
    {
        if (_faction == Factions.NONE)
        {
            return new Factions[0];
        }
        return _faction == Factions.Player ? new[] { Factions.Bandits, Factions.Monsters, Factions.Undead, Factions.Animals } : new[] { Factions.Player };
    }

    internal void Register()
    {
        if (!m_registered)
        {
            m_registered = true;
            CharacterManager.Instance.AddCharacter(this);
        }
    }

    private void Start()
    {
        Register();
    }

    // A copy is a new character: the registration flag is not serialized, so Instantiate does
    // not carry it over and the copy registers itself when it starts.
    internal override void OnCloned()
    {
        base.OnCloned();
        m_registered = false;
    }

    private void OnDestroy()
    {
        if (m_registered && CharacterManager.Instance != null)
        {
            CharacterManager.Instance.RemoveCharacter(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void LateUpdate()
    {
    }

    public void SetName(string _name)
    {
        m_name = _name;
        name = _name;
    }

    public bool IsAlly(Character _otherCharacter)
    {
        return _otherCharacter != null && _otherCharacter.Faction == Faction;
    }

    public void Teleport(Vector3 _pos, Quaternion _rot)
    {
        transform.position = _pos;
        transform.rotation = _rot;
        WantedPosition = _pos;
    }

    public void BlockInput(bool _block)
    {
        inputBlocked = _block;
    }

    /// <summary>
    /// In this stub this only records the cast type and ignores the other arguments; the game's
    /// CastSpell also starts the cast animation.
    /// </summary>
    public void CastSpell(SpellCastType _type, GameObject _castSource, SpellCastModifier _modifier = SpellCastModifier.Immobilized, int _sheatheRequired = 1, float _mobileCastMoveMult = -1f)
    {
        CurrentSpellCast = _type;
    }

    /// <summary>
    /// As with CastSpell here, only the cast type is kept.
    /// </summary>
    public void ForceCastSpell(SpellCastType _type, GameObject _castSource, SpellCastModifier _modifier = SpellCastModifier.Immobilized, int _sheatheRequired = 1, float _mobileCastMoveMult = -1f)
    {
        CurrentSpellCast = _type;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAttack(int _type, int _id)
    {
        lastAttackType = _type;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextAttack(int _type, int _id)
    {
        lastAttackType = _type;
    }

    public void ReceiveHit(UnityEngine.Object _damageSource, DamageList _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack, bool _hitInventory = true)
    {
        if (m_isDead || _damage == null)
        {
            return;
        }
        if (Blocking && _angle <= 90f)
        {
            Weapon w = _damageSource as Weapon;
            if (w != null)
            {
                ReceiveBlock(w, _damage, _hitDir, _angle, _angleDir, _dealerChar, _knockBack);
            }
            else
            {
                ReceiveBlock(_damageSource as MonoBehaviour, _damage.TotalDamage, _hitDir, _angle, _angleDir, _dealerChar, _knockBack);
            }
            return;
        }
        DamageList reduced = _damage.Clone();
        if (Stats != null)
        {
            Stats.ApplyResistances(reduced);
            stability = Mathf.Max(0f, stability - _knockBack * Mathf.Clamp01(1f - Stats.GetStat("ImpactResistance").CurrentValue * 0.01f));
        }
        ReceiveDamage(reduced.TotalDamage, _hitDir, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBlock(MonoBehaviour _weapon, float _damage, Vector3 _hitDir, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        if (Stats != null)
        {
            Stats.AffectStamina(-_damage * 0.5f);
        }
    }

    // A blocked weapon blow goes on as a block of its total.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBlock(Weapon _weapon, DamageList _damage, Vector3 _hitDir, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        ReceiveBlock(_weapon, _damage != null ? _damage.TotalDamage : 0f, _hitDir, _angle, _angleDir, _dealerChar, _knockBack);
    }

    public void ReceiveDamage(float _damage, Vector3 _hitVec, bool _syncIfClient)
    {
        if (m_isDead || Stats == null)
        {
            return;
        }
        Stats.ReceiveDamage(_damage);
        if (Stats.CurrentHealth <= 0f)
        {
            Die(_hitVec, false);
        }
    }

    public void Die(Vector3 _hitVec, bool _loadedDead = false)
    {
        if (m_isDead)
        {
            return;
        }
        m_isDead = true;
        if (Stats != null)
        {
            Stats.SetHealthZero();
        }
        OnDeath?.Invoke();
    }

    public void Resurrect(string _statusToAdd, bool _rezEffects)
    {
        m_isDead = false;
        if (Stats != null)
        {
            Stats.RestoreAfterResurrect();
        }
        if (!string.IsNullOrEmpty(_statusToAdd) && StatusEffectMngr != null)
        {
            StatusEffectMngr.AddStatusEffect(_statusToAdd);
        }
    }

    [PunRPC]
    public void SendResurrect(bool _rezEffects, string _statusToAdd, bool _fromHost)
    {
        Resurrect(_statusToAdd, _rezEffects);
    }
}

public partial class CharacterVisuals : MonoBehaviour
{
}

public partial class CharacterUI : MonoBehaviour
{
    // A dialogue is in progress for this UI while an open tree was started by its character.
    public bool IsDialogueInProgress => NodeCanvas.DialogueTrees.DialogueTree.running.Exists(t => t.instigator != null && t.instigator.transform == transform);

    public void ShowInfoNotification(string _text)
    {
        // In this stub this only writes the text to the log; the game shows it on the player's
        // screen.
        Debug.Log("[Notification] " + _text);
    }
}

public partial class TargetingSystem : MonoBehaviour
{
    public Character.Factions[] TargetableFactions = new Character.Factions[0];
    public Character LockedCharacter;

    public bool IsTargetable(Character _character)
    {
        return _character != null && System.Array.IndexOf(TargetableFactions, _character.Faction) >= 0;
    }

    public void ReleaseTarget()
    {
        LockedCharacter = null;
    }
}
