using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Harvests the ambush bodies while the player is safely at the main menu, so the game never has to
    /// load a gameplay scene later.
    /// </summary>
    public class AmbushPrefetch : MonoBehaviour
    {
        /// <summary>
        /// Scenes the player is actually idle in, matched case-insensitively against the active
        /// scene's name.
        /// </summary>
        public static readonly string[] SafeScenes = { "MainMenu", "Title", "LowMemory_TransitionScene" };

        /// <summary>
        /// The fetch waits this long after reaching a menu before it begins.
        /// </summary>
        private const float MenuSettleSeconds = 3f;

        /// <summary>
        /// Kept false; the latch below only logs once a save has been loaded this session.
        /// </summary>
        public const bool DeferUntilPlayed = false;
        /// <summary>
        /// Static and never cleared here, so once a save has been seen it stays set for the whole
        /// session.
        /// </summary>
        private static bool _hasPlayedThisSession = false;

        private bool _busy = false;
        private bool _done = false;

        /// <summary>
        /// Set once this session is seen to be short, so the warning is printed once.
        /// </summary>
        private bool _warned = false;

        private float _nextPlayerCheck;

        private static bool PlayerIsInTheWorld()
        {
            return CharacterManager.Instance != null && CharacterManager.Instance.GetFirstLocalCharacter() != null;
        }

        /// <summary>
        /// Notes, once per session, that a player has entered the world.
        /// </summary>
        private void Update()
        {
            if (_hasPlayedThisSession) return;
            if (Time.time < _nextPlayerCheck) return;
            _nextPlayerCheck = Time.time + 1f;
            if (!PlayerIsInTheWorld()) return;

            _hasPlayedThisSession = true;
            Plugin.Log?.LogMessage("[Ambush] A save is loaded - the fetch is released, and will run at the " +
                "next menu this session. See DeferUntilPlayed.");
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CoopGate.Guard("AmbushPrefetch.OnSceneLoaded", () =>
            {
                if (CoopGate.BackgroundSceneLoad) return; // see CoopGate.BackgroundSceneLoad - a prefetch is not an arrival

                // Any scene name that fails IsSafeScene counts as the player having left the menu.
                if (!IsSafeScene(SceneManagerHelper.ActiveSceneName))
                {
                    // Abort flag, set synchronously rather than letting the coroutine notice on its
                    // next loop turn.
                    if (!EnemyDonorHarvest.PlayerLeftTheMenu)
                    {
                        EnemyDonorHarvest.PlayerLeftTheMenu = true;
                        Plugin.Log?.LogMessage("[Ambush] '" + SceneManagerHelper.ActiveSceneName + "' is not a " +
                            "menu - the player has moved on, so any fetch still running stops here rather than " +
                            "loading scenes underneath them.");
                    }
                    WarnIfIncomplete();
                    return;
                }

                // Safe again - a run that was aborted or skipped may take one more pass.
                EnemyDonorHarvest.PlayerLeftTheMenu = false;

                // Only one fetch runs at a time, and once _done is set no further fetch is
                // started.
                if (_busy || _done) return;

                // Held while character creation is open.
                if (CharacterCreationGuard.Open)
                {
                    Plugin.Log?.LogMessage("[Ambush] Character creation is open - not starting the fetch now. It " +
                        "will run at the next quiet menu.");
                    return;
                }

                // It runs at every menu until every body is covered.
                if (_warned)
                {
                    // _warned is cleared only when a fetch actually starts, so the shortfall
                    // warning can appear again after this pass.
                    _warned = false;
                    Plugin.Log?.LogMessage("[Ambush] Back at the menu with bodies still missing - trying the " +
                        "fetch again.");
                }

                _busy = true;
                StartCoroutine(FetchAtMenu());
                return;
            });
        }

        /// <summary>
        /// Once the player is in the world, name the ambush bodies this session is still missing.
        /// </summary>
        private void WarnIfIncomplete()
        {
            if (_warned) return;
            // Nothing is set while the player is not yet in the world, so the check is repeated at
            // the next non-menu load.
            if (!PlayerIsInTheWorld()) return;

            var missing = new List<string>();
            foreach (RitualEnemySpawner.Spot spot in RitualEnemySpawner.Spots)
            {
                if (!EnemyTemplates.Has(spot.Body) && !missing.Contains(spot.Body)) missing.Add(spot.Body);
            }
            // Set even when nothing is missing, so the check runs once per pass.
            _warned = true;

            if (missing.Count == 0) return;

            Plugin.Log?.LogWarning("[Ambush] This session is short " + missing.Count + " ambush body/bodies (" +
                string.Join(", ", missing.ToArray()) + "). The menu fetch did not finish - most likely a save was " +
                "picked while it was still running. Those enemies will be missing FROM THIS SCREEN even if another " +
                "player in the room has them. Returning to the main menu and waiting a few seconds before loading " +
                "fills it.");
        }

        private static bool IsSafeScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return false;

            foreach (string safe in SafeScenes)
            {
                // This is a substring match, so "MainMenu_Extra" counts as safe because it
                // contains "MainMenu".
                if (sceneName.IndexOf(safe, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private IEnumerator FetchAtMenu()
        {
            // Let the menu finish arriving before starting up.
            yield return new WaitForSeconds(MenuSettleSeconds);

            // Checked again after the settle, because either state can change during those
            // seconds.
            if (CharacterCreationGuard.Open)
            {
                Plugin.Log?.LogMessage("[Ambush] Character creation opened during the settle - skipping the " +
                    "fetch so the appearance screen is left alone.");
                // Clearing _busy without setting _done lets the next menu try again.
                _busy = false;
                yield break;
            }

            if (PlayerIsInTheWorld())
            {
                Plugin.Log?.LogMessage("[Ambush] Left the menu before the fetch could start - skipping it. It " +
                    "will run at the next menu, or on demand from the F5 menu.");
                _busy = false;
                yield break;
            }

            var missing = new List<string>();
            foreach (RitualEnemySpawner.Spot spot in RitualEnemySpawner.Spots)
            {
                // Every spot body is registered with Want, including ones already cached, before
                // the cached check.
                EnemyTemplates.Want(spot.Body);

                if (!EnemyTemplates.Has(spot.Body) && !missing.Contains(spot.Body)) missing.Add(spot.Body);
            }

            // Harvested too - LurkerEncounters reads its own bodies.
            LurkerEncounters.RegisterWants();
            foreach (string body in LurkerEncounters.RequiredBodies())
            {
                if (!EnemyTemplates.Has(body) && !missing.Contains(body)) missing.Add(body);
            }

            // With nothing missing the roster is already covered, so the fetch is skipped.
            if (missing.Count == 0)
            {
                _done = true;
                _busy = false;
                yield break;
            }

            Plugin.Log?.LogMessage("[Ambush] At the menu - fetching " + missing.Count +
                " body/bodies now, so the game never has to load a scene later.");

            yield return EnemyDonorHarvest.FetchMissing(missing);

            // _done means the whole roster is covered.
            _done = true;
            // Only the ambush spot bodies count here, so a LurkerEncounters body that is still
            // missing does not keep _done false.
            foreach (RitualEnemySpawner.Spot spot in RitualEnemySpawner.Spots)
            {
                if (!EnemyTemplates.Has(spot.Body)) { _done = false; break; }
            }
            _busy = false;

            Plugin.Log?.LogMessage("[Ambush] Menu fetch done - " + EnemyTemplates.CachedCount +
                " body/bodies cached for this session.");
        }
    }
}
