using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Caches the wanted enemy bodies from every gameplay scene the player arrives in, so a donor
    /// scene visited in play never has to be fetched. F11 writes every character in the region and
    /// every scene in the game to the log, to find what an enemy is really called and where it lives.
    /// </summary>
    public class EnemyTemplateHarvester : MonoBehaviour
    {
        public const KeyCode LogKey = KeyCode.F11;

        private Coroutine _arrival;

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void Start()
        {
            // Once per session: a donor or effect scene missing from the build is named at start-up.
            CoopGate.Guard("EnemyTemplateHarvester.Verify", EnemyDonorHarvest.VerifyDonorScenes);
        }

        private void Update()
        {
            if (Input.GetKeyDown(LogKey))
                CoopGate.Guard("EnemyTemplateHarvester.Log", LogCharactersAndScenes);
        }

        private static void LogCharactersAndScenes()
        {
            // The catalogue is rebuilt for the current scene before it is read.
            EnemyTemplates.ForgetCatalogue();
            EnemyTemplates.Catalogue(SceneManagerHelper.ActiveSceneName);
            EnemyTemplates.Harvest();

            EnemyDonorHarvest.LogAllScenes();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CoopGate.Guard("EnemyTemplateHarvester.OnSceneLoaded", () =>
            {
                // A donor load harvests for itself.
                if (CoopGate.BackgroundSceneLoad) return;
                if (mode != LoadSceneMode.Single) return;

                if (_arrival != null) StopCoroutine(_arrival);
                _arrival = StartCoroutine(HarvestWhenSettled(scene.name));
            });
        }

        private IEnumerator HarvestWhenSettled(string scene)
        {
            yield return CoopGate.WaitForLoadComplete(60f);
            // The scene's own creatures run their startup before they are copied.
            yield return new WaitForSeconds(EnemyDonorHarvest.SettleSeconds);
            _arrival = null;
            if (SceneManagerHelper.ActiveSceneName != scene) yield break;

            int bodies = EnemyTemplates.Harvest();
            if (bodies > 0)
                Plugin.Log?.LogMessage("[Ambush] '" + scene + "' gave " + bodies + " body/bodies on arrival - " + EnemyTemplates.CachedCount + " cached now.");
        }
    }
}
