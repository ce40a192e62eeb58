/*
 * Creates the "Spiritual Weapon" HUD buff by cloning the "Defense Bonus" status with all its
 * effects removed and a 60-second lifespan. It then gives the buff an icon loaded from a PNG next
 * to the plugin assembly. The icon step looks up the status prefab that ApplyTemplate creates, so
 * it must come after it.
 */
using System.IO;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public static class SpiritualWeaponStatusEffect
    {
        public const string BuffIdentifier = "Spiritual Weapon";
        public const float Lifespan = 60f;

        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void MakeBuff()
        {
            var buff = new SL_StatusEffect();
            buff.Name = BuffIdentifier;
            buff.Description = "A spiritual weapon fights at your side.";
            buff.TargetStatusIdentifier = CloneSourceIdentifier;
            buff.StatusIdentifier = BuffIdentifier;
            buff.Lifespan = Lifespan;
            buff.DisplayedInHUD = true;
            buff.IsHidden = false;
            buff.EffectBehaviour = EditBehaviours.Overwrite;

            // An empty array together with Overwrite drops the cloned effects, leaving a buff that
            // only displays.
            buff.Effects = new SL_EffectTransform[0];

            buff.ApplyTemplate();

            ApplyBuffIcon();
        }

        private static void ApplyBuffIcon()
        {
            var statusEffect = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(BuffIdentifier);
            // Returns quietly if the status prefab was not created.
            if (statusEffect == null) return;
            // Resolves to <plugin folder>/SideLoader/Texture2D/Spiritual Weapon.png.
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                "SideLoader", "Texture2D", "Spiritual Weapon.png");
            if (!File.Exists(path)) return;
            // A 2x2 starting texture; LoadImage resizes it to the image's real size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return;
            // The sprite covers the whole texture with its pivot at the centre.
            statusEffect.OverrideIcon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f));
        }
    }
}
