/*
 * Plays the Lay On Hands cast sound once per activation. It finds the mod's SLPack, loads a prefab
 * from its audio bundle, instantiates it under the character, then spatialises and plays its first
 * AudioSource. Each missing piece logs a warning listing what is available and stops. The instance
 * is destroyed after the clip's length.
 */
using System;
using Champions_of_Elatt.Paladin;
using UnityEngine;
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
	public class LayOnHandsSoundEffect : Effect
	{
		// Lay On Hands plays a single spawn-once clip rather than looping a
		// spell Sequence - the casting moment is punctual, not a sustained cast
		public const string AssetBundleName = "layonhandsaudio";
		public const string PrefabName = "LayOnHandsSound";
		const float FallbackLifetime = 3f;

		public override void ActivateLocally(Character character, object[] _infos)
		{
			SL.Log("[LayOnHands] ActivateLocally fired.");

			SLPack pack = SL.GetSLPack(Plugin.ModFolderName);
			if (pack == null) { SL.LogWarning("[LayOnHands] SL.GetSLPack('" + Plugin.ModFolderName + "') returned null."); return; }
			if (!pack.AssetBundles.TryGetValue(AssetBundleName, out AssetBundle audioBundle)) {
				SL.LogWarning("[LayOnHands] Pack '" + pack.Name + "' has no loaded AssetBundle named '" + AssetBundleName + "'. Loaded bundles: " + string.Join(", ", pack.AssetBundles.Keys));
				return;
			}

			GameObject prefab = audioBundle.LoadAsset<GameObject>(PrefabName);
			if (prefab == null) {
				SL.LogWarning("[LayOnHands] Bundle '" + AssetBundleName + "' has no asset named '" + PrefabName + "'. Actual asset names in this bundle: " + string.Join(", ", audioBundle.GetAllAssetNames()));
				return;
			}

			Vector3 pos = character.transform.position;
			Quaternion rot = character.transform.rotation;
			// Parented to the character so the sound follows them while it plays.
			GameObject instance = UnityEngine.Object.Instantiate(prefab, pos, rot, character.transform);
			instance.SetActive(true);

			// The true argument also searches inactive children.
			AudioSource source = instance.GetComponentInChildren<AudioSource>(true);
			if (source == null) {
				SL.LogWarning("[LayOnHands] Prefab '" + PrefabName + "' has no AudioSource component.");
			} else {
				SL.Log("[LayOnHands] AudioSource found. clip=" + (source.clip != null ? source.clip.name : "NULL")
					+ " volume=" + source.volume + " mute=" + source.mute + " spatialBlend=" + source.spatialBlend
					+ " mixerGroup=" + (source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "NONE"));
				source.gameObject.SetActive(true);
				source.enabled = true;
				SkillAudio.MakeSpatial(source);
				source.Play();
				SL.Log("[LayOnHands] Called Play(). isPlaying=" + source.isPlaying);
			}

			// Example: a 2.4s clip destroys the instance after 2.4s; with no source or no clip it
			// goes after 3s, and the instance is still removed.
			float lifetime = source != null && source.clip != null ? source.clip.length : FallbackLifetime;
			UnityEngine.Object.Destroy(instance, lifetime);
		}
	}
}
