using System.IO;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The Cleric's Shield of Faith buff (Lifespan 120 s): +2 Protection / +2 Barrier /
    /// +25% Impact and Status-Effect-Build-Up Resistance.
    /// Cloned from "Defense Bonus"; the aura is a tinted copy of the "Runic Protection"
    /// status's FXPrefab.
    /// </summary>
    public static class ShieldOfFaithStatusEffect
    {
        public const string BuffIdentifier = "Shield of Faith";

        public const float Lifespan = 120f;

        private const string CloneSourceIdentifier = "Defense Bonus";
        /// <summary>
        /// Its FXPrefab is copied as this buff's visual; without it the buff has no aura.
        /// </summary>
        private const string AuraSourceIdentifier = "Runic Protection"; // the "buff up" defense aura

        /// <summary>Registers the buff (clone + aura prefab + icon).</summary>
        public static void MakeBuff()
        {
            var buff = new SL_StatusEffect
            {
                Name = BuffIdentifier,
                Description = "Shielded by faith. +2 Protection, +2 Barrier, +25% Impact Resistance, and +25% Status Build-up Resistance.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = BuffIdentifier,
                Lifespan = Lifespan,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat { Stat_Tag = "PhysicalProtection",          AffectQuantity = 2f, IsModifier = false },
                            new SL_AffectStat { Stat_Tag = "Barrier",                     AffectQuantity = 2f, IsModifier = false },
                            new SL_AffectStat { Stat_Tag = "ImpactResistance",            AffectQuantity = 25f, IsModifier = false },
                            new SL_AffectStat { Stat_Tag = "StatusEffectBuildUpResistance", AffectQuantity = 25f, IsModifier = false },
                        }
                    }
                }
            };
            // Template first, so the icon and aura steps find the prefab.
            buff.ApplyTemplate();
            ApplyBuffIcon();
            ApplyBuffVFX();
        }

        /// <summary>
        /// Copies the "Runic Protection" status's FXPrefab, tints it and makes it this buff's
        /// FXPrefab, mirroring the source's instantiation type and offset.
        /// </summary>
        private static void ApplyBuffVFX()
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(BuffIdentifier);
            if (prefab == null)
                return;

            StatusEffect aura = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(AuraSourceIdentifier);
            if (aura == null || aura.FXPrefab == null)
            {
                Plugin.Log?.LogMessage($"[Shield of Faith] '{AuraSourceIdentifier}' has no FXPrefab - no aura applied.");
                return;
            }

            // A copy, so tinting does not change Runic Protection's own aura.
            Transform instance = Object.Instantiate(aura.FXPrefab);
            Object.DontDestroyOnLoad(instance.gameObject);
            instance.name = BuffIdentifier + "_Aura";
            ItemVisualCleanup.TintHierarchy(
                instance.gameObject, AuraTint, "Shield of Faith aura", true);

            // Instantiation type and offset are copied so the aura sits as it does on the source.
            prefab.FxInstantiation = aura.FxInstantiation;
            prefab.FxOffset = aura.FxOffset;
            prefab.PlayFXOnActivation = true;
            prefab.FXPrefab = instance;

            // As a copy template the instance stays inactive, so its own copy never shows in the
            // world.
            if (aura.FxInstantiation == StatusEffect.FXInstantiationTypes.PermanentCopy)
            {
                // The instance is the template that gets copied; keep it inactive.
                instance.gameObject.SetActive(false);
            }
            else
            {
                // Keep the instance active but parked far out of view.
                instance.gameObject.SetActive(true);
                // Other instantiation types need the instance active, so it is moved far below the
                // scene instead of hidden.
                instance.position = new Vector3(0f, -10000f, 0f);
            }

            Plugin.Log?.LogMessage(
                $"[Shield of Faith] Aura ready from '{AuraSourceIdentifier}' (FxInstantiation={aura.FxInstantiation}, offset={aura.FxOffset}).");
        }

        /// <summary>
        /// Overrides the buff's HUD icon with SideLoader/Texture2D/Shield of Faith.png.
        /// </summary>
        private static void ApplyBuffIcon()
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(BuffIdentifier);
            if (prefab == null)
                return;

            string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string texPath = Path.Combine(pluginDir, "SideLoader", "Texture2D", "Shield of Faith.png");
            // A missing icon file keeps the clone source's icon.
            if (!File.Exists(texPath))
                return;

            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(texPath)))
                return;

            prefab.OverrideIcon = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Tint applied to the whole aura hierarchy.
        /// </summary>
        private static readonly Color AuraTint = ItemVisualCleanup.Hex("ffdd99");
    }
}
