/*
 * Plays a sound prefab from an asset bundle in the mod's SideLoader pack on the activating
 * character, then destroys it once the clip has had time to finish. A missing pack, bundle or
 * prefab ends the effect without sound or log.
 */
using System;
using UnityEngine;
using SideLoader;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class VowOfEmnitySoundEffect : Effect
    {
        public const string AssetBundleName = "vowofemnityaudio";
        public const string PrefabName = "VowOfEmnitySound";
        private const float FallbackLifetime = 3f;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            SideLoader.SLPack slPack = SL.GetSLPack(Plugin.ModFolderName);
            AssetBundle bundle;
            if (slPack == null || !slPack.AssetBundles.TryGetValue(AssetBundleName, out bundle))
            {
                return;
            }

            GameObject prefab = bundle.LoadAsset<GameObject>(PrefabName);
            if (prefab == null)
            {
                return;
            }

            // Parented to the character so that the sound moves with it.
            GameObject instance = GameObject.Instantiate(prefab, character.transform.position, character.transform.rotation, character.transform);
            AudioSource src = instance.GetComponentInChildren<AudioSource>();
            if (src != null)
            {
                SkillAudio.MakeSpatial(src);
            }

            // A 2.5s clip is destroyed after 2.5s. With no AudioSource or no clip, the instance is
            // destroyed after 3s.
            float lifetime = (src != null && src.clip != null) ? src.clip.length : FallbackLifetime;
            UnityEngine.Object.Destroy(instance, lifetime);
        }
    }
}
