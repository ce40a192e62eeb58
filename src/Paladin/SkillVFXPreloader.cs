using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    // Warms the VFX prefabs the skills spawn once gameplay first resumes after
    // loading, so the first real cast doesn't pay the loading spike.
    public class SkillVFXPreloader : MonoBehaviour
    {
        public const float StartDelaySeconds = 8f;

        /// <summary>
        /// Static, so the warm-up runs at most once per session even with several preloader
        /// instances or repeated loads.
        /// </summary>
        private static bool _warmed;

        private void Awake()
        {
            SL.OnGameplayResumedAfterLoading += OnGameplayResumed;
        }

        private void OnDestroy()
        {
            SL.OnGameplayResumedAfterLoading -= OnGameplayResumed;
        }

        // Once per session.
        private void OnGameplayResumed()
        {
            if (_warmed)
                return;

            // Set before the coroutine starts, so a second resume during the delay cannot start
            // another warm-up.
            _warmed = true;

            StartCoroutine(Warm());
        }

        private System.Collections.IEnumerator Warm()
        {
            // Delay after resume keeps the warm-up off the first loading frames.
            yield return new WaitForSeconds(StartDelaySeconds);

            List<string> names = new List<string>();
            names.AddRange(DivineSmiteVFXEffect.AllNames());
            names.AddRange(DivineSmiteEnemyVFXEffect.AllNames());

            VFXPlayer.Register(names);
            VFXPlayer.WarmAll();

            // Yields one frame between registering all prefabs and reading textures, spreading the
            // cost over frames.
            yield return null;

            // Pre-read the textures of the whitened effects; a missing prefab
            // just gets its one-time cost on its first real cast.
            foreach (string name in DivineSmiteVFXEffect.WhitenedNames())
            {
                GameObject loaded = VFXPlayer.Resolved(name);

                if (loaded == null)
                {
                    Plugin.Log?.LogMessage("[SkillVFX] Preload: '" + name + "' is not resident here - its textures will be read back on the first cast instead.");
                    continue;
                }

                // Textures are read one prefab at a time, each awaited before the next.
                yield return ItemVisualCleanup.WarmDesaturation(loaded, name);
            }

            Plugin.Log?.LogMessage("[SkillVFX] Preload complete - " + names.Count
                + " effect name(s) resolved and the whitened ones pre-read.");
        }
    }
}
