/*
 * Plays the sacred-weapon sound prefab from its asset bundle on a character. It runs either as the
 * effect's activation or through the static PlayOn, which takes a chosen volume scale.
 */
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class SacredWeaponSoundEffect : Effect
    {
        public const string AssetBundleName = "sacredweaponaudio";
        public const string PrefabName = "SacredWeaponSound";

        private const float FallbackLifetime = 3f;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            // Activation always plays at the full volume scale of 1.
            PlayOn(character, 1f);
        }

        public static void PlayOn(Character character, float volumeScale = 1f)
        {
            if (character == null)
                return;

            CoopVFX.PlayBundleAudioOn(AssetBundleName, character, volumeScale, PrefabName);
        }
    }
}
