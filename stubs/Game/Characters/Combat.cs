// Stand-in for the game's own assembly (damage lists, blasts, projectiles) so the plug-in can run here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DamageType
{
    public Types Type;
    public float Damage;

    public DamageType(Types _type, float _damage)
    {
        Type = _type;
        Damage = _damage;
    }
}

public partial class DamageList
{
    public List<DamageType> List = new List<DamageType>();

    public DamageList()
    {
    }

    public DamageList(DamageType.Types _type, float _damage)
    {
        List.Add(new DamageType(_type, _damage));
    }

    public DamageList(DamageType[] _damages)
    {
        Add(_damages);
    }

    public int Count => List.Count;
    public DamageType this[int _index] => List[_index];

    public float TotalDamage
    {
        get
        {
            float t = 0f;
            foreach (DamageType d in List)
            {
                t += d.Damage;
            }
            return t;
        }
    }

    public void Add(DamageType _damage)
    {
        if (_damage == null)
        {
            return;
        }
        foreach (DamageType d in List)
        {
            if (d.Type == _damage.Type)
            {
                d.Damage += _damage.Damage;
                return;
            }
        }
        List.Add(new DamageType(_damage.Type, _damage.Damage));
    }

    public void Add(IList<DamageType> _damages)
    {
        if (_damages != null)
        {
            foreach (DamageType d in _damages)
            {
                Add(d);
            }
        }
    }

    public void Add(DamageList _damages)
    {
        if (_damages != null)
        {
            Add(_damages.List);
        }
    }

    public DamageList Clone()
    {
        return new DamageList(List.ToArray());
    }

    internal void Multiply(float _mult)
    {
        foreach (DamageType d in List)
        {
            d.Damage *= _mult;
        }
    }
}

public partial class Blast
{
    public float Radius = 3f;
    public float RefreshTime;
    public float Lifespan = 1f;
    public int MaxHitTargetCount = -1;
    public bool HitOnShoot = true;
    public bool IgnoreShooter;
    public bool DontPlayHitSound;
    internal Character ownerCharacter;
    // Negative until shot; a blast shot with lifespan 0 is gone once it has hit.
    private float m_lifespan = -1f;

    public void Shoot(Vector3 _pos, Vector3 _dir, float _lifespan)
    {
        transform.position = _pos;
        if (_dir != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(_dir);
        }
        m_lifespan = _lifespan;
    }

    private void Update()
    {
        if (m_lifespan >= 0f)
        {
            m_lifespan -= Time.deltaTime;
            if (m_lifespan <= 0f)
            {
                Destroy(gameObject);
            }
        }
    }
}

public partial class Projectile
{
    public enum EndLifeMode { Normal, Lifespan, NoLife, EnvironmentOnly }

    public float Lifespan = 5f;
    public bool Unblockable;
    public EndLifeMode EndMode = EndLifeMode.Normal;
    public float Radius = 0.5f;
    private Effect m_parentEffect;
    private Character.Factions[] m_targetableFactions = new Character.Factions[0];
    private bool m_firstUpdate = true;
    private float m_force;
    private Vector3 m_direction;
    private float m_age;
    private bool m_flying;
    private Character m_ownerCharacter;
    private string m_targetUID;
    private readonly List<Character> m_hit = new List<Character>();

    public Character OwnerCharacter => m_ownerCharacter;
    public bool IsFlying => m_flying;

    public void Setup(Effect _parentEffect, int _index, Character.Factions[] _targetableFactions, Transform _targetTransform)
    {
        m_parentEffect = _parentEffect;
        m_targetableFactions = _targetableFactions ?? new Character.Factions[0];
    }

    public void Shoot(Vector3 _startPos, Vector3 _direction, Vector3 _offset, float _force, Character _shooter, string _targetUID)
    {
        transform.position = _startPos + _offset;
        m_direction = _direction.sqrMagnitude > 0f ? _direction.normalized : Vector3.forward;
        m_force = _force;
        m_ownerCharacter = _shooter;
        m_targetUID = _targetUID;
        m_age = 0f;
        m_flying = true;
        m_hit.Clear();
        // A shot is fired from an inactive (pooled or template) copy: shooting brings it live.
        gameObject.SetActive(true);
        // A projectile with a body flies by its velocity, which others may steer after the shot.
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.velocity = m_direction * _force;
        }
    }

    protected virtual void Update()
    {
        if (!m_flying)
        {
            return;
        }
        m_firstUpdate = false;
        float dt = Time.deltaTime;
        m_age += dt;
        Rigidbody body = GetComponent<Rigidbody>();
        transform.position = transform.position + (body != null ? body.velocity * dt : m_direction * (m_force * dt));
        List<Character> near = new List<Character>();
        CharacterManager.Instance.FindCharactersInRange(transform.position, Radius + 0.5f, ref near);
        foreach (Character c in near)
        {
            if (c == m_ownerCharacter || m_hit.Contains(c) || !c.Alive || System.Array.IndexOf(m_targetableFactions, c.Faction) < 0)
            {
                continue;
            }
            m_hit.Add(c);
            OnProjectileHit(c, transform.position, m_direction, !Unblockable && c.Blocking);
            if (!m_flying)
            {
                return;
            }
        }
        if (EndMode != EndLifeMode.NoLife && m_age >= Lifespan)
        {
            Explode(null, transform.position, -m_direction, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnProjectileHit(Character _affectedCharacter, Vector3 _hitPos, Vector3 _hitDir, bool _blocked)
    {
        if (_blocked)
        {
            _affectedCharacter.ReceiveBlock(this, 0f, _hitDir, 0f, 0f, m_ownerCharacter, 0f);
        }
        else
        {
            Effect.RunAll(transform, _affectedCharacter, m_ownerCharacter);
        }
        Explode(null, _hitPos, -_hitDir, _blocked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Explode(Collider _collider, Vector3 _hitPoint, Vector3 _hitNormal, bool _blocked)
    {
        m_flying = false;
        Destroy(gameObject);
    }
}

public partial class PhysicProjectile
{
    public AnimationCurve YForceOverLifeTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Explode(Collider _collider, Vector3 _hitPoint, Vector3 _hitNormal, bool _blocked)
    {
        base.Explode(_collider, _hitPoint, _hitNormal, _blocked);
    }
}

public partial class RaycastProjectile
{
    public bool HitEnemiesOnly;
    public bool Homing;
    public float LifetimeSpeedReduction;
    public float GravitySpeedIncrease;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool CheckCollision(ref RaycastHit _hit)
    {
        // In this stub this is always false, so no ray hit is ever reported; the game's raycast
        // projectile tests its path for hits here.
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Explode(Collider _collider, Vector3 _hitPoint, Vector3 _hitNormal, bool _blocked)
    {
        base.Explode(_collider, _hitPoint, _hitNormal, _blocked);
    }
}
