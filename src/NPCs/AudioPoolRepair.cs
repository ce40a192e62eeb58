/*
 * Inspects and edits GlobalAudioManager's private sound caches by field name through SideLoader's
 * At helper, so a destroyed prefab, instance or clip is dropped and rebuilt by the game instead of
 * being handed back. PinLoadedSounds copies live references into _pinned. RepairAll runs IsBroken
 * over every cached sound and passes each hit to Forget, and the GetUsableSoundInstance prefix
 * does the same for one sound through Repair. Three Harmony finalizers send any exception into
 * Rescue, which logs each sound once via _blamed and then either repairs in place or replays the
 * call against a different live manager, using _retrying so the replay's own finalizer rethrows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Keeps the game's global sound pool usable while this mod is loaded.
    ///
    /// A sound whose pooled prefab, cached instance or clip has been destroyed makes
    /// GlobalAudioManager throw, and whatever the caller meant to do after playing the sound is
    /// lost with it.
    ///
    /// Broken cache entries are cleared before a sound instance is fetched, so the game builds a
    /// fresh one. When a play still throws, a Finalizer repairs the pool (replacing destroyed pool
    /// objects) and replays the call against the live manager. The retry is guarded so that a
    /// failure inside it is not rescued again.
    /// </summary>
    public static class AudioPoolRepair
    {
        /// <summary>
        /// Further per-sound caches the manager keeps, cleared by name when a sound is forgotten.
        /// </summary>
        private static readonly string[] PlainCaches =
        {
            "BusySounds", "m_originalClips", "OriginalVolumes", "m_originalPitches",
        };

        /// <summary>
        /// Where a live manager keeps its part of the pool.
        /// </summary>
        private static DictionaryExt<GlobalAudioManager.Sounds, GameObject> Prefabs(GlobalAudioManager m)
        {
            // Field lookups by name come back null through the as-cast when the stored value has a
            // different type, and every caller checks for that null before using the map.
            return SideLoader.At.GetField(m, "m_soundPrefabs")
                       as DictionaryExt<GlobalAudioManager.Sounds, GameObject>;
        }
        /// <summary>
        /// Each sound maps to a list of instances, and the list itself may be null; every reader
        /// skips a null list rather than iterating it.
        /// </summary>
        private static DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>> Instances(GlobalAudioManager m)
        {
            return SideLoader.At.GetField(m, "m_soundInstances")
                       as DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>>;
        }
        /// <summary>
        /// Only Forget reads this cache, and it removes the sound's entry without destroying the
        /// ambience sources it held.
        /// </summary>
        private static DictionaryExt<GlobalAudioManager.Sounds, List<AmbienceZoneSoundSource>> AmbienceInstances(GlobalAudioManager m)
        {
            return SideLoader.At.GetField(m, "m_ambienceZoneSoundInstances")
                       as DictionaryExt<GlobalAudioManager.Sounds, List<AmbienceZoneSoundSource>>;
        }

        /// <summary>
        /// Every original clip the manager holds, plus every pooled prefab and every cached
        /// instance, held for the rest of the session.
        /// </summary>
        private static readonly List<UnityEngine.Object> _pinned = new List<UnityEngine.Object>();

        /// <summary>One shout per sound, however often it throws.</summary>
        private static readonly HashSet<GlobalAudioManager.Sounds> _blamed =
            new HashSet<GlobalAudioManager.Sounds>();

        /// <summary>Breaks the retry cycle - a second rescue while one is already in flight.</summary>
        private static bool _retrying;

        /// <summary>The manager currently in use.</summary>
        private static GlobalAudioManager Manager()
        {
            // Every lookup of the manager goes through AudioManagerGuard.Live, so Rescue's
            // comparison against the manager that threw uses the same notion of the live one as
            // everything else.
            return AudioManagerGuard.Live();
        }

        /// <summary>
        /// Record every clip, pooled prefab and cached instance the live manager holds.
        /// The previous record is cleared first, so calling this again is harmless.
        /// </summary>
        public static void PinLoadedSounds()
        {
            // Clearing first means a second call replaces the record rather than appending
            // duplicates, and a call that then finds no manager leaves nothing pinned at all.
            _pinned.Clear();

            GlobalAudioManager manager = Manager();
            if (manager == null)
            {
                Plugin.Log?.LogWarning(
                    "[Audio] No audio manager could be found before the sweep - nothing pinned. " +
                    "Global.AudioManager was null and no GlobalAudioManager is loaded.");
                return;
            }

            // poolObjects counts prefabs and cached instances together, so three prefabs and two
            // instances are logged as five pooled prefab(s).
            int clips = 0;
            int poolObjects = 0;
            try
            {
                // m_originalClips is read as a plain IDictionary because only its values are
                // needed; a value that is not a UnityEngine.Object, or that Unity reports
                // destroyed, fails the null test and is not pinned.
                System.Collections.IDictionary originals =
                    SideLoader.At.GetField(manager, "m_originalClips") as System.Collections.IDictionary;
                if (originals != null)
                {
                    foreach (object value in originals.Values)
                    {
                        UnityEngine.Object clip = value as UnityEngine.Object;
                        if (clip != null)
                        {
                            _pinned.Add(clip);
                            clips++;
                        }
                    }
                }

                // The pooled prefabs.
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
                if (prefabs != null)
                {
                    foreach (GameObject prefab in prefabs.Values)
                    {
                        if (prefab != null)
                        {
                            _pinned.Add(prefab);
                            poolObjects++;
                        }
                    }
                }

                // The instances already cached.
                DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>> instances = Instances(manager);
                if (instances != null)
                {
                    foreach (List<SplitableSoundSource> list in instances.Values)
                    {
                        if (list == null)
                        {
                            continue;
                        }
                        foreach (SplitableSoundSource source in list)
                        {
                            if (source != null)
                            {
                                _pinned.Add(source);
                                poolObjects++;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure partway through returns without the summary line, and whatever was
                // added to _pinned before the throw stays there until the next call clears it.
                Plugin.Log?.LogMessage(
                    $"[Audio] Could not pin the loaded sounds before the sweep: {exception.Message}");
                return;
            }

            Plugin.Log?.LogMessage($"[Audio] {clips} clip(s) and {poolObjects} pooled prefab(s) pinned so the asset sweep leaves them alone.");
        }

        /// <summary>
        /// Check every pooled sound and drop anything broken, so the game rebuilds it on next use
        /// instead of throwing.
        /// </summary>
        public static void RepairAll()
        {
            // With no live manager there is nothing to check, and unlike PinLoadedSounds this
            // returns without logging.
            GlobalAudioManager manager = Manager();
            if (manager == null)
            {
                return;
            }

            int cleared = 0;

            try
            {
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
                if (prefabs == null)
                {
                    Plugin.Log?.LogWarning("[Audio] m_soundPrefabs could not be read - the pool cannot be checked for damage.");
                    return;
                }

                // Forget removes entries from prefabs during the loop, so the keys are copied
                // first; only sounds with a prefab entry are visited, so an instance cached
                // without one is never checked here.
                List<GlobalAudioManager.Sounds> keys = new List<GlobalAudioManager.Sounds>(prefabs.Keys);
                StringBuilder names = new StringBuilder();

                foreach (GlobalAudioManager.Sounds sound in keys)
                {
                    if (!IsBroken(manager, sound))
                    {
                        continue;
                    }
                    // Only the first six broken sounds are described: with ten broken, six detail
                    // lines appear while cleared still reaches ten.
                    if (cleared < 6)
                    {
                        // Describe runs before Forget so the log shows the damaged state rather
                        // than the emptied cache.
                        names.Append("\n    ").Append(Describe(manager, sound));
                    }
                    Forget(manager, sound);
                    cleared++;
                }

                Plugin.Log?.LogMessage(
                    $"[Audio] Pool checked after the sweep - {keys.Count} sound(s) cached, " +
                    $"{cleared} broken." + (names.Length == 0 ? "" : names.ToString()));
            }
            catch (Exception exception)
            {
                // A throw here ends the sweep early; sounds already forgotten stay forgotten and
                // the warning below is skipped.
                Plugin.Log?.LogMessage($"[Audio] Could not sweep the sound pool for damage: {exception.Message}");
                return;
            }

            if (cleared > 0)
            {
                Plugin.Log?.LogWarning(
                    $"[Audio] {cleared} sound(s) did not survive the asset sweep and have been cleared " +
                    "to be rebuilt on next use. Without this they would have played SILENTLY for the " +
                    "rest of the session - button clicks, armour, footsteps.");
            }
        }

        /// <summary>Whether the pool holds something that will throw the moment this sound plays.</summary>
        private static bool IsBroken(GlobalAudioManager manager, GlobalAudioManager.Sounds sound)
        {
            // Each check returns at the first problem found, and any exception while probing is
            // swallowed so the sound counts as healthy; a failed probe therefore never causes a
            // clear.
            try
            {
                // A destroyed prefab.
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
                // A present key whose value Unity reports destroyed is broken; a missing key is
                // left to the later checks.
                if (prefabs != null && prefabs.ContainsKey(sound) && prefabs[sound] == null)
                {
                    return true;
                }

                // A destroyed original clip.
                System.Collections.IDictionary originals = SideLoader.At.GetField(manager, "m_originalClips") as System.Collections.IDictionary;
                // The as-cast also gives null for a value that is not an AudioClip, so such an
                // entry is treated as broken too.
                if (originals != null && originals.Contains(sound) && (originals[sound] as AudioClip) == null)
                {
                    return true;
                }

                DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>> instances = Instances(manager);
                if (instances != null && instances.ContainsKey(sound))
                {
                    List<SplitableSoundSource> list = instances[sound];
                    if (list != null)
                    {
                        foreach (SplitableSoundSource source in list)
                        {
                            if (source == null)
                            {
                                return true;
                            }
                            // An instance whose GameObject survives can still have lost its
                            // AudioSource or the clip on it, which this catches separately from a
                            // destroyed instance.
                            AudioSource hardware = source.GetComponent<AudioSource>();
                            if (hardware == null || hardware.clip == null)
                            {
                                return true;
                            }
                            // An instance with no live per-listener sources cannot play.
                            DictionaryExt<SplitAudioListener, AudioSource> parts = source.RealSoundsPerListener;
                            // A null map and an empty one are both broken, so an instance with
                            // zero per-listener sources is cleared.
                            if (parts == null || parts.Count == 0)
                            {
                                return true;
                            }
                            // One destroyed per-listener source among several is enough to mark
                            // the whole sound broken.
                            for (int i = 0; i < parts.Count; i++)
                            {
                                if (parts.Values[i] == null)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        // ----------------------------------------------------------------------------------- dump

        private static string Alive(UnityEngine.Object o)
        {
            // Relies on Unity's overloaded null test, so a destroyed object prints DEAD even
            // though the reference itself is not null.
            return o == null ? "DEAD" : "ok";
        }

        /// <summary>One line of evidence per sound: is the pool object alive, do its instances still have clips.</summary>
        private static string Describe(GlobalAudioManager manager, GlobalAudioManager.Sounds sound)
        {
            // The line starts with the sound's enum name; everything after it is appended inside
            // one try, so a failure keeps the text gathered so far and adds the exception at the
            // end.
            StringBuilder line = new StringBuilder();
            line.Append(sound);

            // A null manager, or one Unity reports destroyed, stops here and is passed to
            // AudioManagerGuard.Identify instead of having its fields read.
            if (manager == null)
            {
                line.Append(" | MANAGER IS DEAD: ").Append(AudioManagerGuard.Identify(manager));
                return line.ToString();
            }

            try
            {
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
                if (prefabs == null)
                {
                    line.Append(" prefabs=unreadable");
                }
                else if (!prefabs.ContainsKey(sound))
                {
                    line.Append(" prefab=none");
                }
                else
                {
                    GameObject prefab = prefabs[sound];
                    line.Append(" prefab=").Append(Alive(prefab));
                    if (prefab != null)
                    {
                        AudioSource source = prefab.GetComponent<AudioSource>();
                        // The clip text is "no source" when the prefab has no AudioSource, DEAD
                        // when its clip is gone, and otherwise the clip's name; the scene name
                        // follows it.
                        line.Append("(clip=").Append(source == null ? "no source" : source.clip == null ? "DEAD" : source.clip.name)
                            .Append(", scene=").Append(prefab.scene.name).Append(")");
                    }
                }

                DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>> instances = Instances(manager);
                if (instances != null && instances.ContainsKey(sound) && instances[sound] != null)
                {
                    List<SplitableSoundSource> list = instances[sound];
                    line.Append(" instances=").Append(list.Count).Append("[");
                    // At most four instances are detailed: a list of seven prints instances=7[ and
                    // then only the first four entries, separated by semicolons.
                    for (int i = 0; i < list.Count && i < 4; i++)
                    {
                        SplitableSoundSource source = list[i];
                        if (i > 0) line.Append("; ");
                        if (source == null)
                        {
                            line.Append("DEAD");
                            continue;
                        }
                        AudioSource hardware = source.GetComponent<AudioSource>();
                        DictionaryExt<SplitAudioListener, AudioSource> parts = source.RealSoundsPerListener;
                        // real=-1 marks a null per-listener map and real=0 an empty one; IsBroken
                        // treats both as broken.
                        line.Append("real=").Append(parts == null ? -1 : parts.Count)
                            .Append(" clip=").Append(hardware == null ? "no source" : hardware.clip == null ? "DEAD" : hardware.clip.name)
                            .Append(" active=").Append(source.gameObject.activeInHierarchy)
                            .Append(" parent=").Append(source.transform.parent == null ? "none" : source.transform.parent.name)
                            .Append(" scene=").Append(source.gameObject.scene.name);
                        if (hardware != null)
                        {
                            line.Append(" vol=").Append(hardware.volume.ToString("0.00")).Append(" mute=").Append(hardware.mute)
                                .Append(" mixer=").Append(hardware.outputAudioMixerGroup == null ? "none" : hardware.outputAudioMixerGroup.name);
                        }
                    }
                    line.Append("]");
                }
                else
                {
                    line.Append(" instances=none");
                }

                System.Collections.IDictionary busy = SideLoader.At.GetField(manager, "BusySounds") as System.Collections.IDictionary;
                if (busy != null && busy.Contains(sound))
                {
                    // busy=-1 means the entry exists but its value is not a collection.
                    line.Append(" busy=").Append((busy[sound] as System.Collections.ICollection)?.Count ?? -1);
                }

                GameObject pool = SideLoader.At.GetField(manager, "m_soundPool") as GameObject;
                GameObject prefabPool = SideLoader.At.GetField(manager, "m_soundPrefabPool") as GameObject;
                line.Append(" | pool=").Append(Alive(pool)).Append(" prefabPool=").Append(Alive(prefabPool))
                    .Append(" managerScene=").Append(manager.gameObject.scene.name)
                    .Append(" splitListeners=").Append(manager.SplitListeners == null ? -1 : manager.SplitListeners.Count)
                    .Append(" listener.vol=").Append(AudioListener.volume).Append(" listener.pause=").Append(AudioListener.pause)
                    .Append(" timeScale=").Append(Time.timeScale);

                // The audio listeners currently enabled.
                int activeListeners = 0;
                // FindObjectsOfType returns only active objects, and disabled listeners are
                // skipped here, so the count is of listeners that are both active and enabled.
                foreach (AudioListener listener in UnityEngine.Object.FindObjectsOfType<AudioListener>())
                {
                    if (listener != null && listener.enabled)
                    {
                        activeListeners++;
                    }
                }
                line.Append(" activeListeners=").Append(activeListeners);

                // The exposed volume levels of the master mixer.
                if (manager.MasterMixer != null && GlobalAudioManager.VOLUME_EXPOSED_KEYS != null)
                {
                    // Only keys the mixer answers for are appended; when GetFloat returns false
                    // that key is left out of the line.
                    foreach (string key in GlobalAudioManager.VOLUME_EXPOSED_KEYS)
                    {
                        if (manager.MasterMixer.GetFloat(key, out float level))
                        {
                            line.Append(" ").Append(key).Append("=").Append(level.ToString("0.0"));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                line.Append(" (describe failed: ").Append(exception.GetType().Name).Append(": ").Append(exception.Message).Append(")");
            }

            return line.ToString();
        }

        // ----------------------------------------------------------------------------------- patch

        /// <summary>
        /// Runs when the original threw. Repairs the bit of the pool the game dereferenced and, if
        /// the game has swapped managers, retries the call against the live one.
        /// </summary>
        private static Exception Rescue(
            GlobalAudioManager manager,
            GlobalAudioManager.Sounds sound,
            Exception exception,
            string where,
            Action<GlobalAudioManager> retry)
        {
            // Every finalizer calls this, even when the original completed; a null exception means
            // there is nothing to rescue and the result is left untouched.
            if (exception == null)
            {
                return null;
            }
            // When the replay below calls a patched method that throws, that method's finalizer
            // arrives here, and returning the exception lets Harmony rethrow it into the outer
            // catch.
            if (_retrying)
            {
                // Already inside a retry - do not let the retry rescue itself into a loop.
                return exception;
            }

            // HashSet.Add returns false for a sound already logged, so repeated failures of one
            // sound produce a single error, with the state captured before any repair.
            if (_blamed.Add(sound))
            {
                Plugin.Log?.LogError(
                    $"[Audio] {where} THREW for '{sound}' - this sound was SILENT. " +
                    $"State before repair: {Describe(manager, sound)}\n" + exception);
            }

            GlobalAudioManager live = AudioManagerGuard.Live();
            // Returning null from a Harmony finalizer swallows the exception, so with no live
            // manager the call returns whatever result it already had.
            if (live == null)
            {
                return null;
            }

            // The exception is swallowed here as well, so this call keeps its prior result; only a
            // later call for the same sound benefits from the cleared cache and any rebuilt pool.
            if (ReferenceEquals(live, manager))
            {
                // The manager that threw is the live one: repair it in place.
                try { Forget(manager, sound); } catch { }

                // The pool objects are checked after Forget; if either is gone it is rebuilt and
                // PurgeAll drops every cached sound, not just the one that threw.
                GameObject pool = SideLoader.At.GetField(manager, "m_soundPool") as GameObject;
                GameObject prefabPool = SideLoader.At.GetField(manager, "m_soundPrefabPool") as GameObject;
                if (pool == null || prefabPool == null)
                {
                    RebuildPool(manager);
                    // The replacements are empty - everything cached under the old objects is gone too.
                    PurgeAll(manager);
                }
                return null;
            }

            // The game moved to a new manager and left the old one behind.
            _retrying = true;
            try
            {
                // The replay goes through the patched method on the live manager; its finalizer
                // sees _retrying and rethrows, and that exception is what the catch below
                // receives.
                retry(live);
                Plugin.Log?.LogMessage(
                    $"[Audio] {where}('{sound}') was replayed against the live manager and played.");
            }
            catch (Exception second)
            {
                Plugin.Log?.LogError($"[Audio] ...and the retry of '{sound}' failed too: {second.Message}");
            }
            finally
            {
                _retrying = false;
            }

            return null;
        }

        /// <summary>
        /// Drop every cached instance and prefab for a sound that has one the game can no longer use,
        /// so the pool rebuilds it rather than handing back Unity's "fake null".
        /// </summary>
        private static void Repair(GlobalAudioManager manager, GlobalAudioManager.Sounds sound)
        {
            // Unity's null test also stops here for a manager that has been destroyed.
            if (manager == null)
            {
                return;
            }

            // The pool objects themselves can be gone before any individual prefab is.
            GameObject pool = SideLoader.At.GetField(manager, "m_soundPool") as GameObject;
            GameObject prefabPool = SideLoader.At.GetField(manager, "m_soundPrefabPool") as GameObject;
            // This check comes before the per-sound one because with either pool object gone every
            // cached sound is suspect; the method returns after purging them all.
            if (pool == null || prefabPool == null)
            {
                RebuildPool(manager);
                // The replacements are empty - everything cached under the old objects is gone too.
                PurgeAll(manager);
                return;
            }

            DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
            // A sound with no prefab entry has nothing cached to drop, so a sound's first use
            // costs only this lookup.
            if (prefabs == null || !prefabs.ContainsKey(sound))
            {
                return;
            }

            // Only repair when something is ACTUALLY wrong.
            if (!IsBroken(manager, sound))
            {
                return;
            }

            // Unlike Rescue's error, this warning is logged on every repair rather than once per
            // sound.
            Forget(manager, sound);

            Plugin.Log?.LogWarning(
                $"[Audio] '{sound}' had a destroyed instance left in the sound pool - cleared so the " +
                "game can build it again. A scene this mod loaded and unloaded behind the menu took " +
                "it. Left alone this throws out of PlaySound for the rest of the session, and anything " +
                "that plays a sound before doing its real work loses that work.");
        }

        /// <summary>Drop one sound's cache entries so the game rebuilds a good one on next use.</summary>
        private static void Forget(GlobalAudioManager manager, GlobalAudioManager.Sounds sound)
        {
            // Destroy before dropping, so nothing the cache pointed at is leaked.
            try
            {
                // Each cache is handled in its own try, so a failure on one still lets the rest be
                // cleared; the prefab key is removed even when its object was already destroyed.
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
                if (prefabs != null && prefabs.ContainsKey(sound))
                {
                    GameObject prefab = prefabs[sound];
                    if (prefab != null)
                    {
                        UnityEngine.Object.Destroy(prefab);
                    }
                    prefabs.Remove(sound);
                }
            }
            catch { }

            try
            {
                DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>> instances = Instances(manager);
                if (instances != null && instances.ContainsKey(sound))
                {
                    List<SplitableSoundSource> list = instances[sound];
                    if (list != null)
                    {
                        foreach (SplitableSoundSource source in list)
                        {
                            if (source != null)
                            {
                                // Each instance's whole GameObject is destroyed, not just the
                                // component, and the key is removed afterwards even if its list
                                // was null.
                                UnityEngine.Object.Destroy(source.gameObject);
                            }
                        }
                    }
                    instances.Remove(sound);
                }
            }
            catch { }

            try
            {
                DictionaryExt<GlobalAudioManager.Sounds, List<AmbienceZoneSoundSource>> ambience = AmbienceInstances(manager);
                if (ambience != null && ambience.ContainsKey(sound))
                {
                    // Ambience sources are dropped from the map without being destroyed.
                    ambience.Remove(sound);
                }
            }
            catch { }

            // A name that resolves to no dictionary, or to one without this sound, is skipped
            // without logging.
            foreach (string name in PlainCaches)
            {
                try
                {
                    System.Collections.IDictionary dict = SideLoader.At.GetField(manager, name)
                        as System.Collections.IDictionary;
                    if (dict != null && dict.Contains(sound))
                    {
                        dict.Remove(sound);
                    }
                }
                catch { }
            }
        }

        /// <summary>Clear every cached sound so the pool rebuilds all of them on next use.</summary>
        private static void PurgeAll(GlobalAudioManager manager)
        {
            // cleared counts Forget calls rather than confirmed removals; if an exception stops
            // the loop, the sounds already forgotten are still counted and reported.
            int cleared = 0;
            try
            {
                DictionaryExt<GlobalAudioManager.Sounds, GameObject> prefabs = Prefabs(manager);
                if (prefabs == null)
                {
                    return;
                }
                // The keys are copied because Forget removes them from this same map.
                foreach (GlobalAudioManager.Sounds sound in new List<GlobalAudioManager.Sounds>(prefabs.Keys))
                {
                    Forget(manager, sound);
                    cleared++;
                }
            }
            catch { }

            if (cleared > 0)
            {
                Plugin.Log?.LogWarning(
                    $"[Audio] The sound pool object itself was destroyed - {cleared} cached sound(s) " +
                    "dropped so they are built fresh against the new one.");
            }
        }

        /// <summary>
        /// Put new pool objects under the manager when the old ones have gone.
        /// </summary>
        private static void RebuildPool(GlobalAudioManager manager)
        {
            try
            {
                // pool is rebuilt first because prefabPool is parented to it; a surviving pool is
                // reused as the new prefabPool's parent.
                GameObject pool = SideLoader.At.GetField(manager, "m_soundPool") as GameObject;
                if (pool == null)
                {
                    pool = new GameObject("SoundPool");
                    pool.transform.position = Vector3.zero;
                    // With worldPositionStays false the local position stays at zero, so the new
                    // pool sits at the manager's origin.
                    pool.transform.SetParent(manager.transform, false);
                    // The new object is written back into the private field so the manager's own
                    // code uses it.
                    SideLoader.At.SetField(manager, "m_soundPool", pool);
                }

                GameObject prefabPool = SideLoader.At.GetField(manager, "m_soundPrefabPool") as GameObject;
                if (prefabPool == null)
                {
                    prefabPool = new GameObject("SoundPrefabPool");
                    prefabPool.transform.position = Vector3.zero;
                    prefabPool.transform.SetParent(pool.transform, false);
                    SideLoader.At.SetField(manager, "m_soundPrefabPool", prefabPool);
                }

                Plugin.Log?.LogWarning(
                    "[Audio] The sound pool objects had been destroyed - replacements have been made " +
                    "under the manager. Without them every PlaySound in the game throws.");
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError($"[Audio] The sound pool could not be rebuilt: {exception}");
            }
        }

        /// <summary>Clears a broken cache entry before the game hands out a sound instance.</summary>
        [HarmonyPatch(typeof(GlobalAudioManager), "GetUsableSoundInstance")]
        public static class GetUsableSoundInstancePatch
        {
            /// <summary>
            /// Repair runs before the original picks an instance, and any exception is swallowed so
            /// the original still runs.
            /// </summary>
            private static void Prefix(GlobalAudioManager __instance, GlobalAudioManager.Sounds _sound)
            {
                try
                {
                    Repair(__instance, _sound);
                }
                catch { }
            }

            /// <summary>
            /// __result is copied into a local because a lambda cannot capture a ref parameter;
            /// without a replay the local keeps the original value and is written back unchanged.
            /// </summary>
            private static Exception Finalizer(
                GlobalAudioManager __instance,
                GlobalAudioManager.Sounds _sound,
                bool ambienceZone,
                Exception __exception,
                ref SplitableSoundSource __result)
            {
                SplitableSoundSource result = __result;
                Exception outcome = Rescue(__instance, _sound, __exception, "GetUsableSoundInstance",
                    live => { result = live.GetUsableSoundInstance(_sound, ambienceZone); });
                __result = result;
                return outcome;
            }
        }

        [HarmonyPatch(typeof(GlobalAudioManager), "PlaySoundAndFollow")]
        public static class PlaySoundAndFollowPatch
        {
            /// <summary>
            /// _traceHooked makes sure the sceneLoaded handler is added only once; _traced counts
            /// the calls logged since the last scene load.
            /// </summary>
            private static bool _traceHooked;
            private static int _traced;

            private static Exception Finalizer(
                GlobalAudioManager __instance,
                GlobalAudioManager.Sounds _sound,
                Transform toFollow,
                float FadeInTime,
                float _minVolume,
                float _maxVolume,
                float _minPitch,
                float _maxPitch,
                Exception __exception,
                ref SplitableSoundSource __result)
            {
                SplitableSoundSource result = __result;
                Exception outcome = Rescue(__instance, _sound, __exception, "PlaySoundAndFollow",
                    live => { result = live.PlaySoundAndFollow(_sound, toFollow, FadeInTime, _minVolume, _maxVolume, _minPitch, _maxPitch); });
                __result = result;
                return outcome;
            }

            /// <summary>Traces the first few calls after each scene load.</summary>
            private static void Postfix(GlobalAudioManager __instance, GlobalAudioManager.Sounds _sound, SplitableSoundSource __result)
            {
                try
                {
                    if (!_traceHooked)
                    {
                        _traceHooked = true;
                        SceneManager.sceneLoaded += (scene, mode) => { _traced = 0; };
                    }
                    // At most six calls are traced per scene load: the seventh and later return
                    // early until sceneLoaded resets the counter.
                    if (_traced >= 6)
                    {
                        return;
                    }
                    _traced++;
                    Plugin.Log?.LogMessage(
                        "[AudioTrace] PlaySoundAndFollow -> " + (__result == null ? "NULL" : "instance") +
                        " | " + Describe(__instance, _sound));
                }
                catch { }
            }
        }

        /// <summary>
        /// The second attribute selects the PlaySound overload taking a sound and five floats,
        /// matching the parameters this finalizer declares.
        /// </summary>
        [HarmonyPatch(typeof(GlobalAudioManager), "PlaySound")]
        [HarmonyPatch(new Type[] { typeof(GlobalAudioManager.Sounds), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) })]
        public static class PlaySoundPatch
        {
            private static Exception Finalizer(
                GlobalAudioManager __instance,
                GlobalAudioManager.Sounds _sound,
                float _fadeInTime,
                float _minVolume,
                float _maxVolume,
                float _minPitch,
                float _maxPitch,
                Exception __exception,
                ref SplitableSoundSource __result)
            {
                SplitableSoundSource result = __result;
                Exception outcome = Rescue(__instance, _sound, __exception, "PlaySound",
                    live => { result = live.PlaySound(_sound, _fadeInTime, _minVolume, _maxVolume, _minPitch, _maxPitch); });
                __result = result;
                return outcome;
            }
        }
    }
}
