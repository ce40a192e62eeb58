using BepInEx;
using SideLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    /// <summary>
    /// Builds and fires the straight-line bolt for weapon-charge configs that set a Projectile
    /// kind. One template is built per charge config and cloned per shot.
    ///
    /// A Projectile travels along the direction it is shot in, so the shot goes along the
    /// shooter's facing, and that direction is carried for the client-side echo.
    /// </summary>
    public static class WeaponChargeProjectile
    {
        /// <summary>Build the persistent template for a config. Call once during config registration.</summary>
        public static void BuildTemplate(WeaponChargeConfig cfg)
        {
            // A missing prefab leaves ProjectileTemplate null, so Spawn and Fire return false for
            // this config from then on; registration still goes ahead.
            var prefab = SL_ShootProjectile.GetProjectilePrefab(cfg.Projectile);
            if (prefab == null)
            {
                Plugin.Log?.LogMessage($"[WeaponCharge] {cfg.BaseId}: projectile prefab '{cfg.Projectile}' not found - the shot will not fire.");
                return;
            }

            // The template is a persistent, inactive clone: DontDestroyOnLoad keeps it across
            // scene loads, and SetActive(false) stops it running or showing until it is cloned for
            // a shot.
            var template = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(template);
            template.SetActive(false);

            // Hit-named Effects that arrive with the prefab are removed; hit VFX are played
            // explicitly on contact instead (WeaponChargeHitVFX).
            foreach (var leak in template.GetComponentsInChildren<Effect>(true))
            {
                // Only components on objects whose name contains "Hit" are removed; other Effects
                // on the prefab stay in the template and in every shot cloned from it.
                if (leak != null && leak.gameObject.name.Contains("Hit"))
                    UnityEngine.Object.DestroyImmediate(leak);
            }

            // The tint is applied to the template once, so every clone inherits it with no
            // per-shot cost.
            if (cfg.VFXTint.HasValue)
                ItemVisualCleanup.TintHierarchy(template, cfg.VFXTint.Value, $"{cfg.BaseId} shot", true);

            // Set only after the template is fully stripped and tinted, so Spawn never clones a
            // half-built template.
            cfg.ProjectileTemplate = template;
            Plugin.Log?.LogMessage($"[WeaponCharge] {cfg.BaseId}: shot ready ({cfg.LightningDamage} lightning, {cfg.ImpactDamage} impact{(cfg.Piercing ? ", piercing" : "")}).");
        }

        /// <summary>
        /// Fire the shot along the shooter's facing and broadcast it. False when there is no
        /// template to fire (the config is registered but the prefab was not found).
        /// </summary>
        public static bool Fire(Character shooter, WeaponChargeConfig cfg)
        {
            // The lightning is not broadcast when the local spawn fails, so other clients never
            // see a shot that did not fire here.
            if (cfg == null || shooter == null) return false;

            // Released above the centre of mass by the config's height offset.
            Vector3 start     = shooter.CenterPosition + Vector3.up * cfg.SpawnHeightOffset;
            // Only the horizontal facing is used; the height offset lifts the start point, not the
            // aim.
            Vector3 direction = shooter.transform.forward;

            if (!Spawn(cfg, shooter, start, direction, dealsDamage: true)) return false;

            // Start and direction are sent as computed here, so each client's echo follows the
            // same line as the damaging shot.
            WeaponChargeNetwork.BroadcastProjectile(cfg, shooter, start, direction);
            return true;
        }

        /// <summary>
        /// Cosmetic copy of a lightning shot, seen by the other clients; it does no damage.
        /// </summary>
        public static void FireVisualOnly(WeaponChargeConfig cfg, Character shooter, Vector3 start, Vector3 direction)
        {
            Spawn(cfg, shooter, start, direction, dealsDamage: false);
        }

        private static bool Spawn(WeaponChargeConfig cfg, Character shooter, Vector3 start, Vector3 direction, bool dealsDamage)
        {
            // Visual-only echoes also need the template; a client with no template draws nothing.
            if (cfg == null || cfg.ProjectileTemplate == null) return false;

            var shot = UnityEngine.Object.Instantiate(cfg.ProjectileTemplate);

            var projectile = shot.GetComponent<Projectile>();
            // A template without a Projectile component cannot be shot; the clone is destroyed so
            // nothing stays in the scene.
            if (projectile == null)
            {
                UnityEngine.Object.Destroy(shot);
                return false;
            }

            // Set on the clone before Shoot.
            At.SetField(projectile, "m_firstUpdate", false);

            // Only the firing side attaches WeaponChargeBolt, so echoes on other clients never hit
            // anyone and damage is dealt once.
            if (dealsDamage)
            {
                var bolt = shot.AddComponent<WeaponChargeBolt>();
                bolt.Shooter = shooter;
                bolt.Config  = cfg;
            }

            // Speed comes from the config; for Spearbolt at 14 with a 6 s lifetime, that is at
            // most 84 m of travel.
            projectile.Shoot(start, direction, Vector3.zero, cfg.Speed, shooter, "");

            // Applied after Shoot, so these settings are in place on the live shot; a shot of
            // either kind is made flat.
            if (cfg.FlatTrajectory)
            {
                // A flat shot sheds every downward force and slowdown.
                if (projectile is PhysicProjectile physicBolt)
                {
                    // An empty curve stands in for the original curve, leaving no vertical force
                    // for the physics shot.
                    physicBolt.YForceOverLifeTime = new AnimationCurve();
                    var rb = shot.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.useGravity = false;
                        rb.drag       = 0f;
                        rb.angularDrag = 0f;
                    }
                }
                if (projectile is RaycastProjectile raycastBolt)
                {
                    raycastBolt.GravitySpeedIncrease   = 0f;
                    raycastBolt.LifetimeSpeedReduction = 0f;
                }
            }

            // Only solid colliders are disabled, so the shot does not stop on the first body it
            // touches; trigger colliders stay active, and hits are found by WeaponChargeBolt.
            if (cfg.Piercing)
            {
                foreach (var col in shot.GetComponentsInChildren<Collider>(true))
                {
                    if (col != null && !col.isTrigger) col.enabled = false;
                }
            }

            // The shot is removed after DespawnAfter seconds even if it hits nothing; GigasWave
            // lasts 1 s, so at speed 14 it reaches about 14 m.
            UnityEngine.Object.Destroy(shot, cfg.DespawnAfter);

            return true;
        }
    }

    /// <summary>
    /// Attached to a fired lightning bolt. Finds the hostile characters along the bolt's path
    /// each frame and hits them.
    /// </summary>
    public class WeaponChargeBolt : MonoBehaviour
    {
        public Character Shooter;
        public WeaponChargeConfig Config;

        /// <summary>
        /// Set once a non-piercing bolt has hit, so no later frame can hit again before the object
        /// is destroyed.
        /// </summary>
        private bool _spent;
        private bool _hasLastPos;
        private Vector3 _lastPos;
        /// <summary>
        /// Filled in place by FindCharactersInRange, so each frame reuses the same list.
        /// </summary>
        private List<Character> _candidates = new List<Character>();
        /// <summary>
        /// A piercing bolt hits each character at most once over its whole flight.
        /// </summary>
        private readonly HashSet<Character> _alreadyHit = new HashSet<Character>();

        private void Update()
        {
            if (_spent || Shooter == null || Config == null) return;

            // The positions of the last two frames are joined by a segment, so a fast bolt
            // cannot skip over a target between frames.
            var now  = transform.position;
            // On the first frame from equals now, so the segment is a point and the test is a
            // plain radius check.
            var from = _hasLastPos ? _lastPos : now;
            _lastPos = now;
            _hasLastPos = true;

            float r = Config.HitRadius;
            // The search radius is widened by 3 m beyond the hit radius so that characters near
            // the start of this frame's segment are candidates too. A bolt moving more than 3 m in
            // one frame can still pass characters near the start of the segment without finding
            // them.
            CharacterManager.Instance.FindCharactersInRange(now, r + 3f, ref _candidates);

            float rSq = r * r;
            Character nearest = null;
            float nearestSq = float.MaxValue;

            for (int i = 0; i < _candidates.Count; i++)
            {
                var candidate = _candidates[i];
                // The shooter and characters already dead or dying are never hit.
                if (candidate == null || candidate == Shooter || !candidate.Alive || candidate.IsDead || candidate.IsUndyingDead) continue;

                // The shooter's allies are skipped.
                if (!CombatTargeting.IsValidHostileTarget(Shooter, candidate)) continue;
                // Before the distance test, so a character already hit costs no segment math.
                if (_alreadyHit.Contains(candidate)) continue;
                float sq = SqrDistanceToSegment(candidate.CenterPosition, from, now);
                if (sq > rSq) continue;

                // A piercing bolt hits every character within the radius this frame; a
                // non-piercing bolt keeps only the closest one.
                if (Config.Piercing) Hit(candidate);
                else if (sq < nearestSq) { nearestSq = sq; nearest = candidate; }
            }

            // A non-piercing bolt ends on its first hit: one target, then destroyed.
            if (!Config.Piercing && nearest != null)
            {
                Hit(nearest);
                _spent = true;
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>Squared distance from a point to the segment a-b.</summary>
        private static float SqrDistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            // A segment shorter than about 1 mm is treated as a point, which avoids dividing by a
            // near-zero length.
            if (lengthSq <= 1e-6f) return (p - a).sqrMagnitude;

            // The projection is clamped to the ends of the segment. With a at 0, b at (10,0,0) and
            // p at (5,1,0), t is 0.5 and the result is 1.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSq);
            return (p - (a + ab * t)).sqrMagnitude;
        }

        private void Hit(Character target)
        {
            // Added before the hit is dealt, so an exception in ReceiveHit does not let the same
            // character be hit again on the next frame.
            _alreadyHit.Add(target);

            try
            {
                var damages = Config.BuildDamageList();

                // Falls back to the bolt's heading when the target sits on the bolt.
                Vector3 hitDir = (target.CenterPosition - transform.position).normalized;
                // The target's centre is on the bolt's position, so there is no direction to
                // normalise.
                if (hitDir == Vector3.zero) hitDir = transform.forward;

                // The damage list is built again for every hit, so each target gets its own list.
                target.ReceiveHit(null, damages, hitDir, target.CenterPosition, 45, 1f, Shooter, Config.ImpactDamage, true);

                WeaponChargeHitStatus.ApplyAll(Config, target, Shooter);

                WeaponChargeHitVFX.PlayOn(Config, target);
            }
            catch (Exception e)
            {
                // One failing target is logged and skipped; the bolt keeps flying and can still
                // hit others.
                Plugin.Log?.LogMessage($"[WeaponCharge] ReceiveHit error: {e.Message}");
            }
        }
    }
}
