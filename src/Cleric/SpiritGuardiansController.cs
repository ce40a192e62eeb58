using System;
using System.Collections.Generic;
using Champions_of_Elatt;
using Champions_of_Elatt.Paladin;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Runs the Spirit Guardians orbiting visual and its contact damage, client-side.
    ///
    /// Damages enemies itself rather than relying on the cached projectile's own damage + collider
    /// path. The visual is made damageless by STRIPPING its components, then its Transforms are
    /// managed directly.
    /// </summary>
    public class SpiritGuardiansController : MonoBehaviour
    {
        /// <summary>
        /// One live controller per caster. StartFor replaces an existing entry, and OnDestroy
        /// removes the entry only while it still points at itself.
        /// </summary>
        private static readonly Dictionary<Character, SpiritGuardiansController> s_active = new Dictionary<Character, SpiritGuardiansController>();

        /// <summary>
        /// Renderer diagnostic. Dumps, once per label, every ParticleSystem / TrailRenderer /
        /// LineRenderer on the visual together with its space settings.
        /// </summary>
        public static bool DumpTrailComponents = true;

        /// <summary>Logs a summary of the contact sweep, at most once per second.</summary>
        public static bool DamageReport = false;

        private readonly List<Transform> _guardians = new List<Transform>();
        private readonly Dictionary<Character, float> _nextHitTime = new Dictionary<Character, float>();
        private List<Character> _candidates = new List<Character>();

        private Character _caster;
        private float _baseAngleDeg;
        private float _endTime;
        private bool _finalePlayed;

        /// <summary>
        /// True = this instance only shows the guardians and plays the expiry burst, but NEVER
        /// applies damage or status.
        /// </summary>
        private bool _visualOnly;

        public static void StartFor(Character caster, bool visualOnly = false)
        {
            if (caster == null) return;
            // Destroy is deferred to the end of the frame, so the old ring's OnDestroy runs after
            // the new controller is registered below. The identity check in OnDestroy keeps that
            // late call from removing the new entry.
            if (s_active.TryGetValue(caster, out var existing) && existing != null)
                Destroy(existing.gameObject);
            // Also drops an entry whose controller was already destroyed. TryGetValue still
            // returns it, but it compares equal to null.
            s_active.Remove(caster);

            // The controller is not parented to the caster. PositionGuardians moves the orbs to
            // the caster's position every frame instead.
            var go = new GameObject("SpiritGuardians");
            var ctrl = go.AddComponent<SpiritGuardiansController>();
            ctrl._caster = caster;
            ctrl._visualOnly = visualOnly;
            s_active[caster] = ctrl;
            // Spawn may destroy this object if the prefab is missing. The registry entry is then
            // dropped by OnDestroy, since this is still the registered instance.
            ctrl.Spawn();
        }

        private void Spawn()
        {
            // 30 s matches SpiritGuardiansStatusEffect.Lifespan, so the ring and the buff end
            // together.
            _endTime = Time.time + SpiritGuardiansSkill.Duration;

            var prefab = SL_ShootProjectile.GetProjectilePrefab(SpiritGuardiansSkill.Visual);
            if (prefab == null)
            {
                Plugin.Log?.LogMessage("[SpiritGuardians] Projectile prefab '" + SpiritGuardiansSkill.Visual + "' not found in cache - cannot spawn guardians.");
                Destroy(gameObject);
                return;
            }

            // Five orbs, so the ring spacing is 360 / 5 = 72 degrees.
            int count = Mathf.Max(1, SpiritGuardiansSkill.ProjectileCount);
            for (int i = 0; i < count; i++)
            {
                // Parented to the controller, so destroying the controller removes every orb and
                // its companion with it.
                GameObject obj = UnityEngine.Object.Instantiate(prefab, transform);

                // Remove everything that makes it hurtful before it is activated.
                StripToVisual(obj);

                obj.transform.localScale = prefab.transform.localScale * SpiritGuardiansSkill.VisualScale;
                obj.SetActive(true);
                UseTrailSpace(obj);
                DumpTrails(obj, "guardian");

                // Restarts the copy's particle systems with looping on, so the orb keeps emitting
                // for the whole 30 s.
                ForcePlayLoopingVisuals(obj);

                AttachCompanion(obj.transform);

                _guardians.Add(obj.transform);
            }

            // Places the orbs before the first Update, so they are on the ring from the first
            // rendered frame rather than where they were instantiated.
            PositionGuardians();
            Plugin.Log?.LogMessage("[SpiritGuardians] Ring spawned for " + (_caster != null ? _caster.Name : "?")
                + " - visualOnly=" + _visualOnly + ", orbs=" + _guardians.Count
                + ", local=" + (_caster != null && _caster.IsPhotonPlayerLocal)
                + ", companion=" + SpiritGuardiansSkill.CompanionEnabled + "."
            );
        }

        /// <summary>
        /// Dumps, once per label, every renderer on the root that can draw a trail, with its
        /// space settings. Read-only: nothing is modified.
        /// </summary>
        private void DumpTrails(GameObject root, string label)
        {
            if (!DumpTrailComponents || root == null) return;
            // _dumped is static, so each label is dumped once per process, not once per ring.
            if (!_dumped.Add(label)) return;
            try
            {
                Plugin.Log?.LogMessage("[SpiritGuardians] TRAIL DUMP (" + label + ") for '" + root.name + "':");
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    var parts = new List<string>();
                    var ps = t.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        var main = ps.main;
                        parts.Add("ParticleSystem[space=" + main.simulationSpace + ", trailsEnabled=" + ps.trails.enabled + "]");
                    }
                    var trail = t.GetComponent<TrailRenderer>();
                    if (trail != null)
                        parts.Add("TrailRenderer[time=" + trail.time.ToString("0.##") + ", ALWAYS WORLD SPACE - cannot be rebased]");
                    var line = t.GetComponent<LineRenderer>();
                    if (line != null)
                        parts.Add("LineRenderer[useWorldSpace=" + line.useWorldSpace + "]");
                    if (parts.Count != 0)
                        Plugin.Log?.LogMessage("[SpiritGuardians]   " + t.name + "  {" + string.Join(", ", parts.ToArray()) + "}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[SpiritGuardians] Trail dump failed: " + ex.Message);
            }
        }

        private static readonly HashSet<string> _dumped = new HashSet<string>();

        /// <summary>
        /// The Transform used as custom simulation space for rebased particle systems.
        /// Created on first use.
        /// </summary>
        private Transform TrailSpace()
        {
            if (_trailSpace != null) return _trailSpace;
            var go = new GameObject("SpiritGuardiansTrailSpace");
            // Parented to the controller; PositionGuardians keeps it on the ring centre.
            go.transform.SetParent(transform, false);
            _trailSpace = go.transform;
            return _trailSpace;
        }

        private Transform _trailSpace;

        /// <summary>
        /// Adjusts the visual's particle trails according to the trail handling mode.
        /// In Stock mode nothing is changed.
        /// </summary>
        private void UseTrailSpace(GameObject root)
        {
            if (root == null) return;
            var mode = SpiritGuardiansSkill.TrailMode;
            if (mode == SpiritGuardiansSkill.TrailHandling.Stock) return;

            var target = TrailSpace();
            if (target == null) return;
            try
            {
                foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    var main = ps.main;
                    bool trailChanged = false;

                    if (ps.trails.enabled)
                    {
                        if (mode == SpiritGuardiansSkill.TrailHandling.NoTrails
                            || mode == SpiritGuardiansSkill.TrailHandling.RebaseNoTrails)
                        {
                            var trails = ps.trails;
                            trails.enabled = false;
                            trailChanged = true;
                        }
                        else if (mode == SpiritGuardiansSkill.TrailHandling.AttachTrails
                            || mode == SpiritGuardiansSkill.TrailHandling.RebaseAndAttach)
                        {
                            var trails = ps.trails;
                            trails.worldSpace = false; // parent frame: trail inherits the holder's motion
                            trailChanged = true;
                        }
                    }

                    // World systems are always rebased; local systems with trails only in the
                    // modes that also rebase trails.
                    if (mode == SpiritGuardiansSkill.TrailHandling.RebaseWorld
                        || mode == SpiritGuardiansSkill.TrailHandling.RebaseAll
                        || mode == SpiritGuardiansSkill.TrailHandling.RebaseAndAttach
                        || mode == SpiritGuardiansSkill.TrailHandling.RebaseNoTrails)
                    {
                        bool worldNow = main.simulationSpace == ParticleSystemSimulationSpace.World;
                        bool followTrails = main.simulationSpace == ParticleSystemSimulationSpace.Local
                            && ps.trails.enabled && (
                                mode == SpiritGuardiansSkill.TrailHandling.RebaseAll
                                || mode == SpiritGuardiansSkill.TrailHandling.RebaseAndAttach
                                || mode == SpiritGuardiansSkill.TrailHandling.RebaseNoTrails);
                        if (worldNow || followTrails)
                        {
                            main.simulationSpace = ParticleSystemSimulationSpace.Custom;
                            main.customSimulationSpace = target;
                            trailChanged = true;
                            // Without trails the particles are made denser and longer-lived.
                            if (mode == SpiritGuardiansSkill.TrailHandling.RebaseNoTrails)
                            {
                                var em = ps.emission;
                                em.rateOverTimeMultiplier *= SpiritGuardiansSkill.EmissionBoost;
                                em.rateOverDistanceMultiplier *= SpiritGuardiansSkill.EmissionBoost;
                                main.startLifetimeMultiplier *= SpiritGuardiansSkill.LifetimeBoost;
                            }
                        }
                    }

                    // Restart so already-emitted particles follow the new settings immediately.
                    if (trailChanged && ps.isPlaying) { ps.Clear(true); ps.Play(true); }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[SpiritGuardians] Could not rebase the trail: " + ex.Message);
            }
        }

        /// <summary>
        /// Attaches a cached companion projectile to a guardian so it orbits along with it.
        /// Purely cosmetic: the companion is stripped exactly like the guardian itself, then
        /// tinted and faded. Any failure here logs and carries on - a missing companion must
        /// never take the guardians down with it.
        /// </summary>
        private void AttachCompanion(Transform guardian)
        {
            if (guardian == null) return;
            try
            {
                var companionPrefab = SL_ShootProjectile.GetProjectilePrefab(SpiritGuardiansSkill.CompanionCharm);
                if (companionPrefab == null)
                {
                    // Warns once per controller. Each guardian after the first then returns here
                    // silently.
                    if (!_companionWarned)
                    {
                        _companionWarned = true;
                        Plugin.Log?.LogMessage("[SpiritGuardians] Companion projectile '" + SpiritGuardiansSkill.CompanionCharm + "' is not in the cache - the guardians orbit without it.");
                    }
                    return;
                }

                // Instantiated under the guardian so it inherits the orbit. The local resets below
                // pin it to the orb's centre.
                var charm = UnityEngine.Object.Instantiate(companionPrefab, guardian);
                StripToVisual(charm);
                charm.transform.localPosition = Vector3.zero;
                charm.transform.localRotation = Quaternion.identity;
                charm.transform.localScale = companionPrefab.transform.localScale * SpiritGuardiansSkill.CompanionScale;

                const string companionTint = SpiritGuardiansSkill.CompanionTintHex;
                if (!string.IsNullOrEmpty(companionTint))
                    ItemVisualCleanup.TintHierarchy(charm, ItemVisualCleanup.Hex(companionTint), "SpiritGuardians companion", false);
                ItemVisualCleanup.FadeHierarchy(charm, SpiritGuardiansSkill.CompanionOpacity, "SpiritGuardians companion");

                // Activated only after stripping, tinting and fading, so it never shows in its
                // stock state.
                charm.SetActive(true);
                UseTrailSpace(charm);
                DumpTrails(charm, "companion");
                ForcePlayLoopingVisuals(charm);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[SpiritGuardians] Could not attach the companion visual: " + ex.Message);
            }
        }

        private bool _companionWarned;

        private void Update()
        {
            // A dead or destroyed caster ends the ring at once; otherwise it runs to _endTime.
            // Cleanup destroys this object, so nothing below runs on that frame.
            if (_caster == null || !_caster.Alive || Time.time >= _endTime)
            {
                Cleanup();
                return;
            }

            // Detonate the visuals just before the stat buff is about to expire.
            if (!_finalePlayed && Time.time >= _endTime - SpiritGuardiansSkill.ExpiryVFXLeadTime)
            {
                _finalePlayed = true;
                PlayExpiryVFX();
            }

            // 60 degrees per second gives one full turn every 6 seconds. Scaling by deltaTime
            // keeps the speed independent of frame rate.
            _baseAngleDeg -= SpiritGuardiansSkill.AngularSpeedDegPerSec * Time.deltaTime;
            PositionGuardians();
            // Visual-only rings still orbit and play the finale, but skip contact damage.
            if (!_visualOnly) DamageTouchedEnemies();
        }

        private void PositionGuardians()
        {
            // Orbs follow the caster's live position, including its height. Their rotation is left
            // as instantiated.
            if (_caster == null) return;
            var center = _caster.transform.position;

            // Keep the trail space on the ring centre.
            if (_trailSpace != null)
            {
                _trailSpace.position = center;
                _trailSpace.rotation = Quaternion.identity;
            }

            int n = _guardians.Count;
            // Even spacing: with 5 orbs, step = 72 degrees. Max guards the division when the list
            // is empty.
            float step = 360f / Mathf.Max(1, n);
            for (int i = 0; i < n; i++)
            {
                if (_guardians[i] == null) continue;
                float a = (_baseAngleDeg + i * step) * Mathf.Deg2Rad;
                // Radius 2.5 on the ground plane. Example: base angle 0 and i = 1 give 72°, an
                // offset of about (0.77, 0, 2.38).
                var off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * SpiritGuardiansSkill.Radius;
                var pos = center + off;
                // Orbs float 0.75 above the caster's pivot.
                pos.y += SpiritGuardiansSkill.GroundHeight;
                _guardians[i].position = pos;
            }
        }

        private void DamageTouchedEnemies()
        {
            // Gather candidates once around the caster with a generous radius.
            const float gatherRadius = 5.25f;
            // 5.25 covers the orbit radius 2.5 plus the contact radius 1.75 (4.25), with 1 of
            // slack, so any enemy an orb can reach is among the candidates.
            CharacterManager.Instance.FindCharactersInRange(_caster.transform.position, gatherRadius, ref _candidates);

            const float contactRadius = SpiritGuardiansSkill.ContactRadius;
            // The squared radius (3.0625) is compared against the squared distance, avoiding a
            // square root per orb.
            float range2 = contactRadius * contactRadius;

            int dbgHostile = 0, dbgCooldown = 0, dbgHit = 0;
            bool report = DamageReport && Time.time >= _nextReport && _candidates.Count > 0;

            foreach (var enemy in _candidates)
            {
                if (!CombatTargeting.IsValidHostileTarget(_caster, enemy)) continue;
                dbgHostile++;

                // Per-enemy cooldown: each enemy takes at most one hit per second, however many
                // orbs touch it. Entries are kept for the controller's whole life.
                if (_nextHitTime.TryGetValue(enemy, out var nextT) && Time.time < nextT) { dbgCooldown++; continue; }

                // Judge contact by the orb positions on the ground plane.
                var ePos = enemy.CenterPosition;
                Vector3 hitFrom = Vector3.zero; bool touched = false;
                for (int i = 0; i < _guardians.Count; i++)
                {
                    if (_guardians[i] == null) continue;
                    var gp = _guardians[i].position;
                    float dx = ePos.x - gp.x;
                    float dz = ePos.z - gp.z;
                    // The first touching orb in list order is the hit source, not necessarily the
                    // nearest one.
                    if (dx * dx + dz * dz <= range2) { touched = true; hitFrom = gp; break; }
                }
                if (!touched) continue;
                dbgHit++;

                ApplyHit(enemy, hitFrom);
                // The cooldown is set even if ReceiveHit threw, because ApplyHit catches its own
                // errors.
                _nextHitTime[enemy] = Time.time + SpiritGuardiansSkill.HitCooldownPerEnemy;
                if (report)
                {
                    _nextReport = Time.time + 1f; // log at most once per second
                    Plugin.Log?.LogMessage("[SpiritGuardians] sweep: " + _candidates.Count + " in range, " +
                        dbgHostile + " hostile, " + dbgCooldown + " on cooldown, " + dbgHit + " hit this frame. " +
                        "contactRadius=" + contactRadius + ", orbs=" + _guardians.Count + ".");
                }
            }
        }

        private float _nextReport;

        private void ApplyHit(Character enemy, Vector3 fromPos)
        {
            try
            {
                // 5 electric damage per hit. With the 1 s cooldown, that is at most 5 per second
                // per enemy.
                var dl = new DamageList(DamageType.Types.Electric, SpiritGuardiansSkill.Damage);
                Vector3 dir = (enemy.CenterPosition - fromPos).normalized;
                // normalized returns zero when the enemy centre coincides with the orb. The push
                // then falls back to straight behind the enemy's facing.
                if (dir == Vector3.zero) dir = enemy.transform.forward * -1f;

                // Must be a nonzero knockback force, otherwise the hit produces no impulse.
                enemy.ReceiveHit((UnityEngine.Object)null, dl, dir, enemy.CenterPosition, 45f, 1f, _caster, SpiritGuardiansSkill.Knockback, true);
            }
            catch (Exception e) { Plugin.Log?.LogMessage("[SpiritGuardians] ReceiveHit error: " + e.Message); }

            // Runs even if ReceiveHit threw, so damage and Cripple fail independently.
            var mngr = enemy.StatusEffectMngr;
            var cripple = ResolveCripple();
            if (mngr != null && cripple != null)
            {
                // Rate-limited diagnostic of the Cripple buildup, at most once per 2s.
                if (Time.time >= _nextCrippleLog)
                {
                    _nextCrippleLog = Time.time + 2f;
                    bool statusImmune = enemy.Stats != null && enemy.Stats.HasStatusImmunity(cripple.InheritedTags);
                    Plugin.Log?.LogMessage("[SpiritGuardians] Cripple +" + SpiritGuardiansSkill.CrippleBuildup
                        + " -> " + enemy.Name
                        + " | id='" + cripple.IdentifierName + "'"
                        + " local=" + enemy.IsPhotonPlayerLocal
                        + " alive=" + enemy.Alive
                        + " countering=" + enemy.Countering
                        + " questImmune=" + enemy.QuestStatusImmunity
                        + " statusImmune=" + statusImmune);
                }

                // 20 buildup per hit, so at most 20 per second per enemy.
                try { mngr.AddStatusEffectBuildUp(cripple, SpiritGuardiansSkill.CrippleBuildup, _caster); }
                catch (Exception e) { Plugin.Log?.LogMessage("[SpiritGuardians] Cripple buildup error: " + e.Message); }
            }

            // Plays on every hit, whether or not the damage or the buildup went through.
            CoopVFX.PlayOnCenter(SpiritGuardiansSkill.ImpactVFX, enemy, null, 6f);
        }

        private float _nextCrippleLog;

        private static StatusEffect s_cripple;
        private static bool s_crippleResolved;

        /// <summary>
        /// Finds the game's Cripple StatusEffect. Resolved lazily and cached. Failure is soft:
        /// the guardian just won't Cripple rather than break.
        /// </summary>
        private static StatusEffect ResolveCripple()
        {
            if (s_crippleResolved) return s_cripple;
            // Set before the search, so a failed lookup is never retried and every later hit skips
            // the Cripple.
            s_crippleResolved = true;

            foreach (var se in Resources.FindObjectsOfTypeAll<StatusEffect>())
            {
                if (se == null) continue;
                string id = se.IdentifierName ?? "";
                string name = se.name ?? "";
                // The first loaded StatusEffect whose identifier or asset name contains "Cripple",
                // case-insensitively, wins. Iteration order decides among several matches.
                if (id.Equals(SpiritGuardiansSkill.CrippleIdentifier, StringComparison.OrdinalIgnoreCase)
                    || id.IndexOf(SpiritGuardiansSkill.CrippleIdentifier, StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf(SpiritGuardiansSkill.CrippleIdentifier, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s_cripple = se;
                    break;
                }
            }

            Plugin.Log?.LogMessage(s_cripple != null
                ? "[SpiritGuardians] Cripple status resolved: IdentifierName='" + s_cripple.IdentifierName + "'."
                : "[SpiritGuardians] Cripple status NOT found among loaded StatusEffects - buildup cannot apply.");
            return s_cripple;
        }

        /// <summary>
        /// Plays a burst at each guardian at the end of the buff.
        /// Visual only: no damage or status is applied here.
        /// </summary>
        private void PlayExpiryVFX()
        {
            const string vfxName = SpiritGuardiansSkill.ExpiryVFX;

            for (int i = 0; i < _guardians.Count; i++)
            {
                if (_guardians[i] == null) continue;
                // Slightly below the orb.
                Vector3 pos = _guardians[i].position;
                // 0.6 below an orb at 0.75 puts the burst 0.15 above the caster's pivot height.
                pos.y -= SpiritGuardiansSkill.ExpiryVFXHeightDrop;

                // Plays at 29 s. The orbs themselves stay until Cleanup at 30 s.
                Champions_of_Elatt.Paladin.VFXPlayer.Play(vfxName, pos, null, 6f);
            }
        }

        private void Cleanup()
        {
            if (_caster != null) s_active.Remove(_caster);
            Destroy(gameObject);
        }

        // ----- damageless-visual plumbing -----

        private static bool s_loggedParticles = false;

        /// <summary>
        /// Removes every component that makes a spawned projectile object damaging or
        /// physics-interacting, leaving the visual for this controller to carry.
        /// </summary>
        private static void StripToVisual(GameObject instance)
        {
            // The true argument includes inactive children, which the prefab may hold switched
            // off.
            foreach (var p in instance.GetComponentsInChildren<Projectile>(true))
                UnityEngine.Object.DestroyImmediate(p);
            foreach (var col in instance.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            foreach (var rb in instance.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);

            // The nested "ExplosionFX" child is removed outright.
            var explosionFX = instance.transform.Find("ExplosionFX");
            // Destroys the whole child object, together with any particles on it.
            if (explosionFX != null) UnityEngine.Object.Destroy(explosionFX.gameObject);
        }

        /// <summary>
        /// Activates every child and (re)starts every particle system on the object with
        /// looping forced on; emitters matched by ShouldDisableEmitter are stopped instead.
        /// </summary>
        private static void ForcePlayLoopingVisuals(GameObject root)
        {
            // Also switches on children the prefab keeps inactive, so every emitter is live.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.SetActive(true);

            var systems = root.GetComponentsInChildren<ParticleSystem>(true);

            // Diagnostic: dump each emitter's base colour once.
            if (!s_loggedParticles)
            {
                // The flag is static, so only the first object processed in the process is dumped.
                s_loggedParticles = true;
                foreach (var ps in systems)
                    Plugin.Log?.LogMessage("[SpiritGuardians] emitter '" + ps.name + "' color=" + DescribeColor(ps));
            }

            foreach (var ps in systems)
            {
                // Emitters that are disabled by name or by their magenta colour.
                if (ShouldDisableEmitter(ps))
                {
                    var emission = ps.emission;
                    emission.enabled = false;
                    // Clears already-emitted particles too, so a disabled emitter leaves nothing
                    // on screen.
                    ps.Clear(true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    continue;
                }

                var main = ps.main;
                // Forced looping lets one-shot emitters keep emitting for the ring's lifetime.
                main.loop = true;
                // Clear before Play restarts each system from empty rather than resuming
                // mid-cycle.
                ps.Clear(true);
                ps.Play(true);
            }
        }

        /// <summary>
        /// True when this emitter should never run. Matches the name first, then keeps
        /// a colour backstop for emitters whose colour evaluation succeeds.
        /// </summary>
        private static bool ShouldDisableEmitter(ParticleSystem ps)
        {
            // A case-insensitive substring match. Empty entries are skipped, since IndexOf of an
            // empty string matches every name.
            foreach (var needle in SpiritGuardiansSkill.DisableParticleNames)
                if (!string.IsNullOrEmpty(needle)
                    && ps.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

            // Gradient and curve modes give no single colour, so only the name can disable them.
            if (!TryGetConstantColor(ps, out var c)) return false;
            // Magenta test: strong red and blue, weak green. Example: (0.8, 0.2, 0.9) is disabled;
            // (0.8, 0.5, 0.9) is not.
            return c.r > 0.35f && c.b > 0.35f && c.g < 0.35f;
        }

        /// <summary>
        /// Reads an emitter's base color: the fixed value when there is one, or a straight
        /// average of the two colours when the start colour is random between two.
        /// </summary>
        private static bool TryGetConstantColor(ParticleSystem ps, out Color c)
        {
            var startColor = ps.main.startColor;
            switch (startColor.mode)
            {
                case ParticleSystemGradientMode.Color:
                    c = startColor.color;
                    return true;
                case ParticleSystemGradientMode.TwoColors:
                    // Midpoint of the two colours. Example: red (1,0,0) and blue (0,0,1) give
                    // (0.5, 0, 0.5), which the magenta test then disables.
                    c = Color.Lerp(startColor.colorMin, startColor.colorMax, 0.5f);
                    return true;
                default:
                    // Placeholder only; callers treat false as "no colour".
                    c = Color.white;
                    return false;
            }
        }

        /// <summary>Human-readable form for the diagnostic dump - gradients have no single colour to report.</summary>
        private static string DescribeColor(ParticleSystem ps)
        {
            if (!TryGetConstantColor(ps, out var c)) return "gradient";
            return "rgb(" + c.r.ToString("0.00") + "," + c.g.ToString("0.00") + "," + c.b.ToString("0.00") + ")";
        }

        /// <summary>
        /// Unregisters this instance if it is still the active one for its caster.
        /// </summary>
        private void OnDestroy()
        {
            // A replaced ring is destroyed after its successor registers, so this check keeps the
            // successor's entry in place.
            if (_caster != null && s_active.TryGetValue(_caster, out var current) && current == this)
                s_active.Remove(_caster);
        }
    }
}
