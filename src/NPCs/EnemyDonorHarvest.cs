using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Fetches creatures the game does not leave lying around, by loading the scene that holds them.
    ///
    /// Many bodies in Outward belong to creatures that exist in exactly ONE scene.
    /// `EliteImmaculate` lives only in `EmercarDungeonsBosses`; `ImmaculateMace` only
    /// in `AntiqueField_Dungeon4`; the `IlluminatorHorror`s only in `Emercar_Dungeon3`.
    /// Until one of those scenes is loaded there is nothing to copy, and nothing to
    /// copy from means an empty slot.
    ///
    /// Each donor scene is loaded additively, its scenery, cameras, lights and audio
    /// listeners are switched off, the bodies are copied, and the scene is unloaded again.
    /// The fetch stops as soon as a save has been entered.
    /// </summary>
    public static class EnemyDonorHarvest
    {
        /// <summary>Let everything a scene instantiates at startup run before it is harvested.</summary>
        public const float SettleSeconds = 1.5f;

        /// <summary>
        /// Never fetch more scenes than this in one run, even if they are all missing.
        /// Every one is a full additive scene load and an unload.
        /// </summary>
        public const int MaxScenesPerRun = 6;

        /// <summary>
        /// This is never reset, so the breadcrumb is checked once per session.
        /// </summary>
        private static bool _breadcrumbChecked;

        /// <summary>How long the "all done" line stays up before it is taken down.</summary>
        private const float DoneMessageSeconds = 2.5f;

        private static bool _showingNotice;

        /// <summary>`GlobalAudioManager.Sounds` member that plays Outward's own main-menu theme.</summary>
        public const string MenuTheme = "BGM_OutwardTheme";

        /// <summary>
        /// Set once the fetch has loaded a scene. Lets <see cref="RestoreMenuTheme"/> stay
        /// quiet when nothing here ever touched the theme at all.
        /// </summary>
        private static bool _disturbedTheMenu;
        /// <summary>
        /// This is true when the current fetch began with no local player.
        /// </summary>
        private static bool _startedAtMenu;

        /// <summary>Once set, the fetch stops loading scenes.</summary>
        public static bool PlayerLeftTheMenu;

        /// <summary>The character creation presets as the game resolves them, captured before any donor scene is loaded.</summary>
        private static CharacterVisualsPresets _pinnedPresets;

        /// <summary>
        /// A file naming the donor scene being loaded right now. If the game dies during
        /// that load, the file is still there at the next launch.
        /// </summary>
        private static string BreadcrumbPath
        {
            get
            {
                try
                {
                    // Any failure to build the path gives null, and every breadcrumb step then
                    // does nothing.
                    return Path.Combine(Paths.ConfigPath, "ChampionsOfElatt_donor_crash.txt");
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>Once per session: a scene named in a leftover breadcrumb is never opened again this session.</summary>
        private static void CheckBreadcrumb()
        {
            // The file is read only once per session. A breadcrumb written later in the session is
            // handled at the next launch.
            if (_breadcrumbChecked) return;
            _breadcrumbChecked = true;

            string path = BreadcrumbPath;
            if (string.IsNullOrEmpty(path)) return;

            try
            {
                if (!File.Exists(path)) return;
                string crashedScene = File.ReadAllText(path).Trim();
                // The file is deleted as soon as it is read, so a poisoned scene is skipped for
                // this session only and is tried again the launch after.
                File.Delete(path);
                // An empty file poisons nothing.
                if (string.IsNullOrEmpty(crashedScene)) return;

                // _poisoned is checked in FetchMissing before _tried, so a poisoned scene is never
                // visited.
                _poisoned.Add(crashedScene);
                Plugin.Log?.LogError("[Ambush] '" + crashedScene + "' was being loaded when the game died last launch - it will NOT be opened again this session, and whatever enemy comes from it will be missing. Delete '"
                    + path + "' to try it once more.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Ambush] Could not read the donor breadcrumb: " + ex.Message);
            }
        }

        private static void DropBreadcrumb(string sceneName)
        {
            string path = BreadcrumbPath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                File.WriteAllText(path, sceneName);
            }
            catch
            {
            }
        }

        private static void ClearBreadcrumb()
        {
            string path = BreadcrumbPath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>Shows the text on the game's own connection screen.</summary>
        private static void ShowNotice(string text)
        {
            try
            {
                MenuManager menu = MenuManager.Instance;
                if (menu == null) return;
                menu.ShowConnectionScreen(text);
                _showingNotice = true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not show the loading notice: " + ex.Message);
            }
        }

        private static void HideNotice()
        {
            // The flag keeps ShowConnectionScreen(false) from being called when no notice was ever
            // shown.
            if (!_showingNotice) return;
            _showingNotice = false;
            try
            {
                MenuManager.Instance?.ShowConnectionScreen(false);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not hide the loading notice: " + ex.Message);
            }
        }

        /// <summary>One donor: the creature's game name, and the scene it lives in.</summary>
        public class Donor
        {
            public readonly string Body;
            public readonly string Scene;
            public Donor(string body, string scene) { Body = body; Scene = scene; }
        }

        public static readonly Donor[] Donors = new Donor[]
        {
            new Donor("EliteImmaculate", "EmercarDungeonsBosses"),
            new Donor("ImmaculateMace", "AntiqueField_Dungeon4"),
            new Donor("ImmaculateSword", "AntiqueField_Dungeon4"),
            new Donor("IlluminatorHorror (1)", "Emercar_Dungeon3"),
            new Donor("IlluminatorHorror (2)", "Emercar_Dungeon3"),
            new Donor("IlluminatorHorror (3)", "Emercar_Dungeon3"),
            new Donor("IlluminatorHorror (4)", "Emercar_Dungeon3"),
            new Donor("ShellHorror (2)", "Emercar_Dungeon3"),
            new Donor("ShellHorror (3)", "Emercar_Dungeon3"),
            new Donor("ShellHorror_NIxgJCDhDE2HlcU1YhW0Ww", "Emercar_Dungeon3"),
        };

        /// <summary>Scenes that were being loaded when the game died last launch.</summary>
        private static readonly HashSet<string> _poisoned = new HashSet<string>();

        /// <summary>Scenes already visited this session.</summary>
        private static readonly HashSet<string> _tried = new HashSet<string>();

        /// <summary>Screen-space shadow effects switched off for want of a sun, to be switched back on later.</summary>
        private static readonly List<SEScreenSpaceShadows> _disabledShadowEffects = new List<SEScreenSpaceShadows>();

        /// <summary>
        /// Everything about the title screen's lighting, captured BEFORE any donor scene is loaded
        /// and put back when the fetch ends, so a donor's fog and ambient light do not stay behind.
        /// </summary>
        private struct LightingSnapshot
        {
            private Light _sun;
            private Material _skybox;
            private UnityEngine.Rendering.AmbientMode _ambientMode;
            private Color _ambientLight;
            private Color _ambientSky;
            private Color _ambientEquator;
            private Color _ambientGround;
            private float _ambientIntensity;
            private float _reflectionIntensity;
            private bool _fog;
            private Color _fogColor;
            private bool _taken;

            public static LightingSnapshot Take()
            {
                LightingSnapshot s = default(LightingSnapshot);
                try
                {
                    s._sun = RenderSettings.sun;
                    s._skybox = RenderSettings.skybox;
                    s._ambientMode = RenderSettings.ambientMode;
                    s._ambientLight = RenderSettings.ambientLight;
                    s._ambientSky = RenderSettings.ambientSkyColor;
                    s._ambientEquator = RenderSettings.ambientEquatorColor;
                    s._ambientGround = RenderSettings.ambientGroundColor;
                    s._ambientIntensity = RenderSettings.ambientIntensity;
                    s._reflectionIntensity = RenderSettings.reflectionIntensity;
                    s._fog = RenderSettings.fog;
                    s._fogColor = RenderSettings.fogColor;
                    s._taken = true;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[Ambush] Could not save the menu's lighting before the fetch: "
                        + ex.Message + " - it will be left as the donor scenes leave it.");
                }
                return s;
            }

            public void Restore()
            {
                if (!_taken) return;
                try
                {
                    // Only put the sun back if the menu had one - it may have been absent to begin with.
                    if (_sun != null) RenderSettings.sun = _sun;
                    RenderSettings.skybox = _skybox;
                    RenderSettings.ambientMode = _ambientMode;
                    RenderSettings.ambientLight = _ambientLight;
                    RenderSettings.ambientSkyColor = _ambientSky;
                    RenderSettings.ambientEquatorColor = _ambientEquator;
                    RenderSettings.ambientGroundColor = _ambientGround;
                    RenderSettings.ambientIntensity = _ambientIntensity;
                    RenderSettings.reflectionIntensity = _reflectionIntensity;
                    RenderSettings.fog = _fog;
                    RenderSettings.fogColor = _fogColor;

                    Plugin.Log?.LogMessage("[Ambush] The menu's lighting has been put back the way the fetch found it"
                        + (_sun == null ? " (it had no sun to begin with)." : "."));
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[Ambush] Could not restore the menu's lighting: " + ex.Message);
                }
            }
        }

        /// <summary>True while a fetch is running, so two can never overlap.</summary>
        public static bool Running { get; private set; }

        /// <summary>
        /// Put Outward's own theme back once the fetch has run.
        /// Does nothing once play has started, or when the fetch never loaded a scene.
        /// </summary>
        private static void RestoreMenuTheme()
        {
            // This runs only when a scene was loaded, the fetch began at the menu, and no local
            // player exists yet. Music is never changed under a running save.
            if (!_disturbedTheMenu || !_startedAtMenu || CommittedToSave) return;
            // This is cleared before the attempt, so a failed or unparsable restore is not
            // retried.
            _disturbedTheMenu = false;

            try
            {
                GlobalAudioManager.Sounds theme;
                // Enum.TryParse is case-sensitive here. The name must match a
                // GlobalAudioManager.Sounds member exactly.
                if (!Enum.TryParse(MenuTheme, out theme))
                {
                    Plugin.Log?.LogMessage("[Ambush] '" + MenuTheme
                        + "' is not a GlobalAudioManager.Sounds name - the title screen stays as the fetch left it.");
                    return;
                }
                Global.AudioManager.PlayEventMusic(theme);
                Plugin.Log?.LogMessage("[Ambush] The fetch is done - '" + MenuTheme + "' restored.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not restore the title theme: " + e.Message);
            }
        }

        /// <summary>
        /// True when the fetch must stop loading: a save has been entered, the character
        /// creation screen is open, or the player has left the menu.
        /// </summary>
        private static bool Interrupted
        {
            get
            {
                return CommittedToSave || CharacterCreationGuard.Open || PlayerLeftTheMenu;
            }
        }

        /// <summary>True once a fetch that began at the menu finds a local player.</summary>
        private static bool CommittedToSave
        {
            // A fetch started with a player already present never counts as committed, so only the
            // other two conditions can stop it.
            get { return _startedAtMenu && HasLocalPlayer; }
        }

        private static bool HasLocalPlayer
        {
            get
            {
                return CharacterManager.Instance != null
                    && CharacterManager.Instance.GetFirstLocalCharacter() != null;
            }
        }

        /// <summary>
        /// Load, copy, unload - until every body in <paramref name="wanted"/> is cached or the
        /// scenes are used up.
        /// </summary>
        public static IEnumerator FetchMissing(IEnumerable<string> wanted)
        {
            // Any second call while one fetch runs returns at once. Running is reset only in
            // finally.
            if (Running) yield break;
            Running = true;
            CheckBreadcrumb();
            // This is read once at start. Every notice and the theme restore depend on it for the
            // rest of the run.
            _startedAtMenu = !HasLocalPlayer;

            // This stays true until the finally block clears it, so every early exit resets it.
            CoopGate.BackgroundSceneLoad = true;

            // The old priority is kept and put back in finally.
            ThreadPriority previousLoadingPriority = Application.backgroundLoadingPriority;
            Application.backgroundLoadingPriority = ThreadPriority.Low;

            // The lighting has to be captured BEFORE any donor loads, or it is already their dungeon's.
            LightingSnapshot menuLighting = LightingSnapshot.Take();

            // Pin the preset asset BEFORE any donor loads.
            PinCreationPresets();

            try
            {
                var missing = new List<string>();
                // Duplicates and already cached names are dropped. With an empty input, only
                // missing effects can start a fetch.
                foreach (var name in wanted)
                    if (!EnemyTemplates.Has(name) && !missing.Contains(name))
                        missing.Add(name);

                // Effects are fetched in the same run, only when one is missing.
                List<string> wantedFx = SceneFXLibrary.Missing();

                if (missing.Count == 0 && wantedFx.Count == 0)
                {
                    Plugin.Log?.LogMessage("[Ambush] Every body and effect is already cached - no fetch needed.");
                    // This exit still passes through finally, which restores the priority and
                    // lighting and clears the gate.
                    yield break;
                }

                if (missing.Count > 0)
                    Plugin.Log?.LogMessage("[Ambush] " + missing.Count + " body/bodies missing ("
                        + string.Join(", ", missing.ToArray()) + ") - fetching from donor scenes.");

                if (wantedFx.Count > 0)
                    Plugin.Log?.LogMessage("[SceneFX] " + wantedFx.Count + " effect(s) missing ("
                        + string.Join(", ", wantedFx.ToArray()) + ") - fetching as well.");

                // The notice is shown on the title screen only.
                if (_startedAtMenu)
                    ShowNotice("Champions of Elatt is preparing the questline's enemies."
                        + "\n\nPlease wait a moment - do not load a save yet.");

                List<string> order = ScenesFor(missing);

                // The effects' home scenes, appended after the bodies'.
                var seen = new HashSet<string>(order);
                foreach (string scene in SceneFXLibrary.MissingScenes())
                {
                    if (string.IsNullOrEmpty(scene)) continue;
                    if (seen.Add(scene)) order.Add(scene);
                }

                if (order.Count == 0)
                {
                    Plugin.Log?.LogWarning("[Ambush] None of the missing enemies has a donor scene. "
                        + "Add them to EnemyDonorHarvest.Donors.");
                    yield break;
                }

                int donorsDone = 0;
                foreach (string sceneName in order)
                {
                    // The cap counts visits, not entries in order. With eight scenes queued, at
                    // most six are opened and the rest wait for the next fetch.
                    if (donorsDone >= MaxScenesPerRun)
                        break;

                    if (Interrupted)
                    {
                        Plugin.Log?.LogMessage("[Ambush] A save has loaded - abandoning the fetch with " + donorsDone
                            + " scene(s) done. It will run again at the next menu.");
                        yield break;
                    }

                    if (_poisoned.Contains(sceneName))
                    {
                        Plugin.Log?.LogWarning("[Ambush] Skipping '" + sceneName
                            + "' - it crashed the game the last time it was opened. See CheckBreadcrumb.");
                        continue;
                    }

                    // _tried lasts for the whole session. A scene visited by an earlier fetch is
                    // never reloaded, even if a body it should have given is still missing.
                    if (!_tried.Add(sceneName)) continue;        // already visited - do not loop on it

                    // This is set before the load, so RestoreMenuTheme runs even if the visit
                    // fails part way.
                    _disturbedTheMenu = true;

                    // The counter rises before the visit, so a scene that fails still counts
                    // against MaxScenesPerRun. Skipped (poisoned or already tried) scenes do not
                    // count. The notice shows "Loading n of order.Count"; because skipped scenes
                    // still count in order.Count, the last number shown can be below the total.
                    donorsDone++;
                    if (_startedAtMenu)
                        ShowNotice("Champions of Elatt is preparing the questline's enemies."
                            + "\n\nLoading " + donorsDone + " of " + order.Count
                            + "...\n\nPlease wait a moment - do not load a save yet.");

                    yield return Visit(sceneName);

                    // A visit cut short is not counted as tried, so it can run again later.
                    if (Interrupted) _tried.Remove(sceneName);

                    // This ends up true only when every effect and every wanted body is cached.
                    // That is the signal to stop early.
                    bool allCached = SceneFXLibrary.HasAll;
                    if (allCached)
                        foreach (var n in missing)
                            if (!EnemyTemplates.Has(n)) { allCached = false; break; }

                    if (allCached)
                    {
                        Plugin.Log?.LogMessage("[Ambush] Everything fetched after " + donorsDone + " scene(s).");
                        yield break;
                    }
                }

                // The ready notice is held for DoneMessageSeconds, and then finally hides it. An
                // early exit skips it.
                if (_startedAtMenu)
                {
                    ShowNotice("Champions of Elatt is ready.\n\nYou can load your save now.");
                    yield return new WaitForSeconds(DoneMessageSeconds);
                }

                {
                    List<string> fxStillMissing = SceneFXLibrary.Missing();
                    if (fxStillMissing.Count > 0)
                        Plugin.Log?.LogWarning("[SceneFX] Still missing after " + donorsDone
                            + " scene(s): " + string.Join(", ", fxStillMissing.ToArray())
                            + ". Either the scene in SceneFXLibrary.Catalogue is wrong for them, or the name has "
                            + "changed - find it again with the World FX Tester (-1914).");

                    var bodiesStillMissing = new List<string>();
                    foreach (var n in missing)
                        if (!EnemyTemplates.Has(n)) bodiesStillMissing.Add(n);
                    if (bodiesStillMissing.Count > 0)
                        Plugin.Log?.LogWarning("[Ambush] Still missing after " + donorsDone
                            + " donor scene(s): " + string.Join(", ", bodiesStillMissing.ToArray())
                            + ". Either the donor scene in EnemyDonorHarvest.Donors is wrong for them, or their "
                            + "name does not match what the game calls them - press F11 while you can SEE "
                            + "one to get its exact name.");
                }
            }
            finally
            {
                // The order matters. The notice is hidden first, then the music and lighting are
                // restored, and shadow effects come back only after the sun is back in place.
                HideNotice();

                RestoreMenuTheme();

                Application.backgroundLoadingPriority = previousLoadingPriority;

                // The lighting is restored before RestoreRenderEffects, so the menu's sun exists
                // when the effects look for it.
                menuLighting.Restore();

                // Shadow effects switched off for want of a sun (see RepairRenderEffects)
                // never re-enable themselves - put them back now nothing of ours is loading.
                RestoreRenderEffects();

                CoopGate.BackgroundSceneLoad = false;
                Running = false;
            }
        }

        /// <summary>
        /// If the donor scene has become the active scene, hands that role back to another
        /// loaded scene, so nothing built now is adopted by a scene about to be unloaded.
        /// </summary>
        private static void RestoreActiveScene(string donorName)
        {
            try
            {
                // The name is compared without case. Any other loaded, valid scene is taken,
                // namely the first one found by index.
                if (!string.Equals(SceneManager.GetActiveScene().name, donorName, StringComparison.OrdinalIgnoreCase))
                    return;

                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    Scene other = SceneManager.GetSceneAt(i);
                    if (other.IsValid() && other.isLoaded
                        && !string.Equals(other.name, donorName, StringComparison.OrdinalIgnoreCase))
                    {
                        SceneManager.SetActiveScene(other);
                        Plugin.Log?.LogMessage("[Ambush] '" + donorName + "' had taken over as the active scene - handed it back to '"
                            + other.name + "' so nothing built now is adopted by a scene that is about to be unloaded.");
                        return;
                    }
                }

                Plugin.Log?.LogWarning("[Ambush] '" + donorName
                    + "' is the active scene and there is no other loaded scene to hand it back to - anything instantiated now would be lost with it.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not restore the active scene: " + ex.Message);
            }
        }

        /// <summary>Loads one donor scene additively, harvests it and unloads it again.</summary>
        private static IEnumerator Visit(string sceneName)
        {
            Plugin.Log?.LogMessage("[Ambush] Loading donor scene '" + sceneName + "'...");
            // The breadcrumb is written before LoadSceneAsync and cleared only after unloading. If
            // the process dies anywhere in between, the file survives, and CheckBreadcrumb poisons
            // this scene at the next launch.
            DropBreadcrumb(sceneName);

            AsyncOperation load = null;
            bool failed = false;
            try
            {
                load = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not load '" + sceneName + "': " + ex.Message);
                failed = true;
            }

            // A load that throws or returns null never started, so the breadcrumb must be cleared.
            // Otherwise a harmless failure would poison the scene as if it had crashed.
            if (failed)
            {
                ClearBreadcrumb();
                yield break;
            }

            if (load == null)
            {
                Plugin.Log?.LogMessage("[Ambush] '" + sceneName + "' is not loadable - skipped.");
                ClearBreadcrumb();
                yield break;
            }

            while (!load.isDone)
                yield return null;

            // This must come before Neutralise and the harvest. Copies made while the donor is the
            // active scene would belong to it and vanish with the unload.
            RestoreActiveScene(sceneName);
            Neutralise(sceneName);

            // This is checked after Neutralise, so a scene unloaded early has already had its
            // cameras and listeners switched off.
            if (Interrupted)
            {
                Plugin.Log?.LogMessage("[Ambush] Interrupted during '" + sceneName + "' - unloading it.");
                yield return Unload(sceneName);
                ClearBreadcrumb();
                yield break;
            }

            // The wait happens after Neutralise. Creatures spawned during the wait still run their
            // startup, but no donor camera draws in the meantime.
            yield return new WaitForSeconds(SettleSeconds);

            // Each harvest step is wrapped on its own. A throw in one still lets the others run
            // and the scene be unloaded.
            int bodies = 0;
            try
            {
                bodies = EnemyTemplates.Harvest();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Harvest threw in '" + sceneName + "': " + ex.Message);
            }

            try
            {
                SceneFXLibrary.Harvest(true);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[SceneFX] Harvest threw in '" + sceneName + "': " + ex.Message);
            }

            Plugin.Log?.LogMessage("[Ambush] '" + sceneName + "' gave " + bodies + " body/bodies.");

            try
            {
                EnemyTemplates.Catalogue(sceneName);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not catalogue '" + sceneName + "': " + ex.Message);
            }

            yield return Unload(sceneName);
            ClearBreadcrumb();
        }

        /// <summary>Unloads a donor scene and releases the assets it leaves behind.</summary>
        private static IEnumerator Unload(string sceneName)
        {
            AsyncOperation unload = null;
            try
            {
                unload = SceneManager.UnloadSceneAsync(sceneName);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not unload '" + sceneName + "': " + ex.Message);
            }

            // If the unload could not start, asset release and repair still run.
            if (unload != null)
                while (!unload.isDone)
                    yield return null;

            // Sounds are pinned before UnloadUnusedAssets, and the pools are repaired after it.
            // Reversing these steps would let the release take audio the game still uses.
            AudioPoolRepair.PinLoadedSounds();
            AsyncOperation release = Resources.UnloadUnusedAssets();
            while (release != null && !release.isDone)
                yield return null;

            AudioPoolRepair.RepairAll();
            // A full collection after every scene helps keep memory from piling up across several
            // donors.
            GC.Collect();
            yield return null;

            // Runs after every unload, because removing a donor can leave a shadow effect pointing
            // at a sun that no longer exists.
            RepairRenderEffects("after unloading '" + sceneName + "'");
            Plugin.Log?.LogMessage("[Ambush] '" + sceneName + "' unloaded and its unused assets released.");
        }

        /// <summary>
        /// Switches off every root of the donor scene that holds no creature, and the cameras,
        /// image effects, lights and audio listeners of the roots that do.
        /// </summary>
        private static void Neutralise(string sceneName)
        {
            Scene scene;
            try
            {
                scene = SceneManager.GetSceneByName(sceneName);
            }
            catch
            {
                return;
            }
            // A scene that is not valid or not loaded is left as it is, and nothing is logged.
            if (!scene.IsValid() || !scene.isLoaded) return;

            int cameras = 0;
            int lights = 0;
            int listeners = 0;
            int effects = 0;
            int scenery = 0;
            int kept = 0;

            try
            {
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null) continue;

                    // A root with no Character anywhere beneath it, inactive ones included, is
                    // pure scenery. It is switched off only if it renders something, or holds a
                    // camera, light or audio listener, and is still active. Roots that hold a
                    // creature stay active so the creature can be
                    // copied, and only their cameras, lights and listeners are silenced.
                    if (root.GetComponentInChildren<Character>(true) == null)
                    {
                        if (root.activeSelf && (root.GetComponentInChildren<Renderer>(true) != null
                            || root.GetComponentInChildren<Camera>(true) != null
                            || root.GetComponentInChildren<Light>(true) != null
                            || root.GetComponentInChildren<AudioListener>(true) != null))
                        {
                            root.SetActive(false);
                            scenery++;
                        }
                        continue;
                    }

                    kept++;

                    foreach (Camera cam in root.GetComponentsInChildren<Camera>(true))
                    {
                        if (cam == null || !cam.enabled) continue;
                        // Every enabled MonoBehaviour on the camera is treated as an image effect
                        // and disabled along with it.
                        foreach (MonoBehaviour effect in cam.GetComponents<MonoBehaviour>())
                        {
                            if (effect == null || !effect.enabled) continue;
                            effect.enabled = false;
                            effects++;
                        }
                        cam.enabled = false;
                        cameras++;
                    }

                    foreach (Light light in root.GetComponentsInChildren<Light>(true))
                    {
                        if (light == null || !light.enabled) continue;
                        light.enabled = false;
                        lights++;
                    }

                    foreach (AudioListener listener in root.GetComponentsInChildren<AudioListener>(true))
                    {
                        if (listener == null || !listener.enabled) continue;
                        listener.enabled = false;
                        listeners++;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Ambush] Could not fully neutralise '" + sceneName + "': " + ex.Message);
            }

            Plugin.Log?.LogMessage("[Ambush] '" + sceneName + "' neutralised for harvesting - "
                + scenery + " scenery root(s) switched off, " + kept + " kept for their creatures; "
                + cameras + " camera(s), " + effects + " image effect(s), " + lights + " light(s) and "
                + listeners + " audio listener(s) off. It is here to be copied from, not drawn.");
        }

        /// <summary>Switches off every screen-space shadow effect that has been left without a sun.</summary>
        private static void RepairRenderEffects(string when)
        {
            int switchedOff = 0;
            try
            {
                foreach (SEScreenSpaceShadows effect in Object.FindObjectsOfType<SEScreenSpaceShadows>())
                {
                    // Only enabled effects with no sun are touched. Each is remembered so
                    // RestoreRenderEffects can turn it back on.
                    if (effect == null || !effect.enabled || effect.sun != null) continue;
                    effect.enabled = false;
                    _disabledShadowEffects.Add(effect);
                    switchedOff++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Ambush] Could not check the screen-space shadow effects " + when + ": " + ex.Message);
                return;
            }

            if (switchedOff > 0)
                Plugin.Log?.LogWarning("[Ambush] " + switchedOff + " screen-space shadow effect(s) were left without a sun "
                    + when + " and have been switched off. Unchecked, each one throws out of OnPreRender and leaks a CommandBuffer every frame - that is what crashed the game at the menu, not the loading itself.");
        }

        /// <summary>Switches the shadow effects turned off by <see cref="RepairRenderEffects"/> back on where they have a sun again.</summary>
        private static void RestoreRenderEffects()
        {
            if (_disabledShadowEffects.Count == 0) return;

            int restored = 0;
            foreach (SEScreenSpaceShadows effect in _disabledShadowEffects)
            {
                if (effect == null) continue;
                try
                {
                    // An effect still without a sun is left off, and it is dropped from the list
                    // by the Clear below either way.
                    if (effect.sun == null) continue;
                    effect.enabled = true;
                    restored++;
                }
                catch
                {
                }
            }
            // The list is emptied every time, so an effect is re-enabled at most once per
            // disabling.
            _disabledShadowEffects.Clear();

            if (restored > 0)
                Plugin.Log?.LogMessage("[Ambush] " + restored
                    + " screen-space shadow effect(s) switched back on - the menu's own sun is back, so they have something to point at again.");
        }

        private static void PinCreationPresets()
        {
            try
            {
                // This is read before any donor loads, so the presets held are the menu's own and
                // not whatever a donor scene resolves.
                _pinnedPresets = CharacterManager.CharacterVisualsPresets;
                Plugin.Log?.LogMessage(_pinnedPresets != null
                    ? "[Ambush] Character creation presets loaded and pinned before the fetch."
                    : "[Ambush] Character creation presets could not be loaded before the fetch - the appearance sliders may need the repair at the panel instead.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not pin the creation presets: " + ex.Message);
            }
        }

        /// <summary>The donor scenes for the given enemies, skipping the scene that is already active.</summary>
        private static List<string> ScenesFor(IEnumerable<string> enemies)
        {
            var scenes = new List<string>();
            string activeScene = SceneManagerHelper.ActiveSceneName;
            foreach (string enemy in enemies)
            {
                foreach (Donor donor in Donors)
                {
                    // Names must match exactly. A donor whose scene is already active is skipped,
                    // because its creatures are already there to copy.
                    if (donor.Body == enemy && !string.IsNullOrEmpty(donor.Scene)
                        && donor.Scene != activeScene && !scenes.Contains(donor.Scene))
                        scenes.Add(donor.Scene);
                }
            }
            return scenes;
        }

        /// <summary>Logs every donor or effect home scene that is not in the build.</summary>
        public static void VerifyDonorScenes()
        {
            // Scene names only, without folder or extension, are compared with the Donors and
            // Catalogue entries.
            var inBuild = new HashSet<string>();
            foreach (string name in AllSceneNames())
                inBuild.Add(name);

            foreach (Donor donor in Donors)
            {
                if (!inBuild.Contains(donor.Scene))
                    Plugin.Log?.LogError("[Ambush] Donor scene '" + donor.Scene + "' (for '" + donor.Body
                        + "') is not in the build - that enemy can never be fetched. Press F11 for the full scene list.");
            }

            foreach (SceneFXLibrary.Known known in SceneFXLibrary.Catalogue)
            {
                if (!string.IsNullOrEmpty(known.Scene) && !inBuild.Contains(known.Scene))
                    Plugin.Log?.LogError("[SceneFX] Home scene '" + known.Scene + "' (for '" + known.Name
                        + "') is not in the build - that effect can never be fetched. Press F11 for the full scene list.");
            }
        }

        /// <summary>The names of all scenes in the build.</summary>
        public static IEnumerable<string> AllSceneNames()
        {
            int count = SceneManager.sceneCountInBuildSettings;
            for (int i = 0; i < count; i++)
            {
                string path = null;
                try
                {
                    path = SceneUtility.GetScenePathByBuildIndex(i);
                }
                catch
                {
                }
                if (string.IsNullOrEmpty(path)) continue;

                // Folders and extension are stripped. "Assets/Scenes/Emercar_Dungeon3.unity" gives
                // "Emercar_Dungeon3". With no slash, slash is -1 and the name starts at index 0.
                // With no dot, it runs to the end.
                int slash = path.LastIndexOf('/');
                int dot = path.LastIndexOf('.');
                if (dot < 0) dot = path.Length;
                yield return path.Substring(slash + 1, dot - slash - 1);
            }
        }

        public static void LogAllScenes()
        {
            var sorted = new SortedSet<string>();
            foreach (string name in AllSceneNames())
                sorted.Add(name);

            Plugin.Log?.LogMessage("[Ambush] " + sorted.Count + " scene(s) in the build:");
            foreach (string name in sorted)
                Plugin.Log?.LogMessage("[Ambush]   " + name);
        }
    }
}
