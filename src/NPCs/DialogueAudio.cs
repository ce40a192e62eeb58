using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    // ===================================================================================
    // DIALOGUE VOICE LINES
    //
    // Clips are taken straight from their asset bundle: first the mod's SideLoader pack, then
    // the extra bundle folders beside it.
    // ===================================================================================
    public static class DialogueAudio
    {
        private static AudioSource _source;

        /// <summary>
        /// Default volume for pack clips; Caber clips are meant to be played louder through the
        /// volume overload.
        /// </summary>
        public const float Volume = 0.05f;

        public const float CaberVolume = 1.1f;

        private static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();

        // Subfolders of the mod's SideLoader\AssetBundles folder whose files are loaded as extra
        // voice bundles, keyed by file name.
        private static readonly string[] ExtraBundleFolders = { "Caber" };
        private static readonly Dictionary<string, AssetBundle> _extra = new Dictionary<string, AssetBundle>(System.StringComparer.OrdinalIgnoreCase);
        private static bool _extraScanned;

        /// <summary>
        /// Runs once per session, even if the path cannot be resolved, so a missing folder is
        /// reported only once.
        /// </summary>
        private static void ScanExtraFolders()
        {
            if (_extraScanned) return;
            _extraScanned = true;
            // The mod's own folder, beside the DLL.
            string assetDir;
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                assetDir = Path.Combine(dir, Path.Combine("SideLoader", "AssetBundles"));
            }
            catch (System.Exception ex) { Plugin.Log?.LogWarning("[DialogueAudio] Could not work out the AssetBundles path: " + ex.Message); return; }
            foreach (string folder in ExtraBundleFolders)
            {
                string full = Path.Combine(assetDir, folder);
                if (!Directory.Exists(full)) { Plugin.Log?.LogWarning("[DialogueAudio] No '" + folder + "' folder at " + full + " - those voice lines will be silent."); continue; }
                int loaded = 0, skipped = 0;
                foreach (string file in Directory.GetFiles(full))
                {
                    // Unity build side files sit beside the bundles and are not bundles
                    // themselves.
                    if (file.EndsWith(".meta") || file.EndsWith(".manifest")) continue;
                    string key = Path.GetFileName(file);
                    // Keyed by file name only, so a file whose name matches one already loaded is
                    // skipped.
                    if (_extra.ContainsKey(key)) continue;
                    AssetBundle ab = null;
                    try { ab = AssetBundle.LoadFromFile(file); }
                    catch (System.Exception ex) { Plugin.Log?.LogMessage("[DialogueAudio] '" + key + "' would not load: " + ex.Message); }
                    if (ab == null) { skipped++; continue; }
                    _extra[key] = ab; loaded++;
                }
                Plugin.Log?.LogMessage("[DialogueAudio] '" + folder + "': " + loaded + " bundle(s) loaded" + (skipped > 0 ? ", " + skipped + " not a bundle" : "") + ".");
            }
        }

        /// <summary>
        /// Loads a dialogue voice clip, caching the result. <paramref name="bundleName"/> is the
        /// bundle's name in the pack or its file name in an extra folder.
        /// Returns null - and logs, once - if it cannot be found.
        /// </summary>
        public static AudioClip Load(string bundleName)
        {
            // Clips, including misses, are cached for the whole session, so a bundle added later
            // is not seen until restart.
            if (string.IsNullOrEmpty(bundleName)) return null;
            if (_cache.TryGetValue(bundleName, out AudioClip cached)) return cached;

            AudioClip clip = null;
            SLPack pack = SL.GetSLPack(Plugin.ModFolderName);
            AssetBundle ab = null;
            if (pack != null) pack.AssetBundles.TryGetValue(bundleName, out ab);
            // The extra folders are only scanned when the pack has no such bundle, so a pack
            // bundle wins over a file with the same name.
            if (ab == null) { ScanExtraFolders(); _extra.TryGetValue(bundleName, out ab); }
            if (ab != null)
            {
                // A name is never typed - the clip is the bundle's first AudioClip.
                AudioClip[] clips = ab.LoadAllAssets<AudioClip>();
                if (clips != null && clips.Length > 0)
                {
                    // If the bundle holds several clips, the first one returned is used.
                    clip = clips[0];
                }
                else
                {
                    // A bundle can hold the clip off an AudioSource rather than as an
                    // AudioClip asset, so look for a source carrying one.
                    foreach (var go in ab.LoadAllAssets<GameObject>())
                    {
                        var src = go != null ? go.GetComponentInChildren<AudioSource>(true) : null;
                        if (src != null && src.clip != null) { clip = src.clip; break; }
                    }
                }
            }

            if (clip == null)
                Plugin.Log?.LogMessage("[DialogueAudio] Could not load a clip from bundle '" + bundleName +
                    "' - is the bundle in SideLoader\\AssetBundles\\ and the name correct?");

            _cache[bundleName] = clip;  // cache the miss too, so the log stays quiet
            return clip;
        }

        /// <summary>Plays an already-loaded clip through a single reusable 2D AudioSource.</summary>
        public static void PlayLocal(AudioClip clip) { PlayLocal(clip, Volume); }
        /// <summary>
        /// Every call stops whatever is playing, so a new voice line cuts off the previous one.
        /// </summary>
        public static void PlayLocal(AudioClip clip, float volume)
        {
            if (clip == null) return;
            if (_source == null)
            {
                var go = new GameObject("ElattDialogueAudio");
                Object.DontDestroyOnLoad(go);
                _source = go.AddComponent<AudioSource>();
                _source.spatialBlend   = 0f;    // 2D - dialogue should not be positional
                _source.playOnAwake    = false;
                _source.dopplerLevel   = 0f;
                // Lines keep playing while the game's audio listener is paused.
                _source.ignoreListenerPause = true;
            }
            _source.Stop();
            _source.clip   = clip;
            // Negative volumes are clamped to zero; values above 1, like CaberVolume, are passed
            // through unchanged.
            _source.volume = Mathf.Max(0f, volume);
            _source.Play();
        }
    }

    // ===================================================================================
    // TRAINER DIALOGUE SELECTION
    //
    // Before a conversation is played, the NPC's rebuilder (quest giver first, then trainer)
    // rebuilds its options and the running graph is registered on the controller.
    // ===================================================================================
    [HarmonyPatch(typeof(DialogueTreeController), nameof(DialogueTreeController.StartDialogue), new System.Type[] { typeof(IDialogueActor), typeof(System.Action<bool>) })]
    public static class TrainerDialogueStartPatch
    {
        private static readonly System.Reflection.FieldInfo InstancesField =
            typeof(GraphOwner).GetField("instances", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // Runs before the conversation starts, so the rebuilt options are what the graph plays.
        private static void Prefix(DialogueTreeController __instance)
        {
            // Quest givers carry their own rebuilder and take precedence.
            var quest = __instance.GetComponentInParent<Champions_of_Elatt.Quests.QuestGiverRebuilder>();
            // A quest giver missing a template or owner falls through to the trainer check below.
            if (quest != null && quest.Template != null && quest.Owner != null)
            {
                Plugin.Log?.LogMessage("[QuestDlg] StartDialogue: rebuilding quest merchant options.");
                quest.ForceRebuild();
                RegisterGraphInstance(__instance);
                Champions_of_Elatt.Quests.MonsoonScene.NoticeConversationOpened(quest.Owner, __instance);
                NpcTurnToSpeaker.NoticeConversationOpened(quest.Owner, __instance);
                CaberConversationPose.NoticeConversationOpened(quest.Owner, __instance);
                Champions_of_Elatt.Quests.RelicHunterQuest.NoticeDungeonConversationOpened();
                // Returns so an NPC that is both quest giver and trainer is not rebuilt twice.
                return;
            }
            var trainer = __instance.GetComponentInParent<TrainerDialogueRebuilder>();
            if (trainer == null || trainer.Template == null || trainer.Owner == null) return;
            trainer.ForceRebuild();

            RegisterGraphInstance(__instance);
            NpcTurnToSpeaker.NoticeConversationOpened(trainer.Owner, __instance);
        }

        // Writes the graph into the owner's private instances table, mapped to itself. If that
        // field is missing, the step is silently skipped.
        private static void RegisterGraphInstance(DialogueTreeController controller)
        {
            var graph = controller.graph;
            if (graph != null && InstancesField != null)
            {
                var table = InstancesField.GetValue(controller) as System.Collections.IDictionary;
                if (table != null) table[graph] = graph;
            }
        }
    }

    // Diagnostics: logs which dialogue graph is played, its node count and its prime node.
    [HarmonyPatch(typeof(Graph), nameof(Graph.StartGraph))]
    public static class DialogueDiagnostics
    {
        private static void Prefix(Graph __instance)
        {
            // Only DialogueTreeExt graphs are logged; other graphs pass through without output.
            if (!(__instance is DialogueTreeExt)) return;
            Plugin.Log?.LogMessage("[TrainerDlg] PLAY graph '" + __instance.name + "' graphID=" + __instance.GetInstanceID()
                + " nodeCount=" + (__instance.allNodes != null ? __instance.allNodes.Count : -1)
                + " prime=" + (__instance.primeNode != null ? __instance.primeNode.GetType().Name : "null"));
        }
    }

    // Skips SideLoader's custom character cleanup while a scene load is this mod's own background
    // load, so this mod's NPCs are not destroyed by it.
    [HarmonyPatch]
    public static class DonorLoadCleanupPatch
    {
        /// <summary>
        /// If SideLoader's method is not found, the null return leaves the patch unapplied and the
        /// error is logged.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            var m = AccessTools.Method(typeof(CustomCharacters), "CleanupCharacters");
            if (m == null) Plugin.Log?.LogError("[Ambush] SideLoader's CleanupCharacters could not be found - this mod's NPCs will be destroyed by background scene loads.");
            return m;
        }

        static bool Prefix()
        {
            // Cleanup runs as usual for every scene load except this mod's background loads.
            if (!CoopGate.BackgroundSceneLoad) return true;
            Plugin.Log?.LogMessage("[Ambush] Skipping SideLoader's character cleanup - this is our own background load, not the player going anywhere.");
            return false;
        }
    }
}
