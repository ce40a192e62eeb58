/*
 * Plays one-shot sounds from prefabs stored in this mod's SideLoader asset bundles. Play and
 * PlayAt both get a prefab from LoadPrefab and instantiate it, either parented to a character or
 * at a fixed point. They then pass the instance to Start, which wakes its first AudioSource, makes
 * it spatial, lowers the volume if asked and schedules the instance's destruction.
 * ClericPlaceholderSound is an Effect that calls Play on its caster, either at once or after a
 * coroutine delay.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public static class ClericAudio
    {
        /// <summary>
        /// Seconds an instance lives when it has no AudioSource or no clip whose length could be
        /// used.
        /// </summary>
        private const float FallbackLifetime = 4f;

        /// <summary>
        /// Returns null when the mod's pack or the named bundle is missing. A null, empty or
        /// unknown prefab name falls back to the first GameObject in the bundle, so a bundle
        /// holding one prefab works without naming it.
        /// </summary>
        private static GameObject LoadPrefab(string bundleName, string prefabName)
        {
            SideLoader.SLPack pack = SideLoader.SL.GetSLPack(Plugin.ModFolderName);
            AssetBundle bundle;
            if (pack == null || !pack.AssetBundles.TryGetValue(bundleName, out bundle))
            {
                SideLoader.SL.LogWarning("[Cleric] AssetBundle '" + bundleName
                    + "' is not loaded - no audio played. (Drop the compiled bundle into this mod's SideLoader\\AssetBundles\\ folder.)");
                return null;
            }

            GameObject prefab = null;
            if (!string.IsNullOrEmpty(prefabName))
                prefab = bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                GameObject[] all = bundle.LoadAllAssets<GameObject>();
                if (all != null && all.Length > 0) prefab = all[0];
            }
            if (prefab == null)
                SideLoader.SL.LogWarning("[Cleric] Bundle '" + bundleName + "' contains no GameObject prefab - no audio played.");
            return prefab;
        }

        public static void Play(string bundleName, Character at, float volumeScale = 1f, string prefabName = null)
        {
            if (at == null || string.IsNullOrEmpty(bundleName)) return;
            GameObject prefab = LoadPrefab(bundleName, prefabName);
            if (prefab == null) return;
            // Parenting to the character makes the sound follow it as it moves.
            Start(UnityEngine.Object.Instantiate(prefab, at.transform.position, at.transform.rotation, at.transform), volumeScale);
        }

        public static void PlayAt(string bundleName, Vector3 position, float volumeScale = 1f, string prefabName = null)
        {
            if (string.IsNullOrEmpty(bundleName)) return;
            GameObject prefab = LoadPrefab(bundleName, prefabName);
            if (prefab == null) return;
            // Left unparented, so the sound stays where it was spawned.
            Start(UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity), volumeScale);
        }

        private static void Start(GameObject instance, float volumeScale)
        {
            if (instance == null) return;
            instance.SetActive(true);

            // Passing true finds a source even on an inactive child, which the next two lines then
            // switch on.
            AudioSource source = instance.GetComponentInChildren<AudioSource>(true);
            if (source != null)
            {
                source.gameObject.SetActive(true);
                source.enabled = true;
                SkillAudio.MakeSpatial(source);
                // Scaling only ever lowers the volume: 0.5 on a volume of 0.8 gives 0.4. Scales of
                // 1 or more leave the volume as it is.
                if (volumeScale < 1f) source.volume = Mathf.Clamp01(source.volume * volumeScale);
                if (!source.isPlaying) source.Play();
            }

            // A 3-second clip destroys the instance after 3 seconds.
            float lifetime = (source != null && source.clip != null) ? source.clip.length : FallbackLifetime;
            UnityEngine.Object.Destroy(instance, lifetime);
        }
    }

    public class ClericPlaceholderSound : Effect
    {
        public string BundleName;
        public float DelaySeconds;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            // Prefers the effect's owner and falls back to the character it was activated on.
            Character caster = OwnerCharacter ?? character;
            if (caster == null || string.IsNullOrEmpty(BundleName)) return;
            if (DelaySeconds <= 0f)
            {
                ClericAudio.Play(BundleName, caster);
                return;
            }
            StartCoroutine(PlayAfterDelay(caster));
        }

        private IEnumerator PlayAfterDelay(Character target)
        {
            yield return new WaitForSeconds(DelaySeconds);
            // The character may have been destroyed during the wait, and Unity's null check
            // catches that.
            if (target == null) yield break;
            ClericAudio.Play(BundleName, target);
        }
    }
}
