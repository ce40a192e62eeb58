using System;
using System.Collections.Generic;
using Champions_of_Elatt.Quests;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Named groups of scene effects placed at fixed points: shown together and faded out
    /// together. Each client spawns its own copies; hiding is relayed so the group goes away
    /// everywhere at once.
    /// </summary>
    public static class SceneFX
    {
        /// <summary>One effect of a group: what, where, which way it faces and how large.</summary>
        public class Entry
        {
            public readonly string Fx;
            public readonly Vector3 Position;
            public readonly float Yaw;
            public readonly float Scale;

            public Entry(string fx, Vector3 position, float yaw, float scale)
            {
                Fx = fx;
                Position = position;
                Yaw = yaw;
                Scale = scale;
            }

            /// <summary>The same entry facing the given yaw, in degrees.</summary>
            public Entry Turned(float yaw)
            {
                return new Entry(Fx, Position, yaw, Scale);
            }
        }

        /// <summary>What each group holds; rebuilt on every show.</summary>
        private static readonly Dictionary<string, Func<Entry[]>> Groups = new Dictionary<string, Func<Entry[]>>
        {
            { "Conflux", ConfluxScenery.Entries },
        };

        private static readonly Dictionary<string, List<GameObject>> _shown = new Dictionary<string, List<GameObject>>();

        /// <summary>Spawns the group on this client; a group already standing is left as it is.</summary>
        public static void ShowLocal(string group)
        {
            if (string.IsNullOrEmpty(group)) return;
            if (!Groups.TryGetValue(group, out Func<Entry[]> build))
            {
                Plugin.Log?.LogMessage("[SceneFX] No scene effect group '" + group + "'.");
                return;
            }
            if (IsStanding(group)) return;

            List<GameObject> spawned = new List<GameObject>();
            List<string> unresolved = new List<string>();
            foreach (Entry entry in build())
            {
                if (entry == null) continue;
                GameObject go = EndlessVFX.SpawnAt(entry.Fx, entry.Position, Quaternion.Euler(0f, entry.Yaw, 0f), entry.Scale);
                if (go == null)
                {
                    if (!unresolved.Contains(entry.Fx)) unresolved.Add(entry.Fx);
                    continue;
                }
                MakeDecorative(go);
                spawned.Add(go);
            }

            _shown[group] = spawned;
            Plugin.Log?.LogMessage("[SceneFX] '" + group + "' shown: " + spawned.Count + " effect(s)"
                + (unresolved.Count > 0 ? ", unresolved: " + string.Join(", ", unresolved.ToArray()) : "") + ".");
        }

        /// <summary>Shows the group here and on every other client.</summary>
        public static void Show(string group)
        {
            ShowLocal(group);
            CoopVFX.SceneFXShow(group);
        }

        /// <summary>Fades the group out here and on every other client.</summary>
        public static void Hide(string group, float fadeSeconds)
        {
            HideLocal(group, fadeSeconds);
            CoopVFX.SceneFXHide(group, fadeSeconds);
        }

        /// <summary>
        /// Stops the group's emitters so the particles already out die away, and removes the
        /// objects once the fade time has passed.
        /// </summary>
        public static void HideLocal(string group, float fadeSeconds)
        {
            if (string.IsNullOrEmpty(group)) return;
            if (!_shown.TryGetValue(group, out List<GameObject> live)) return;
            _shown.Remove(group);

            float delay = Mathf.Max(0f, fadeSeconds);
            int hidden = 0;
            foreach (GameObject go in live)
            {
                if (go == null) continue;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                // The repeater would start the emitters again.
                VFXRepeater repeater = go.GetComponent<VFXRepeater>();
                if (repeater != null) repeater.enabled = false;
                UnityEngine.Object.Destroy(go, delay);
                hidden++;
            }
            Plugin.Log?.LogMessage("[SceneFX] '" + group + "' hidden (" + hidden + " effect(s), " + delay + "s fade).");
        }

        /// <summary>
        /// Makes a spawned prop scenery only: nothing on it can be bumped into, pushed, or set
        /// off by someone walking through it.
        /// </summary>
        public static void MakeDecorative(GameObject root)
        {
            if (root == null) return;
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            // Triggers too: a scene prop's trigger is a damage or interaction zone.
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            EndlessVFX.StripCharacterDependencies(root);
        }

        private static bool IsStanding(string group)
        {
            if (!_shown.TryGetValue(group, out List<GameObject> live)) return false;
            // Scene objects die with their scene, leaving only destroyed entries behind.
            foreach (GameObject go in live)
            {
                if (go != null) return true;
            }
            return false;
        }
    }
}
