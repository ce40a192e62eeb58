using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Keeps <see cref="Global.AudioManager"/> pointing at a living <see cref="GlobalAudioManager"/>.
    ///
    /// <para>
    /// When a scene brings its own manager and it takes over the field, the field is handed back to
    /// the one the game was using. When the manager in the field is being destroyed, the field is
    /// moved to another living one first, preferring the one in DontDestroyOnLoad.
    /// </para>
    /// </summary>
    public static class AudioManagerGuard
    {
        const string PersistentScene = "DontDestroyOnLoad";

        // The manager Global.AudioManager held just before the latest Awake.
        static GlobalAudioManager _previous;

        // ================================================================  identification

        /// <summary>
        /// What a manager is, for a log line: instance id, name, root, scene, whether it sits on the
        /// Global object, and how many sound prefabs it holds.
        /// </summary>
        public static string Identify(GlobalAudioManager m)
        {
            // The cast to object skips Unity's overloaded ==, so this branch catches a true null
            // reference only.
            if ((object)m == null)
            {
                return "(none)";
            }

            // A destroyed Unity object compares equal to null without being null.
            if (m == null)
            {
                // GetInstanceID still works on a destroyed object, so the id identifies a dead
                // manager in the log.
                return "#" + m.GetInstanceID() + " DEAD";
            }

            try
            {
                GameObject go = m.gameObject;
                Transform root = go.transform.root;
                bool atGlobalObject = false;
                try
                {
                    // Reading Global.Instance may itself throw; that failure only clears the "on
                    // the Global object" tag and keeps the rest of the line.
                    atGlobalObject = Global.Instance != null && Global.Instance.gameObject == go;
                }
                catch
                {
                }

                return "#" + m.GetInstanceID()
                    + " '" + go.name + "'"
                    + " root='" + root.name + "'"
                    + " scene='" + go.scene.name + "'"
                    + (atGlobalObject ? " (on the Global object)" : "")
                    + " cached=" + CachedCount(m);
            }
            catch (System.Exception ex)
            {
                return "#" + m.GetInstanceID() + " (unreadable: " + ex.GetType().Name + ")";
            }
        }

        /// <summary>
        /// How many sound prefabs this manager holds, or -1 when that cannot be read.
        /// </summary>
        static int CachedCount(GlobalAudioManager m)
        {
            try
            {
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs =
                    SideLoader.At.GetField<GlobalAudioManager>(m, "m_soundPrefabs") as DictionaryExt<GlobalAudioManager.Sounds, GameObject>;
                // -1 is returned both when the dictionary is missing and when reading it fails, so
                // it can be told apart from a real count of 0.
                return prefabs == null ? -1 : prefabs.Count;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A manager that exists and is not destroyed: the current one if it is alive, otherwise a
        /// living one chosen and put into <see cref="Global.AudioManager"/>. Null only when there is none.
        /// </summary>
        public static GlobalAudioManager Live()
        {
            GlobalAudioManager current = null;
            try
            {
                current = Global.AudioManager;
            }
            catch
            {
            }

            // Unity's == counts a destroyed manager as null, so a dead one goes on to be replaced
            // and is not returned.
            if (current != null)
            {
                return current;
            }

            GlobalAudioManager found = Choose(null);
            if (found == null)
            {
                Plugin.Log?.LogError(
                    "[Audio] Global.AudioManager is dead (" + Identify(current) + ") and NO living GlobalAudioManager exists to "
                    + "replace it. Every sound in the game will fail until a scene brings one.");
                return null;
            }

            Global.AudioManager = found;
            Plugin.Log?.LogWarning(
                "[Audio] Global.AudioManager was dead (" + Identify(current) + ") - pointed at a living one: " + Identify(found));
            return found;
        }

        /// <summary>
        /// The preferred manager among the living ones: the one in DontDestroyOnLoad, then the one
        /// that was current before the latest Awake, then any other. <paramref name="exclude"/> is left
        /// out, for the manager that is about to die.
        /// </summary>
        static GlobalAudioManager Choose(GlobalAudioManager exclude)
        {
            GlobalAudioManager[] all;
            try
            {
                all = Object.FindObjectsOfType<GlobalAudioManager>();
            }
            catch
            {
                return null;
            }

            foreach (GlobalAudioManager m in all)
            {
                // Managers in DontDestroyOnLoad are tried first because they outlast scene
                // unloads.
                if (m != null && m != exclude && SceneOf(m) == PersistentScene)
                {
                    return m;
                }
            }
            // _previous may itself be destroyed; Unity's != then treats it as null and it is
            // skipped.
            if (_previous != null && _previous != exclude)
            {
                return _previous;
            }
            foreach (GlobalAudioManager m in all)
            {
                if (m != null && m != exclude)
                {
                    return m;
                }
            }

            return null;
        }

        static string SceneOf(GlobalAudioManager m)
        {
            try
            {
                return m.gameObject.scene.name;
            }
            catch
            {
                // An empty name never equals PersistentScene, so a manager whose scene cannot be
                // read is not preferred.
                return ""; // Treated as not the persistent one.
            }
        }

        // ================================================================  patches

        [HarmonyPatch(typeof(GlobalAudioManager), "Awake")]
        public static class AwakePatch
        {
            // Records which manager the field held before this one woke.
            private static void Prefix()
            {
                try
                {
                    // The prefix runs before Awake, while the field still holds the earlier
                    // manager, which the postfix then compares against.
                    _previous = Global.AudioManager;
                }
                catch
                {
                    _previous = null;
                }
            }

            private static void Postfix(GlobalAudioManager __instance)
            {
                try
                {
                    Plugin.Log?.LogMessage("[Audio] Manager awake: "
                        + Identify(__instance) + ((object)_previous == null ? " (the first)" : " - the field was on " + Identify(_previous)));

                    // With no earlier living manager, or when the waking one already held the
                    // field, there is nothing to hand back.
                    if (_previous == null || _previous == __instance)
                    {
                        return;
                    }
                    if (SceneOf(__instance) == PersistentScene)
                    {
                        return; // One DontDestroyOnLoad keeps is the game's to manage.
                    }

                    // Assigning after Awake undoes the takeover; the scene's own manager is left
                    // to exist but no longer sits in the field.
                    Global.AudioManager = _previous;
                    Plugin.Log?.LogWarning(
                        "[Audio] A scene brought its own GlobalAudioManager (" + Identify(__instance) + ") and took over Global.AudioManager. Handed back to the one "
                        + "the game was using: " + Identify(_previous) + ". Left alone, the field would point at a destroyed "
                        + "object once that scene goes, and every sound would throw until the main menu was reloaded.");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log?.LogError("[Audio] AudioManagerGuard could not check a waking manager: " + ex);
                }
            }
        }

        [HarmonyPatch(typeof(GlobalAudioManager), "OnDestroy")]
        public static class OnDestroyPatch
        {
            private static void Prefix(GlobalAudioManager __instance)
            {
                try
                {
                    bool wasCurrent = false;
                    try
                    {
                        // Object casts compare references, so a manager that Unity already reports
                        // as destroyed is still matched here.
                        wasCurrent = (object)Global.AudioManager == (object)__instance;
                    }
                    catch
                    {
                    }

                    Plugin.Log?.LogMessage(
                        "[Audio] Manager destroyed: " + Identify(__instance) + (wasCurrent ? " - IT WAS Global.AudioManager." : "."));

                    if (!wasCurrent)
                    {
                        return;
                    }

                    // Point the field at a living one before the dying one can be used again.
                    GlobalAudioManager next = Choose(__instance);
                    if (next == null)
                    {
                        Plugin.Log?.LogError(
                            "[Audio] The manager in Global.AudioManager is being destroyed and no other living one exists. Sound will "
                            + "fail until a scene brings one.");
                        return;
                    }

                    // This runs in the prefix, before OnDestroy's own code, so the field never
                    // points at the dying object.
                    Global.AudioManager = next;
                    Plugin.Log?.LogWarning(
                        "[Audio] Global.AudioManager moved to " + Identify(next) + " before the dying one could be used again.");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log?.LogError("[Audio] AudioManagerGuard could not handle a dying manager: " + ex);
                }
            }
        }
    }
}
