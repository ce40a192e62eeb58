/*
 * Plays the Divine Smite visuals. ActivateLocally copies the static Sequence, adds the shrapnel
 * blast in its fire or holy form and extra beats for each upgrade the caster knows, then hands the
 * list to a coroutine. PlaySequence sorts the beats by delay and waits between them. PlayEntry
 * resolves each name first as a VFX prefab, then as a blast prefab. Both spawn paths instantiate
 * the prefab, optionally whiten, tint and pin it, force every part to play, hide named parts and
 * schedule its destruction. The static _dumped set is the only state shared across casts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    // Visual layer of Divine Smite: a timed sequence of VFX and blast
    // prefabs played around the caster, with extra beats for the
    // upgraded versions of the skill.
    public class DivineSmiteVFXEffect : Effect
    {
        /// <summary>
        /// OnPlayer spawns at the caster's position. InFront adds a forward offset, and PlayEntry
        /// also pins that instance to the world.
        /// </summary>
        public enum Pos { OnPlayer, InFront }

        /// <summary>
        /// One beat of the effect. Name must match a member of SL_PlayVFX.VFXPrefabs or
        /// SL_ShootBlast.BlastPrefabs exactly, or PlayEntry only logs it.
        /// </summary>
        public class Entry
        {
            public string Name;
            /// <summary>Seconds into the cast this beat plays.</summary>
            public float Delay;
            public Pos Where;
            /// <summary>Null plays the prefab's own colours; a value tints
            /// every material in the hierarchy.</summary>
            public Color? Tint;
            /// <summary>Forward offset along caster.transform.forward; null
            /// means FrontDistance.</summary>
            public float? Distance;
            /// <summary>
            /// Added to the world y of the spawn point after any forward offset.
            /// </summary>
            public float Height;
            /// <summary>Rotate the prefab to face the caster's forward.</summary>
            public bool FaceCaster;
            /// <summary>Destroy window in seconds; null is CleanupAfter.</summary>
            public float? Lifetime;
            /// <summary>Switch every particle emission and renderer on
            /// before playing.</summary>
            public bool ForceEmission;
            /// <summary>Attach a VFXDiagnostic labelled with Name.</summary>
            public bool Diagnose;
            /// <summary>Named hierarchy children filtered out after
            /// instantiation.</summary>
            public string[] HideParts;
            /// <summary>Recolour every texture white before tinting.</summary>
            public bool Whiten;

            /// <summary>
            /// Optional arguments default to no tint, FrontDistance, no facing, zero height and the
            /// CleanupAfter lifetime. They also default to no forced emission, diagnostic, hidden
            /// parts or whitening.
            /// </summary>
            public Entry(string name, float delay, Pos where,
                Color? tint = null, float? distance = null,
                bool faceCaster = false, float height = 0f,
                float? lifetime = null, bool forceEmission = false,
                bool diagnose = false, string[] hideParts = null,
                bool whiten = false)
            {
                Name = name;
                Delay = delay;
                Where = where;
                Tint = tint;
                Distance = distance;
                FaceCaster = faceCaster;
                Height = height;
                Lifetime = lifetime;
                ForceEmission = forceEmission;
                Diagnose = diagnose;
                HideParts = hideParts;
                Whiten = whiten;
            }
        }

        private static readonly Color LightGold = ItemVisualCleanup.Hex("ffdd99");

        private static readonly Color PaleGold = ItemVisualCleanup.Hex("fff0d9");

        public static readonly Color WhiteGold = ItemVisualCleanup.Hex("fff8ec");

        private static readonly Color ShrapnelWhite = ItemVisualCleanup.Hex("fdfdff");

        /// <summary>Child parts of the shrapnel blast that are hidden.</summary>
        private static readonly string[] ShrapnelSmoke = { "smoke", "cloud", "dust" };

        /// <summary>
        /// Shared time of the final blast cluster. Several Sequence beats, both shrapnel entries
        /// and the upgrade beats use it, so changing it moves the whole climax together.
        /// </summary>
        public const float BlastClusterDelay = 1.05f;
        public const float RunicBladeLead = 0.2f;
        /// <summary>
        /// The runic blade leads the cluster: 1.05 - 0.2 = 0.85 seconds into the cast.
        /// </summary>
        public const float RunicBladeDelay = BlastClusterDelay - RunicBladeLead;

        /// <summary>
        /// Base beats for every cast. Order here only breaks ties, because PlaySequence sorts by
        /// Delay with a stable sort. VFXJuggernaut repeats five times, at 0.2 second steps from 0
        /// to 0.8.
        /// </summary>
        public static readonly Entry[] Sequence =
        {
            new Entry("VFXSniperShot", 0f, Pos.OnPlayer),
            new Entry("VFXFinisherBlow", 0f, Pos.OnPlayer),
            new Entry("VFXCounter", 0.65f, Pos.OnPlayer),
            new Entry("VFXJuggernaut", 0f, Pos.OnPlayer),
            new Entry("VFXJuggernaut", 0.2f, Pos.OnPlayer),
            new Entry("VFXJuggernaut", 0.4f, Pos.OnPlayer),
            new Entry("VFXJuggernaut", 0.6f, Pos.OnPlayer),
            new Entry("VFXJuggernaut", 0.8f, Pos.OnPlayer),
            new Entry("VFXRunicBlade", RunicBladeDelay, Pos.OnPlayer,
                      tint: WhiteGold, forceEmission: true),
            new Entry("TormentBlast", 0.95f, Pos.InFront),
            new Entry("GrenadeSparkBlast", BlastClusterDelay, Pos.InFront),
            new Entry("VFXBoonBolt", BlastClusterDelay, Pos.InFront),
            new Entry("NewGhostOneHandedWill_v_VFXDeathGhost", BlastClusterDelay, Pos.InFront)
        };

        /// <summary>
        /// Holy shrapnel is whitened and then tinted, lives 4 seconds and has its smoke, cloud and
        /// dust children hidden.
        /// </summary>
        private static readonly Entry ShrapnelHoly =
            new Entry("GrenadeShrapnelBlast", BlastClusterDelay, Pos.InFront,
                      tint: ShrapnelWhite, lifetime: 4f,
                      hideParts: ShrapnelSmoke, whiten: true);

        /// <summary>
        /// Fire shrapnel uses the same prefab with its own colours and no whitening.
        /// ActivateLocally adds exactly one of the two shrapnel entries per cast.
        /// </summary>
        private static readonly Entry ShrapnelFire =
            new Entry("GrenadeShrapnelBlast", BlastClusterDelay, Pos.InFront,
                      lifetime: 4f, hideParts: ShrapnelSmoke);

        public const float FrontDistance = 1.9f;
        private const float CleanupAfter = 3f;
        public const float SearingBlastElevation = 0f;
        public const float SearingBlastLifespan = 4f;

        /// <summary>
        /// Names of the beats ActivateLocally adds for the upgrades, listed so AllNames can yield
        /// them. A new conditional beat needs its name added here as well.
        /// </summary>
        private static readonly string[] ConditionalNames =
        {
            "VFXBoonFire", "FireLinger", "VFXAnkleBlow",
            "InstrumentReverbBlast", "TorcrabJump"
        };

        /// <summary>
        /// Prefab names whose material colours have already been logged, kept for the life of the
        /// process across all casts.
        /// </summary>
        private static readonly HashSet<string> _dumped =
            new HashSet<string>();

        /// <summary>Every prefab name this effect may play: the sequence,
        /// the shrapnel blast and the conditional entries.</summary>
        public static IEnumerable<string> AllNames()
        {
            // Names are yielded as they stand, duplicates included, so VFXJuggernaut appears five
            // times.
            for (int i = 0; i < Sequence.Length; i++) yield return Sequence[i].Name;
            // ShrapnelFire shares this prefab name, so one yield covers both shrapnel variants.
            yield return ShrapnelHoly.Name;
            for (int i = 0; i < ConditionalNames.Length; i++)
                yield return ConditionalNames[i];
        }

        /// <summary>Prefab names whose textures are whitened.</summary>
        public static IEnumerable<string> WhitenedNames()
        {
            yield return ShrapnelHoly.Name;
        }

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            // Nothing plays without a caster, because every position and rotation comes from its
            // transform.
            if (caster == null) return;

            // Copies Sequence so the per-cast additions never change the shared static array.
            var list = new List<Entry>(Sequence);
            bool fire = HasSearingSmite(caster);
            list.Add(fire ? ShrapnelFire : ShrapnelHoly);
            // The fire and wrathful checks are independent. A caster with both upgrades gets 13
            // base beats, one shrapnel, three fire and two wrathful beats, 19 in all.
            if (fire)
            {
                list.AddRange(new[]
                {
                    new Entry("VFXBoonFire", BlastClusterDelay, Pos.InFront),
                    new Entry("FireLinger", BlastClusterDelay, Pos.InFront,
                              lifetime: 0.5f),
                    new Entry("VFXAnkleBlow", 0.0f, Pos.OnPlayer)
                });
            }
            if (HasWrathfulSmite(caster))
            {
                list.AddRange(new[]
                {
                    new Entry("InstrumentReverbBlast", BlastClusterDelay, Pos.InFront),
                    new Entry("TorcrabJump", BlastClusterDelay, Pos.InFront)
                });
            }

            // Runs as a coroutine on this effect, so every beat after the first waits across real
            // frames.
            StartCoroutine(PlaySequence(caster, list.ToArray()));
        }

        private IEnumerator PlaySequence(Character caster, Entry[] sequence)
        {
            // OrderBy is stable, so beats with equal delay keep their list order and play in the
            // same frame.
            var ordered = sequence.OrderBy(e => e.Delay).ToArray();
            float spent = 0f;
            foreach (var entry in ordered)
            {
                // Waits only the gap since the last beat. For beats at 0.85 and then 0.95 seconds,
                // it waits 0.85 and then 0.1 more; equal delays skip the wait entirely.
                if (entry.Delay > spent)
                {
                    yield return new WaitForSeconds(entry.Delay - spent);
                    spent = entry.Delay;
                }
                // Checked after each wait, because the caster can be destroyed during a delay. A
                // destroyed Unity object compares equal to null.
                if (caster == null) yield break;
                long start = Perf.Start();
                PlayEntry(entry, caster);
                // Timing is reported only when Perf.Start returned a non-zero value.
                if (start != 0) Perf.Stop("DivineSmite:" + entry.Name, start);
            }
        }

        private static Vector3 GetPosition(Character c, Entry e)
        {
            Vector3 pos = c.transform.position;
            if (e.Where == Pos.InFront)
                pos += c.transform.forward * e.Distance.GetValueOrDefault(FrontDistance);
            pos.y += e.Height;
            return pos;
        }

        private static void PlayEntry(Entry entry, Character caster)
        {
            Vector3 pos = GetPosition(caster, entry);
            // Only InFront beats are pinned, so OnPlayer beats keep whatever follow components
            // their prefab carries.
            bool pin = entry.Where == Pos.InFront;
            Quaternion rot = entry.FaceCaster
                ? Quaternion.LookRotation(caster.transform.forward, Vector3.up)
                : Quaternion.identity;
            float life = entry.Lifetime.GetValueOrDefault(CleanupAfter);

            // The VFX enum is tried first, so a name present in both enums always plays as a VFX.
            if (Enum.TryParse(entry.Name, out SL_PlayVFX.VFXPrefabs vfx))
                PlayVFX(vfx, pos, rot, caster, entry.Tint, pin, entry.Name, life,
                        entry.ForceEmission, entry.Diagnose, entry.HideParts,
                        entry.Whiten);
            else if (Enum.TryParse(entry.Name, out SL_ShootBlast.BlastPrefabs blast))
                PlayBlast(blast, pos, rot, caster, entry.Tint, pin, entry.Name, life,
                          entry.ForceEmission, entry.Diagnose, entry.HideParts,
                          entry.Whiten);
            else
                Plugin.Log?.LogMessage($"[DivineSmite VFX] Name not found in VFX or Blast cache: {entry.Name}");
        }

        // Tints the whole hierarchy; the material colours of each prefab
        // are logged once, the first time it is tinted.
        private static void ApplyTint(GameObject instance, Color? tint, string name)
        {
            if (!tint.HasValue) return;
            // HashSet.Add returns false for a name already seen. Colours are therefore logged once
            // per prefab name, whatever tint is used later.
            if (_dumped.Add(name))
                ItemVisualCleanup.LogMaterialColors(instance, name);
            ItemVisualCleanup.TintHierarchy(instance, tint.Value, null, false);
        }

        /// <summary>Removes the components that make a prefab follow a
        /// character, so it stays where it was spawned.</summary>
        private static void PinToWorld(GameObject instance)
        {
            // DestroyImmediate removes the components at once, before the play calls that follow
            // in the same frame.
            foreach (var c in instance.GetComponentsInChildren<VFXPositionOnChar>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in instance.GetComponentsInChildren<VFXFollowCharBone>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in instance.GetComponentsInChildren<VFXParticlesOnVisuals>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in instance.GetComponentsInChildren<VFXParticlesOnTransform>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in instance.GetComponentsInChildren<VFXParticlesOnRenderer>(true))
                UnityEngine.Object.DestroyImmediate(c);
        }

        private static void PlayVFX(SL_PlayVFX.VFXPrefabs prefab, Vector3 pos,
            Quaternion rot, Character caster, Color? tint, bool pin, string name,
            float lifetime, bool forceEmission = false, bool diagnose = false,
            string[] hideParts = null, bool whiten = false)
        {
            try
            {
                GameObject vfxAsset = SL_PlayVFX.GetVfxSystem(prefab);
                if (vfxAsset == null)
                {
                    Plugin.Log?.LogMessage($"[DivineSmite VFX] Not in VFX cache: {prefab}");
                    return; // not cached yet - safe no-op
                }
                GameObject instance = UnityEngine.Object.Instantiate(
                    vfxAsset, pos, rot);
                instance.SetActive(true);
                // Whitening comes before tinting, so the tint is applied over white textures
                // rather than the prefab's own.
                if (whiten) ItemVisualCleanup.WhitenTextures(instance, name);
                ApplyTint(instance, tint, name);
                if (pin) PinToWorld(instance);
                // The root VFXSystem is played here, and ForcePlayVisuals then plays every
                // VFXSystem in the hierarchy, the root's included.
                var system = instance.GetComponent<VFXSystem>();
                if (system != null)
                    system.Play(caster, null);
                ForcePlayVisuals(instance, caster, forceEmission);
                // Runs after ForcePlayVisuals, which switches every child in the hierarchy on.
                VFXPlayer.FilterParts(instance, hideParts, false, name);
                if (diagnose) instance.AddComponent<VFXDiagnostic>().Label = name;
                // Destruction is scheduled for every successful spawn: 3 seconds by default, 4 for
                // shrapnel and 0.5 for FireLinger.
                UnityEngine.Object.Destroy(instance, lifetime);
            }
            catch (Exception e)
            {
                // Only the message is logged. One failing prefab therefore leaves the coroutine
                // free to play the later beats.
                Plugin.Log?.LogMessage($"[DivineSmite VFX] Error playing {prefab}: {e.Message}");
            }
        }

        private static void PlayBlast(SL_ShootBlast.BlastPrefabs prefab, Vector3 pos,
            Quaternion rot, Character caster, Color? tint, bool pin, string name,
            float lifetime, bool forceEmission = false, bool diagnose = false,
            string[] hideParts = null, bool whiten = false)
        {
            try
            {
                // Same pipeline as PlayVFX, except that no root VFXSystem is played directly. Any
                // VFXSystem inside the blast still starts through ForcePlayVisuals.
                GameObject blastAsset = SL_ShootBlast.GetBlastPrefab(prefab);
                if (blastAsset == null)
                {
                    Plugin.Log?.LogMessage($"[DivineSmite VFX] Not in blast cache: {prefab}");
                    return; // not cached yet - safe no-op
                }
                GameObject instance = UnityEngine.Object.Instantiate(
                    blastAsset, pos, rot);
                instance.SetActive(true);
                if (whiten) ItemVisualCleanup.WhitenTextures(instance, name);
                ApplyTint(instance, tint, name);
                if (pin) PinToWorld(instance);
                ForcePlayVisuals(instance, caster, forceEmission);
                VFXPlayer.FilterParts(instance, hideParts, false, name);
                if (diagnose) instance.AddComponent<VFXDiagnostic>().Label = name;
                UnityEngine.Object.Destroy(instance, lifetime);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[DivineSmite VFX] Error playing {prefab}: {e.Message}");
            }
        }

        /// <summary>Activates every child, restarts every particle system
        /// (optionally forcing emission and renderers on), plays every
        /// VFXSystem for the player and starts every idle AudioSource.</summary>
        private static void ForcePlayVisuals(GameObject root, Character player,
            bool forceEmission = false)
        {
            // Includes inactive objects and the root itself, so disabled children are switched on
            // before their particles restart.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.SetActive(true);

            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (forceEmission)
                {
                    // The emission module is a handle onto the system, so setting enabled here
                    // changes the particle system itself.
                    var em = ps.emission;
                    em.enabled = true;
                    var r = ps.GetComponent<ParticleSystemRenderer>();
                    if (r != null) r.enabled = true;
                }
                // Clear then Play, both with children, restarts systems that began playing on
                // instantiation, so each one starts from zero particles.
                ps.Clear(true);
                ps.Play(true);
            }

            foreach (var v in root.GetComponentsInChildren<VFXSystem>(true))
            {
                // Each call has its own try, so one failing component does not stop the others
                // from playing.
                try
                {
                    if (player != null)
                        v.Play(player, null);
                }
                catch { }
            }

            foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
            {
                try
                {
                    // Sources that are already playing are left alone, so their sound is not
                    // restarted.
                    if (!a.isPlaying) a.Play();
                }
                catch { }
            }
        }

        /// <summary>Whether the caster knows the fire upgrade of the skill.</summary>
        private static bool HasSearingSmite(Character caster)
        {
            if (caster == null) return false;
            // Delegates to SafeHasSkillKnowledge with the Searing Smite passive's ID.
            // HasWrathfulSmite below does the same with the Wrathful Smite ID.
            return TinyHelper.SkillRequirements.SafeHasSkillKnowledge(
                caster, SearingSmitePassive.SearingSmiteID);
        }

        /// <summary>Whether the caster knows the final upgrade of the skill.</summary>
        private static bool HasWrathfulSmite(Character caster)
        {
            if (caster == null) return false;
            return TinyHelper.SkillRequirements.SafeHasSkillKnowledge(
                caster, WrathfulSmitePassive.WrathfulSmiteID);
        }
    }
}
