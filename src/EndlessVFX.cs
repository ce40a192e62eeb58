using System.Collections.Generic;
using UnityEngine;
using SideLoader;
using Champions_of_Elatt.Paladin;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Spawns a VFX at a point or attaches it to a character, and keeps it
    /// playing - either looping or re-played on a timer.
    /// </summary>
    public static class EndlessVFX
    {
        /// <summary>
        /// How a resolved VFX needs its shape corrected.
        /// </summary>
        public class Shaping
        {
            /// <summary>
            /// Child parts hidden on the placed clone, matched by name.
            /// </summary>
            public string[] HideParts;

            /// <summary>Seconds between replays; 0 means the effect loops instead.</summary>
            public float RepeatSeconds;
        }

        /// <summary>
        /// Per-effect shaping, keyed by VFX name.
        /// </summary>
        public static readonly Dictionary<string, Shaping> Shapes =
            new Dictionary<string, Shaping>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "VFXMultiStrikeWind", new Shaping { HideParts = new[] { "smoke", "cloud", "dust" }, RepeatSeconds = 2.5f } },
                { "VFXBoonDecay", new Shaping { RepeatSeconds = 1f } },
            };

        public static GameObject SpawnAt(string vfxName, Vector3 position, Quaternion rotation,
                                         float scale = 1f, Color? tint = null)
        {
            GameObject template = ResolvePrefab(vfxName);
            if (template == null) return null;

            GameObject instance = Object.Instantiate(template, position, rotation);
            // Clones get a shared name prefix so they can be told apart by name.
            instance.name = "ElattEndlessVFX_" + vfxName;
            // A scale of exactly 1 leaves the prefab's own local scale alone.
            if (scale != 1f) instance.transform.localScale = Vector3.one * scale;
            instance.SetActive(true);

            // A free-standing clone has no character, so any follow-bone component is removed
            // before shaping.
            StripCharacterDependencies(instance);
            Tint(instance, tint);
            Shape(instance, vfxName);
            return instance;
        }

        public static GameObject AttachTo(string vfxName, Character target, float scale = 1f,
                                          float height = 0f, Color? tint = null,
                                          float lifetime = 0f, float fade = 1f)
        {
            if (target == null) return null;

            GameObject template = ResolvePrefab(vfxName);
            if (template == null)
            {
                Plugin.Log?.LogMessage("[EndlessVFX] '" + vfxName + "' could not be resolved to a VFX, a blast, a loaded prefab or a status effect - nothing attached to " + target.Name + ".");
                return null;
            }

            // The clone is parented to the character, so it moves with it and is destroyed with
            // it.
            GameObject instance = Object.Instantiate(template, target.transform);
            instance.name = "ElattEndlessVFX_" + vfxName;
            instance.transform.localPosition = new Vector3(0f, height, 0f);
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one * scale;
            instance.SetActive(true);

            Tint(instance, tint);
            // A fade below 1 fades the hierarchy, and a fade of 1 or more leaves it untouched.
            if (fade < 1f) ItemVisualCleanup.FadeHierarchy(instance, fade, vfxName);

            BindToCharacter(instance, target);
            Shape(instance, vfxName);
            // A lifetime of 0 or less keeps the effect on the character until it or its parent is
            // destroyed.
            if (lifetime > 0f) Object.Destroy(instance, lifetime);
            return instance;
        }

        /// <summary>
        /// Plays every VFXSystem under the instance on the character it is
        /// attached to.
        /// </summary>
        private static void BindToCharacter(GameObject instance, Character target)
        {
            if (instance == null || target == null) return;

            foreach (VFXSystem system in instance.GetComponentsInChildren<VFXSystem>(true))
            {
                if (system == null) continue;
                try
                {
                    // One failing VFXSystem is logged and the rest still get played.
                    system.Play(target, null);
                }
                catch (System.Exception e)
                {
                    Plugin.Log?.LogMessage("[EndlessVFX] '" + instance.name + "': VFXSystem.Play failed - " + e.Message);
                }
            }
        }

        private static void Tint(GameObject instance, Color? tint)
        {
            if (tint == null) return;
            ItemVisualCleanup.TintHierarchy(instance, tint.Value, null, false);
        }

        private static Shaping ShapeFor(string vfxName)
        {
            if (string.IsNullOrEmpty(vfxName)) return null;
            Shaping shaping;
            return Shapes.TryGetValue(vfxName, out shaping) ? shaping : null;
        }

        /// <summary>
        /// Hides the listed parts, then makes the effect repeating or endless.
        /// </summary>
        private static void Shape(GameObject instance, string vfxName)
        {
            Shaping shaping = ShapeFor(vfxName);
            if (shaping != null && shaping.HideParts != null && shaping.HideParts.Length > 0)
            {
                // Parts are hidden before the effect is made repeating or endless.
                VFXPlayer.FilterParts(instance, shaping.HideParts, false, vfxName);
            }

            if (shaping != null && shaping.RepeatSeconds > 0f)
            {
                MakeRepeating(instance, shaping.RepeatSeconds, vfxName);
                return;
            }

            // Names with no Shaping entry, or a RepeatSeconds of 0, fall back to looping forever.
            MakeEndless(instance);
        }

        /// <summary>
        /// Stops every particle system under the root from looping and has a
        /// VFXRepeater re-play the effect on a timer.
        /// </summary>
        public static void MakeRepeating(GameObject root, float interval, string label)
        {
            if (root == null) return;

            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = p.main;
                // Looping is turned off because VFXRepeater does the re-playing; leaving it on
                // would also make the systems loop.
                main.loop = false;
                main.stopAction = ParticleSystemStopAction.None;
                main.playOnAwake = true;
            }
            // Every child is switched on, including ones the prefab ships inactive, so hidden
            // parts of the effect still play.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.SetActive(true);
            }

            VFXRepeater repeater = root.GetComponent<VFXRepeater>();
            // An existing repeater is reused, so calling this twice only changes its interval and
            // label.
            if (repeater == null) repeater = root.AddComponent<VFXRepeater>();
            repeater.Interval = interval;
            repeater.Label = label;
            Plugin.Log?.LogMessage("[EndlessVFX] '" + label + "' will re-play every " + interval + "s.");
        }

        /// <summary>
        /// Start playing every particle system under the root and keep doing it.
        /// </summary>
        public static void MakeEndless(GameObject root)
        {
            if (root == null) return;

            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = p.main;
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                main.playOnAwake = true;
            }

            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.SetActive(true);
            }

            // Clear then Play restarts each system from its first frame.
            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                p.Clear(true);
                p.Play(true);
            }
        }

        /// <summary>
        /// Restart any top-level particle system that has stopped, without
        /// disturbing what is still playing.
        /// </summary>
        public static void Restart(GameObject root)
        {
            if (root == null) return;
            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only root particle systems are restarted. Play(true) on the root also covers its
                // nested children.
                if (p.transform.parent != null &&
                    p.transform.parent.GetComponentInParent<ParticleSystem>() != null) continue;

                if (!p.isPlaying) p.Play(true);
            }
        }

        /// <summary>
        /// Remove follow-bone components so a clone that is not attached to a
        /// character does not depend on one.
        /// </summary>
        public static void StripCharacterDependencies(GameObject root)
        {
            if (root == null) return;

            // Components are collected first and then destroyed, so the hierarchy does not change
            // while it is being searched.
            var followers = new List<Component>();

            foreach (VFXFollowCharBone f in root.GetComponentsInChildren<VFXFollowCharBone>(true))
            {
                followers.Add(f);
            }

            foreach (Component c in followers)
            {
                if (c != null) Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// Resolves a name as a SideLoader VFX, a blast, a loaded VFXSystem, a
        /// scene effect, and finally a status effect prefab.
        /// </summary>
        public static GameObject ResolvePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            SL_PlayVFX.VFXPrefabs vfx;
            // The enum's default value is skipped, so that name is left to the later lookups.
            if (System.Enum.TryParse(name, out vfx) && vfx != default(SL_PlayVFX.VFXPrefabs))
            {
                try
                {
                    GameObject prefab = SL_PlayVFX.GetVfxSystem(vfx);
                    if (prefab != null) return prefab;
                }
                catch { /* fall through */ }
            }

            SL_ShootBlast.BlastPrefabs blast;
            if (System.Enum.TryParse(name, out blast) && blast != default(SL_ShootBlast.BlastPrefabs))
            {
                try
                {
                    GameObject prefab = SL_ShootBlast.GetBlastPrefab(blast);
                    if (prefab != null) return prefab;
                }
                catch { /* fall through */ }
            }

            string wanted = Normalize(name);
            // Name matching ignores "(Clone)", spaces, underscores and case. For example,
            // "VFX_Boon Decay(Clone)" matches "vfxboondecay".
            foreach (VFXSystem v in Resources.FindObjectsOfTypeAll<VFXSystem>())
            {
                if (v != null && Normalize(v.name) == wanted) return v.gameObject;
            }

            GameObject fromScene = SceneFXLibrary.Resolve(name);
            if (fromScene != null) return fromScene;

            return VFXPlayer.StatusFXPrefab(name);
        }

        private static string Normalize(string s)
        {
            return s.Replace("(Clone)", "").Replace(" ", "").Replace("_", "")
                    .Trim().ToLowerInvariant();
        }
    }
}
