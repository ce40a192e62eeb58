using System.IO;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The Cleric's divine-channel buff ("Guide of Winds"): 2 min on self. While it stands,
    /// the next boon or buff the wearer receives radiates to nearby allies.
    ///
    /// Cloned from "Bless" with its effects emptied and its inherited visuals stripped.
    /// </summary>
    public static class SharedGuidanceStatusEffect
    {
        public const string Identifier = "Shared Guidance";
        // Player-facing name only - runtime lookups use Identifier.
        public const string DisplayName = "Guide of Winds";
        public const float Lifespan = 120f;

        private const string CloneSourceIdentifier = "Bless";
        private const string IconFileName = "Shared Guidance.png";

        public static void MakeBuff()
        {
            // Effects is empty and EffectBehaviour Destroy, so the clone keeps none of Bless's
            // effects; the sharing behaviour is implemented elsewhere.
            new SL_StatusEffect
            {
                Name = DisplayName,
                Description = "Divine grace waits upon you. The next boon or buff you receive radiates outward, bestowing its effects upon all nearby allies.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = Identifier,
                Lifespan = Lifespan,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new SL_EffectTransform[0]
            }.ApplyTemplate();
            // Runs after ApplyTemplate, which must have created the prefab first.
            StripInheritedVFX();
            ApplyBuffIcon();
        }

        /// <summary>
        /// Strips the clone source's inherited graphics via the shared SkillInheritedVFX helper.
        /// </summary>
        private static void StripInheritedVFX()
        {
            // The prefab may be null if the template failed; Strip receives it as is.
            SkillInheritedVFX.Strip(
                ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Identifier),
                DisplayName);
        }

        /// <summary>Custom HUD icon for the buff, loaded from SideLoader/Texture2D/Shared Guidance.png.</summary>
        private static void ApplyBuffIcon()
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Identifier);
            if (prefab == null)
            {
                Plugin.Log?.LogMessage($"[SharedGuidance] Status '{Identifier}' not found - no icon set.");
                return;
            }

            string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string texPath = Path.Combine(pluginDir, "SideLoader", "Texture2D", IconFileName);
            // Without the file the buff keeps the clone source's icon, as logged.
            if (!File.Exists(texPath))
            {
                Plugin.Log?.LogMessage($"[SharedGuidance] Icon not found at '{texPath}' - the buff will use its clone source's icon.");
                return;
            }

            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // A failed decode keeps the clone source's icon and logs nothing.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(texPath)))
                return;

            prefab.OverrideIcon = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
            Plugin.Log?.LogMessage("[SharedGuidance] Buff icon loaded from Shared Guidance.png.");
        }
    }
}
