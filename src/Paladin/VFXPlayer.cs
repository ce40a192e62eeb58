/*
 * Spawns visual effects by name at a world position, optionally following a character, then tints,
 * fades, trims and schedules them for destruction. Play tries four sources in order: the
 * SideLoader VFX enum, the SideLoader blast enum, loaded Blast or VFXSystem objects matched by
 * normalized name, and a status effect's FX prefab. Every successful path instantiates a copy,
 * adjusts it, restarts its particles and destroys it after cleanupAfter seconds. Static caches of
 * resolved prefabs, known misses and once-per-name log dumps persist for the process, and misses
 * are forgotten when the active scene name changes. A second class picks the nearest hostile for a
 * targeting effect and marks it with a status and three effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public static class VFXPlayer
    {
        /// <summary>
        /// Fade for the next instance only: Play writes it and ApplyTint consumes it, then resets
        /// it to 1, so the value never carries into a later instance that reaches ApplyTint.
        /// </summary>
        private static float s_fade = 1f;
        /// <summary>
        /// Effect names whose material colors were already logged, so the pre-tint dump happens
        /// once per name.
        /// </summary>
        private static readonly HashSet<string> s_dumpedMaterials = new HashSet<string>();
        /// <summary>
        /// Plain data record for one effect request; the shorter constructors leave Height at 0 and
        /// Tint at null.
        /// </summary>
        public class Entry
        {
            public string Name;
            public float Delay;
            public Pos Where;
            public float Height;
            public Color? Tint;

            public Entry(string name, float delay, Pos where) { Name = name; Delay = delay; Where = where; }
            public Entry(string name, float delay, Pos where, float height) { Name = name; Delay = delay; Where = where; Height = height; }
            public Entry(string name, float delay, Pos where, float height, Color? tint) { Name = name; Delay = delay; Where = where; Height = height; Tint = tint; }
        }
        /// <summary>
        /// OnPlayer uses the character's position; InFront pushes it along the character's forward
        /// vector.
        /// </summary>
        public enum Pos { OnPlayer, InFront }

        /// <summary>
        /// Example: a character at (0,0,0) facing +Z with InFront, frontDistance 2 and height 1
        /// gives (0,1,2); OnPlayer ignores frontDistance. A null character yields Vector3.zero.
        /// </summary>
        public static Vector3 ResolvePos(Character c, Pos p, float frontDistance, float height = 0f)
        {
            if (c == null) return Vector3.zero;
            Vector3 pos = c.transform.position;
            if (p == Pos.InFront)
                pos += c.transform.forward * frontDistance;
            pos.y += height;
            return pos;
        }
        /// <summary>
        /// Prefabs found by name, keyed by NormalizeName output; the default comparer is used, so
        /// normalization is what makes lookups case-insensitive.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_rawCache =
            new Dictionary<string, GameObject>();

        /// <summary>
        /// Normalized names that ResolveBatch should look for on its next scan; Register and
        /// ResolveRawPrefab add to it.
        /// </summary>
        private static readonly HashSet<string> s_registry = new HashSet<string>();

        /// <summary>
        /// Registered names a scan failed to find; they are skipped until the scene name changes so
        /// each miss does not trigger a full object scan.
        /// </summary>
        private static readonly HashSet<string> s_misses = new HashSet<string>();

        /// <summary>
        /// Effects matched here get world-space particles switched to local space and, on the blast
        /// path, their Blast components shot along the spawn rotation. Matching is case-insensitive
        /// against the enum name or the caller's raw name.
        /// </summary>
        public static readonly HashSet<string> WorldSpaceEffectsToSteer =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EliteImmaculateLaser",
                "EliteSupremeShellSpecialLaser",
                "GongStrikeWind"
            };

        /// <summary>
        /// Effects whose sound components are stripped right after instantiation.
        /// </summary>
        public static readonly HashSet<string> SilentEffects =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "GongStrikeWind"
            };

        /// <summary>
        /// Effect names whose child hierarchy was already logged by FilterParts.
        /// </summary>
        private static readonly HashSet<string> s_dumpedParts = new HashSet<string>();

        /// <summary>
        /// Name fragments hidden on every spawn of the keyed effect, merged with whatever the
        /// caller passes in hideParts.
        /// </summary>
        public static readonly Dictionary<string, string[]> StandingHides =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "VFXCageBossMultiStrikeWind",
                    new[] { "smoke", "cloud", "dust", "fog" }
                }
            };

        /// <summary>
        /// Each fallback is reached only when the earlier source fails to match. Once a name parses
        /// as a VFX or blast enum value, that branch handles it and returns even if the cache has
        /// no prefab, so later sources are not tried.
        /// </summary>
        public static void Play(string name, Vector3 worldPos, Character followChar,
                                float cleanupAfter = 6f, Color? tint = null, Quaternion? rotation = null,
                                string[] hideParts = null, bool hideMeshParts = false,
                                bool diagnose = false, bool forceEmission = false,
                                float fade = 1f)
        {
            s_fade = fade;
            if (name == "VFXBoonBolt")
            {
                // StackTrace(1, true) skips this frame, so the log starts at the caller.
                Plugin.Log?.LogMessage("[VFXPlayer DIAG] VFXBoonBolt requested. Call stack:\n"
                    + new StackTrace(1, true).ToString());
            }
            Quaternion rot = rotation ?? Quaternion.identity;
            if (Enum.TryParse(name, out SL_PlayVFX.VFXPrefabs vfxPrefab)
                && vfxPrefab != SL_PlayVFX.VFXPrefabs.None)
            {
                PlayVFX(vfxPrefab, worldPos, rot, followChar, cleanupAfter, tint,
                        hideParts, hideMeshParts, diagnose, forceEmission);
                return;
            }
            if (Enum.TryParse(name, out SL_ShootBlast.BlastPrefabs blastPrefab)
                && blastPrefab != SL_ShootBlast.BlastPrefabs.None)
            {
                PlayBlast(blastPrefab, worldPos, rot, followChar, cleanupAfter, tint,
                          hideParts, hideMeshParts, diagnose, forceEmission);
                return;
            }
            // Returns true once a prefab is found, even if instantiation then throws, which ends
            // the search.
            if (TryPlayByRawName(name, worldPos, rot, followChar, cleanupAfter, tint,
                                 hideParts, hideMeshParts, diagnose, forceEmission))
                return;

            GameObject fx = StatusFXPrefab(name);
            if (fx != null)
            {
                s_fade = fade;
                if (TryPlayPrefab(fx, name, worldPos, rot, followChar, cleanupAfter, tint,
                                  hideParts, hideMeshParts, diagnose, forceEmission))
                    return;
            }
            // Reached when all four sources fail, or when a status FX prefab exists but
            // TryPlayPrefab returns false.
            Plugin.Log?.LogMessage($"[VFXPlayer] Name not found in VFX/Blast enums, loaded prefabs, or status effects: {name}");
        }

                /// <summary>
                /// Applies the pending fade before tinting, so the fade happens even when tint is
                /// null. Material colors are logged before the first tint of each effect name,
                /// which lets a later tint be compared with the original colors.
                /// </summary>
                private static void ApplyTint(GameObject instance, Color? tint,
                                      string effectName = null)
        {
            if (s_fade < 1f)
            {
                ItemVisualCleanup.FadeHierarchy(instance, s_fade, effectName);
                s_fade = 1f;
            }
            if (tint == null) return;

            if (!string.IsNullOrEmpty(effectName) && s_dumpedMaterials.Add(effectName))
            {
                ItemVisualCleanup.LogMaterialColors(instance, effectName + " (before tint)");
            }
            ItemVisualCleanup.TintHierarchy(instance, tint.Value, null, false);
        }
        /// <summary>
        /// Attaches a VFXDiagnostic labelled with the effect name; each diagnosed spawn adds its
        /// own component.
        /// </summary>
        private static void AttachDiagnostic(GameObject instance, string label)
        {
            if (instance == null) return;
            instance.AddComponent<VFXDiagnostic>().Label = label;
        }

        /// <summary>
        /// Same source order as Play but returns the prefab without instantiating it. Unlike Play,
        /// a parsed enum whose cache lookup yields null falls through to the raw-name and
        /// status-effect sources.
        /// </summary>
        public static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (Enum.TryParse(name, out SL_PlayVFX.VFXPrefabs vfxPrefab)
                && vfxPrefab != SL_PlayVFX.VFXPrefabs.None)
            {
                var vfx = SL_PlayVFX.GetVfxSystem(vfxPrefab);
                if (vfx != null) return vfx;
            }
            if (Enum.TryParse(name, out SL_ShootBlast.BlastPrefabs blastPrefab)
                && blastPrefab != SL_ShootBlast.BlastPrefabs.None)
            {
                var blast = SL_ShootBlast.GetBlastPrefab(blastPrefab);
                if (blast != null) return blast;
            }
            GameObject raw = ResolveRawPrefab(name);
            if (raw != null) return raw;
            return StatusFXPrefab(name);
        }

        /// <summary>
        /// Returns the FX object of the status effect with this name; any exception from the lookup
        /// is swallowed and yields null.
        /// </summary>
        public static GameObject StatusFXPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                StatusEffect se = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(name);
                if (se == null || se.FXPrefab == null) return null;
                return se.FXPrefab.gameObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only queues normalized names; nothing is resolved until WarmAll or a raw lookup runs a
        /// batch scan. Duplicates and names differing only in case, spaces or underscores collapse
        /// to one key.
        /// </summary>
        public static void Register(IEnumerable<string> names)
        {
            if (names == null) return;
            foreach (string n in names)
                if (!string.IsNullOrEmpty(n)) s_registry.Add(NormalizeName(n));
        }

        /// <summary>
        /// Cache-only read: never scans, so it returns null for a name not yet resolved by a batch
        /// or a library lookup.
        /// </summary>
        public static GameObject Resolved(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject g;
            return s_rawCache.TryGetValue(NormalizeName(name), out g) ? g : null;
        }

        /// <summary>
        /// Resolves every registered, uncached, not-yet-missed name in one scan, ahead of the first
        /// Play.
        /// </summary>
        public static void WarmAll()
        {
            ResolveBatch(null);
        }

        /// <summary>
        /// Scene name recorded when s_misses was last cleared.
        /// </summary>
        private static string s_missSceneSet;

        /// <summary>
        /// Scans loaded objects once for all pending registered names, not just wantedKey, and
        /// returns wantedKey's cached prefab or null. A null scene name clears the misses on every
        /// call.
        /// </summary>
        private static GameObject ResolveBatch(string wantedKey)
        {
            string scene = LoadedSceneSet();
            if (scene == null || scene != s_missSceneSet)
            {
                s_misses.Clear();
                s_missSceneSet = scene;
            }

            var unresolved = new HashSet<string>();
            foreach (string key in s_registry)
            {
                GameObject cached;
                bool have = s_rawCache.TryGetValue(key, out cached) && cached != null;
                if (!have && !s_misses.Contains(key)) unresolved.Add(key);
            }
            // Nothing pending: answer from the cache without scanning.
            if (unresolved.Count == 0)
            {
                GameObject hit;
                return wantedKey != null && s_rawCache.TryGetValue(wantedKey, out hit) ? hit : null;
            }

            long t = Perf.Start();
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects. Blasts are matched before
                // VFXSystems, and an existing non-null entry is never overwritten, so a Blast wins
                // when both normalize to the same key.
                foreach (Blast blast in Resources.FindObjectsOfTypeAll<Blast>())
                {
                    if (blast == null) continue;
                    string k = NormalizeName(blast.name);
                    if (!unresolved.Contains(k)) continue;
                    GameObject hit;
                    if (!s_rawCache.TryGetValue(k, out hit) || hit == null)
                        s_rawCache[k] = blast.gameObject;
                }

                foreach (VFXSystem vfx in Resources.FindObjectsOfTypeAll<VFXSystem>())
                {
                    if (vfx == null) continue;
                    string k = NormalizeName(vfx.name);
                    if (!unresolved.Contains(k)) continue;
                    GameObject hit;
                    if (!s_rawCache.TryGetValue(k, out hit) || hit == null)
                        s_rawCache[k] = vfx.gameObject;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[VFXPlayer] Batch resolve threw: "
                    + e.Message);
            }
            finally
            {
                Perf.Stop("VFXPlayer.ResolveBatch", t);
            }

            // Every pending key still absent after the scan is marked missed, including wantedKey,
            // so a repeat request in the same scene returns null without scanning.
            int missed = 0;
            foreach (string key in unresolved)
            {
                GameObject hit;
                if (!s_rawCache.TryGetValue(key, out hit) || hit == null) { s_misses.Add(key); missed++; }
            }
            if (missed > 0)
                Plugin.Log?.LogMessage("[VFXPlayer] Resolved " + (unresolved.Count - missed) + " of "
                    + unresolved.Count + " name(s) in one pass; " + missed
                    + " not resident here (will be asked for again after the next scene change).");

            GameObject result;
            return wantedKey != null && s_rawCache.TryGetValue(wantedKey, out result) ? result : null;
        }

        /// <summary>
        /// Active scene name used to decide when misses expire; null if the helper throws.
        /// </summary>
        private static string LoadedSceneSet()
        {
            try { return SceneManagerHelper.ActiveSceneName; }
            catch { return null; }
        }
        /// <summary>
        /// Plays a prefab found by normalized name through the cache, the character FX library, a
        /// batch scan and the scene FX library; returns false only when none of them has it.
        /// </summary>
        private static bool TryPlayByRawName(string name, Vector3 pos, Quaternion rot,
                                             Character followChar, float cleanupAfter,
                                             Color? tint = null, string[] hideParts = null,
                                             bool hideMeshParts = false, bool diagnose = false,
                                             bool forceEmission = false)
        {
            GameObject go = ResolveRawPrefab(name);
            if (go == null) return false;
            return TryPlayPrefab(go, name, pos, rot, followChar, cleanupAfter, tint,
                                 hideParts, hideMeshParts, diagnose, forceEmission);
        }

        /// <summary>
        /// Shared spawn sequence for raw and status-effect prefabs. FilterParts must run after
        /// ForcePlayVisuals, which reactivates every child and, with forceEmission, re-enables
        /// particle renderers; reversing them would let hidden parts reappear. Returns true
        /// whenever go is non-null, even if a step throws.
        /// </summary>
        private static bool TryPlayPrefab(GameObject go, string name, Vector3 pos,
                                          Quaternion rot, Character followChar,
                                          float cleanupAfter, Color? tint,
                                          string[] hideParts, bool hideMeshParts,
                                          bool diagnose, bool forceEmission)
        {
            if (go == null) return false;
            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(go, pos, rot);
                instance.SetActive(true);
                ApplyTint(instance, tint, name);
                MakeSteerable(instance, name);
                Silence(instance, name);
                VFXSystem vfxSys = instance.GetComponent<VFXSystem>();
                // Binds the effect to the character only when both exist; without a character the
                // effect stays at pos.
                if (vfxSys != null && followChar != null)
                    vfxSys.Play(followChar, null);
                ForcePlayVisuals(instance, followChar, forceEmission);
                FilterParts(instance, hideParts, hideMeshParts, name);
                if (diagnose) AttachDiagnostic(instance, name);
                // Destruction is deferred cleanupAfter seconds, 6 by default from Play.
                UnityEngine.Object.Destroy(instance, cleanupAfter);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[VFXPlayer] Error playing raw '{name}': {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Example: "Elite_Laser (Clone)" loses "(Clone)", spaces and underscores, then is
        /// lowercased to "elitelaser", so instance names and scene object names match registered
        /// keys.
        /// </summary>
        private static string NormalizeName(string s)
        {
            return s.Replace("(Clone)", "").Replace(" ", "").Replace("_", "")
                    .Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Order is cache, character FX library, batch scan, scene FX library. Library hits are
        /// cached under the normalized key. The name is registered before scanning so the batch
        /// includes it; a scene library result is returned but not cached.
        /// </summary>
        private static GameObject ResolveRawPrefab(string name)
        {
            string key = NormalizeName(name);
            GameObject cached;
            if (s_rawCache.TryGetValue(key, out cached) && cached != null) return cached;

            GameObject fromLib = CharacterFXLibrary.Resolve(name);
            if (fromLib != null)
            {
                s_rawCache[key] = fromLib;
                return fromLib;
            }

            s_registry.Add(key);
            GameObject got = ResolveBatch(key);
            if (got != null) return got;

            return SceneFXLibrary.Resolve(name);
        }
        /// <summary>
        /// Enum path for SideLoader VFX systems; the effect name used for tint, steering, silencing
        /// and part filtering is the enum member's name.
        /// </summary>
        private static void PlayVFX(SL_PlayVFX.VFXPrefabs prefab, Vector3 pos, Quaternion rot,
                                    Character followChar, float cleanupAfter,
                                    Color? tint = null, string[] hideParts = null,
                                    bool hideMeshParts = false, bool diagnose = false,
                                    bool forceEmission = false)
        {
            try
            {
                GameObject prefabDef = SL_PlayVFX.GetVfxSystem(prefab);
                if (prefabDef == null)
                {
                    Plugin.Log?.LogMessage($"[VFXPlayer] Not in VFX cache: {prefab}");
                    return;
                }
                GameObject instance = UnityEngine.Object.Instantiate(prefabDef, pos, rot);
                instance.SetActive(true);
                ApplyTint(instance, tint, prefab.ToString());
                MakeSteerable(instance, prefab.ToString());
                Silence(instance, prefab.ToString());
                VFXSystem vfxSys = instance.GetComponent<VFXSystem>();
                if (vfxSys != null && followChar != null)
                    vfxSys.Play(followChar, null);
                ForcePlayVisuals(instance, followChar, forceEmission);
                FilterParts(instance, hideParts, hideMeshParts, prefab.ToString());
                if (diagnose) AttachDiagnostic(instance, prefab.ToString());
                UnityEngine.Object.Destroy(instance, cleanupAfter);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[VFXPlayer] Error playing {prefab}: {ex.Message}");
            }
        }

        /// <summary>
        /// Enum path for SideLoader blasts. Instead of binding a VFXSystem to the character, it
        /// aims the blast, and ForcePlayVisuals still plays any VFXSystem children when a character
        /// is given.
        /// </summary>
        private static void PlayBlast(SL_ShootBlast.BlastPrefabs prefab, Vector3 pos, Quaternion rot,
                                      Character followChar, float cleanupAfter,
                                      Color? tint = null, string[] hideParts = null,
                                      bool hideMeshParts = false, bool diagnose = false,
                                      bool forceEmission = false)
        {
            try
            {
                GameObject prefabDef = SL_ShootBlast.GetBlastPrefab(prefab);
                if (prefabDef == null)
                {
                    Plugin.Log?.LogMessage($"[VFXPlayer] Not in blast cache: {prefab}");
                    return;
                }
                GameObject instance = UnityEngine.Object.Instantiate(prefabDef, pos, rot);
                instance.SetActive(true);
                ApplyTint(instance, tint, prefab.ToString());
                MakeSteerable(instance, prefab.ToString());
                Silence(instance, prefab.ToString());
                // Aiming comes after silencing and before the visuals restart, so Shoot runs on
                // the already-adjusted instance.
                AimBlast(instance, pos, rot, cleanupAfter, prefab.ToString());
                ForcePlayVisuals(instance, followChar, forceEmission);
                FilterParts(instance, hideParts, hideMeshParts, prefab.ToString());
                if (diagnose) AttachDiagnostic(instance, prefab.ToString());
                UnityEngine.Object.Destroy(instance, cleanupAfter);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[VFXPlayer] Error playing {prefab}: {ex.Message}");
            }
        }
        /// <summary>
        /// Shoots each Blast under root from pos along the spawn rotation's forward vector for
        /// lifespan seconds. Only names in WorldSpaceEffectsToSteer are aimed. A failing Blast is
        /// logged and the rest are still tried.
        /// </summary>
        private static void AimBlast(GameObject root, Vector3 pos, Quaternion rot,
                                     float lifespan, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return;
            if (!WorldSpaceEffectsToSteer.Contains(name)) return;

            Blast[] blasts = root.GetComponentsInChildren<Blast>(true);
            if (blasts.Length == 0) return;

            // With an identity rotation, the direction is world +Z.
            Vector3 dir = rot * Vector3.forward;
            int aimed = 0;
            foreach (Blast blast in blasts)
            {
                if (blast == null) continue;
                try
                {
                    blast.Shoot(pos, dir, lifespan);
                    aimed++;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage($"[VFXPlayer] '{name}' blast would not aim: {ex.Message}");
                }
            }
            if (aimed > 0)
                Plugin.Log?.LogMessage($"[VFXPlayer] '{name}': {aimed} blast(s) aimed along {dir}.");
        }

        /// <summary>
        /// Removes sound components from effects listed in SilentEffects. Audio sources are stopped
        /// first because Destroy takes effect later in the frame. Any exception ends the removal
        /// and skips the success log.
        /// </summary>
        private static void Silence(GameObject root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return;
            if (!SilentEffects.Contains(name)) return;

            int removed = 0;
            try
            {
                foreach (PlaySoundEffect ps in root.GetComponentsInChildren<PlaySoundEffect>(true))
                {
                    if (ps == null) continue;
                    UnityEngine.Object.Destroy(ps);
                    removed++;
                }
                foreach (AudioSource src in root.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null) continue;
                    src.Stop();
                    UnityEngine.Object.Destroy(src);
                    removed++;
                }
                foreach (SoundPlayer sp in root.GetComponentsInChildren<SoundPlayer>(true))
                {
                    if (sp == null) continue;
                    UnityEngine.Object.Destroy(sp);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[VFXPlayer] '{name}' could not be silenced: {ex.Message}");
                return;
            }

            Plugin.Log?.LogMessage($"[VFXPlayer] '{name}' silenced - {removed} sound component(s) removed.");
        }

                /// <summary>
                /// Particles simulated in world space stay where they were emitted when the root
                /// moves or turns. Switching them to local space makes them follow the instance
                /// transform. Systems already in local space are left alone, and a system that
                /// throws is skipped.
                /// </summary>
                private static void MakeSteerable(GameObject root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return;
            if (!WorldSpaceEffectsToSteer.Contains(name)) return;

            int converted = 0;
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                try
                {
                    var main = ps.main;
                    if (main.simulationSpace != ParticleSystemSimulationSpace.World) continue;
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    converted++;
                }
                catch
                {
                }
            }

            if (converted > 0)
                Plugin.Log?.LogMessage($"[VFXPlayer] '{name}': {converted} particle system(s) switched from world to local space - Aim will steer it now.");
        }

        /// <summary>
        /// Example: hideParts {"Smoke"} for VFXCageBossMultiStrikeWind becomes
        /// {"Smoke","smoke","cloud","dust","fog"}, because the duplicate check is case-sensitive.
        /// With no caller parts, the shared standing array itself is returned.
        /// </summary>
        private static string[] WithStandingHides(string[] hideParts, string effectName)
        {
            string[] standing;
            if (string.IsNullOrEmpty(effectName)
                || !StandingHides.TryGetValue(effectName, out standing)
                || standing == null || standing.Length == 0)
                return hideParts;

            if (hideParts == null || hideParts.Length == 0)
                return standing;

            var merged = new List<string>(hideParts);
            foreach (string s in standing)
                if (!merged.Contains(s)) merged.Add(s);
            return merged.ToArray();
        }

        /// <summary>
        /// Disables renderers rather than destroying objects, so particle and effect logic keeps
        /// running. Matching is by case-insensitive substring of object names. The first call per
        /// effect name logs the whole hierarchy with component tags so part names can be chosen.
        /// </summary>
        public static void FilterParts(GameObject root, string[] hideParts, bool hideMeshParts,
                                       string effectName)
        {
            if (root == null) return;

            hideParts = WithStandingHides(hideParts, effectName);

            bool hasParts = hideParts != null && hideParts.Length > 0;
            if (!hasParts && !hideMeshParts) return;

            if (s_dumpedParts.Add(effectName))
            {
                Plugin.Log?.LogMessage($"[VFXPlayer] Parts of '{effectName}':");
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    ParticleSystem ps = t.GetComponent<ParticleSystem>();
                    ParticleSystemRenderer psr = t.GetComponent<ParticleSystemRenderer>();
                    bool mesh = t.GetComponent<MeshRenderer>() != null
                                || t.GetComponent<SkinnedMeshRenderer>() != null;
                    Plugin.Log?.LogMessage(
                        $"[VFXPlayer]     '{t.name}'"
                        + (ps != null ? " [ParticleSystem]" : "")
                        + (psr != null ? $" [render:{psr.renderMode}]" : "")
                        + (mesh ? " [Mesh]" : ""));
                }
            }

            int hidden = 0;

            if (hasParts)
            {
                // A match hides every renderer in that transform's subtree, not just its own.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!MatchesAny(t.name, hideParts)) continue;
                    foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                    {
                        r.enabled = false;
                        hidden++;
                    }
                }
            }

            if (hideMeshParts)
            {
                // With hideMeshParts, particle systems that emit meshes are hidden along with
                // plain and skinned mesh renderers; billboard particles stay visible.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var psr = ps.GetComponent<ParticleSystemRenderer>();
                    if (psr == null || psr.renderMode != ParticleSystemRenderMode.Mesh) continue;
                    Hide(psr);
                    hidden++;
                }
                foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.enabled = false;
                    hidden++;
                }
                foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.enabled = false;
                    hidden++;
                }
            }

            if (hasParts)
            {
                // Second name pass over particle systems, hiding the renderer on the matching
                // system's own object.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!MatchesAny(ps.name, hideParts)) continue;
                    Hide(ps.GetComponent<ParticleSystemRenderer>());
                    hidden++;
                }
            }

            if (hidden > 0)
                Plugin.Log?.LogMessage(
                    $"[VFXPlayer] '{effectName}': suppressed {hidden} part(s).");
        }

        private static void Hide(ParticleSystemRenderer psr)
        {
            if (psr != null) psr.enabled = false;
        }

        /// <summary>
        /// Example: "Smoke_Puff" matches the needle "smoke"; null or empty needles are ignored.
        /// needles must be non-null, which FilterParts ensures by calling only when hasParts.
        /// </summary>
        private static bool MatchesAny(string name, string[] needles)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < needles.Length; i++)
                if (!string.IsNullOrEmpty(needles[i])
                    && name.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
        /// <summary>
        /// Activates every descendant, then restarts each particle system from empty, children
        /// included. With forceEmission, emission modules and particle renderers are turned back on
        /// first. VFXSystems are played only when a character is given, and idle audio sources are
        /// started; failures in those two loops are swallowed.
        /// </summary>
        private static void ForcePlayVisuals(GameObject root, Character player, bool forceEmission = false)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.SetActive(true);

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (forceEmission)
                {
                    var em = ps.emission;
                    em.enabled = true;

                    var rend = ps.GetComponent<ParticleSystemRenderer>();
                    if (rend != null) rend.enabled = true;
                }
                ps.Clear(true);
                ps.Play(true);
            }

            foreach (VFXSystem v in root.GetComponentsInChildren<VFXSystem>(true))
            {
                try { if (player != null) v.Play(player, null); } catch { }
            }

            foreach (AudioSource a in root.GetComponentsInChildren<AudioSource>(true))
            {
                try { if (!a.isPlaying) a.Play(); } catch { }
            }
        }
    }
    /// <summary>
    /// Effect that picks a duel target for the caster when it has no locked target, applies the
    /// "Compel Duel" status to it and plays three effects on it.
    /// </summary>
    public class VowOfEmnityAutoTargetEffect : Effect
    {
        /// <summary>
        /// Search radius passed to the character manager's range query around the caster's center.
        /// </summary>
        public const float Range = 25f;

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null) return;

            // A caster that already has a locked character keeps it, and nothing is applied.
            if (caster.TargetingSystem != null && caster.TargetingSystem.LockedCharacter != null)
                return;

            Character target = FindNearestEnemy(caster, Range);
            if (target == null) return;

            // The status is added with the caster as its source. If the prefab is missing, the
            // status is skipped but the three effects still play.
            var compel = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Compel Duel");
            if (compel != null)
                target.StatusEffectMngr.AddStatusEffect(compel, caster);

            // Each effect is centred on the target and lasts 6 seconds.
            CoopVFX.PlayOnCenter("JinxProjectile_VFXDoom", target, null, 6f);
            CoopVFX.PlayOnCenter("TormentBlast_NormalDoom_VfxDoom", target, null, 6f);
            CoopVFX.PlayOnCenter("HexDoomVFX", target, null, 6f);
        }

        /// <summary>
        /// Returns the closest living, valid hostile from the range query, or null. Squared
        /// distances avoid a square root, and the strict comparison keeps the first of equally
        /// distant candidates.
        /// </summary>
        private static Character FindNearestEnemy(Character caster, float range)
        {
            var nearby = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, range, ref nearby);

            Character best = null;
            float bestSqrDist = float.MaxValue;
            Vector3 origin = caster.CenterPosition;
            foreach (Character c in nearby)
            {
                if (c == null || c == caster || !c.Alive || !CombatTargeting.IsValidHostileTarget(caster, c)) continue;
                float sqrDist = (c.CenterPosition - origin).sqrMagnitude;
                if (sqrDist >= bestSqrDist) continue;
                bestSqrDist = sqrDist;
                best = c;
            }
            return best;
        }
    }
}
