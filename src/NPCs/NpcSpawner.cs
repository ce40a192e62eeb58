using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// On every arrival in a gameplay scene, once loading is done, runs the spawners nothing else
    /// starts: the NPC placements, the lurking encounters and the world items. Host only; a
    /// background load of our own is not an arrival, and nothing is placed while a player is
    /// joining.
    /// </summary>
    public class NpcSpawner : MonoBehaviour
    {
        private const float LoadTimeoutSeconds = 60f;

        private Coroutine _arrival;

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
            CoopGate.Guard("NpcSpawner.OnSceneLoaded", () =>
            {
                if (CoopGate.BackgroundSceneLoad) return; // see CoopGate.BackgroundSceneLoad - a prefetch is not an arrival
                // Additive loads bring in parts of a place, not a new one.
                if (mode != LoadSceneMode.Single) return;

                NpcSpawnManager.NoticeSceneEntered();

                // A newer arrival replaces one still waiting for its load.
                if (_arrival != null) StopCoroutine(_arrival);
                _arrival = StartCoroutine(ArrivalRoutine(scene.name));
            });
        }

        private IEnumerator ArrivalRoutine(string scene)
        {
            yield return CoopGate.WaitForLoadComplete(LoadTimeoutSeconds);
            if (SceneManagerHelper.ActiveSceneName != scene) yield break;

            // Menus and transition scenes have no player in them; only gameplay scenes get spawns.
            if (CharacterManager.Instance == null || CharacterManager.Instance.GetFirstLocalCharacter() == null) yield break;
            // Guests get the host's characters and items through the network.
            if (!CoopGate.HasHostAuthority()) yield break;

            if (NpcCoopJoinGuard.SpawningSuppressed)
            {
                // SideLoader may have spawned the templates with the scene; the guest must not
                // have them to sync during its load.
                Plugin.Log?.LogMessage("[NpcSpawn] A player is joining - nothing is placed in " + scene + " until the join is done.");
                NpcSpawnManager.DespawnAll();
                while (NpcCoopJoinGuard.SpawningSuppressed)
                {
                    yield return null;
                    if (SceneManagerHelper.ActiveSceneName != scene) yield break;
                }
            }

            yield return NpcSpawnManager.RefreshPlacementsRoutine();
            if (SceneManagerHelper.ActiveSceneName != scene) yield break;

            yield return LurkerEncounters.SpawnAllRoutine();
            if (SceneManagerHelper.ActiveSceneName != scene) yield break;

            yield return WorldItemSpawner.SpawnAllRoutine();
            _arrival = null;
        }
    }
}
