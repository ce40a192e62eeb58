using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Steers a healing mote. With an ally in range it flies to them at ProjectileSpeed; without
    /// one it sinks to just above the ground and waits, and after StallPickupDelay any ally who
    /// comes within StallPickupRadius takes it. A spent mote lingers briefly for its particles,
    /// and no mote outlives MaxProjectileLifetime.
    /// </summary>
    public class PreserveLifeProjectile : MonoBehaviour
    {
        /// <summary>How close to the ally's centre the mote is taken.</summary>
        private const float ArriveDistance = 0.8f;
        private const float GroundProbe = 50f;

        private Character _owner;
        private Character _target;
        private Rigidbody _body;
        private float _born;
        private float _stalledAt = -1f;
        private bool _spent;

        private void Start()
        {
            _born = Time.time;
            _body = GetComponent<Rigidbody>();
            Projectile projectile = GetComponent<Projectile>();
            _owner = projectile != null ? projectile.OwnerCharacter : null;
            _target = _owner != null ? PreserveLifeSkill.FindNearbyAlly(_owner, PreserveLifeSkill.AllyRange) : null;
        }

        private void Update()
        {
            if (Time.time - _born > PreserveLifeSkill.MaxProjectileLifetime)
            {
                Destroy(gameObject);
                return;
            }
            if (_spent) return;

            if (_target != null && _target.Alive)
            {
                Vector3 to = _target.CenterPosition - transform.position;
                if (to.magnitude <= ArriveDistance)
                {
                    Consume(_target);
                    return;
                }
                SetVelocity(to.normalized * PreserveLifeSkill.ProjectileSpeed);
                return;
            }

            Stall();
        }

        private void Stall()
        {
            if (_stalledAt < 0f) _stalledAt = Time.time;
            SetVelocity(Vector3.zero);

            Vector3 pos = transform.position;
            float floor = pos.y - GroundProbe;
            if (Physics.Raycast(pos, Vector3.down, out RaycastHit hit, GroundProbe)) floor = hit.point.y;
            float rest = floor + PreserveLifeSkill.StallGroundOffset;
            if (pos.y > rest)
                transform.position = new Vector3(pos.x, Mathf.Max(rest, pos.y - PreserveLifeSkill.StallDescendSpeed * Time.deltaTime), pos.z);

            if (Time.time - _stalledAt < PreserveLifeSkill.StallPickupDelay || _owner == null) return;

            // The caster already took the blessing at the cast, so only allies can pick it up.
            var near = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(transform.position, PreserveLifeSkill.StallPickupRadius, ref near);
            foreach (Character c in near)
            {
                if (c == null || c == _owner || !c.Alive || !_owner.IsAlly(c)) continue;
                if (SpiritualWeaponManager.IsSummon(c)) continue;
                Consume(c);
                return;
            }
        }

        /// <summary>
        /// Heals the character once; every client spends its copy of the mote, and the heal is
        /// applied where that character is controlled.
        /// </summary>
        public void Consume(Character target)
        {
            if (_spent || target == null) return;
            _spent = true;
            SetVelocity(Vector3.zero);

            if (RelaySource.IsOrigin(target)) PreserveLifeSkill.ApplyPercentHeal(target);
            string[] bundles = { PreserveLifeSkill.HealAudioBundleA, PreserveLifeSkill.HealAudioBundleB, PreserveLifeSkill.HealAudioBundleC };
            ClericAudio.Play(bundles[Random.Range(0, bundles.Length)], target);

            Destroy(gameObject, PreserveLifeSkill.SpentLingerSeconds);
        }

        private void SetVelocity(Vector3 v)
        {
            if (_body != null) _body.velocity = v;
            else transform.position += v * Time.deltaTime;
        }
    }
}
