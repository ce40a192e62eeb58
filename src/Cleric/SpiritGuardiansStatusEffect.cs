using System.IO;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Registers the Spirit Guardians buff status effect.
    ///
    /// The effect is cloned from the game's "Defense Bonus" status with its effects cleared,
    /// and ApplyBuffIcon then sets our own PNG as the HUD icon.
    /// </summary>
    public static class SpiritGuardiansStatusEffect
    {
        public const string BuffIdentifier = "Spirit Guardians";
        /// <summary>
        /// Matches the controller's 30 s ring, which plays its finale at 29 s. Changing one means
        /// changing the other.
        /// </summary>
        public const float Lifespan = 30f;

        // The game's own status used as the template donor.
        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void MakeBuff()
        {
            var spec = new SL_StatusEffect
            {
                Name = BuffIdentifier,
                Description = "Spirit guardians orbit and protect you.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = BuffIdentifier,
                Lifespan = Lifespan,
                DisplayedInHUD = true,
                IsHidden = false,
                // Removes the effects inherited from the cloned status.
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new SL_EffectTransform[0],
            };

            // ApplyTemplate creates the prefab that ApplyBuffIcon looks up, so this order must
            // stay.
            spec.ApplyTemplate();
            ApplyBuffIcon();
        }

        /// <summary>
        /// Replaces the HUD icon with our own SideLoader/Texture2D/Spirit Guardians.png.
        /// Looks up the registered prefab AFTER ApplyTemplate (which creates it); returns
        /// quietly when the prefab, the file or the image is missing.
        /// </summary>
        private static void ApplyBuffIcon()
        {
            var prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(BuffIdentifier);
            if (prefab == null) return;

            // The icon is read from beside the plugin DLL, not from the game's working directory.
            string dllDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string iconPath = Path.Combine(dllDir, "SideLoader", "Texture2D", "Spirit Guardians.png");
            if (!File.Exists(iconPath)) return;

            // 2x2 is only a starting size. LoadImage replaces it with the PNG's own dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(iconPath))) return;

            // The sprite covers the whole texture, with its pivot at the centre.
            prefab.OverrideIcon = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
        }
    }
}
