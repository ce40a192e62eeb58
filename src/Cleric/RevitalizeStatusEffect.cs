using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The self-buff the Revitalize cast applies. Lifespan 30 s = BuffDuration, set explicitly.
    ///
    /// Clone source is "Defense Bonus". The aura is cast as a VFX event
    /// (VFXCageBossMultiStrikeWind) by RevitalizeVFXEffect, not by a status FXPrefab.
    /// </summary>
    public static class RevitalizeStatusEffect
    {
        /// <summary>
        /// Status identifier used for lookups by other code, such as the aura check for
        /// "Revitalize" on local players; renaming it breaks those lookups.
        /// </summary>
        public const string BuffIdentifier = "Revitalize";
        /// <summary>
        /// Also bounds how long AuraRoutine repeats the aura, so the buff's lifespan and the aura
        /// length stay equal only while both read this constant.
        /// </summary>
        public const float BuffDuration = 30f;

        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void MakeBuff()
        {
            // Cloned from the clone source, with its effects replaced because EffectBehaviour is
            // Destroy; the stat list below is the whole of the buff.
            var buff = new SL_StatusEffect
            {
                Name = BuffIdentifier,
                Description = "Revitalized. +10% Cooldown Reduction, +10% Movement Speed, and +0.5 Health, Stamina, and Mana recovery per second.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = BuffIdentifier,
                Lifespan = BuffDuration,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[]
                {
                    new SL_EffectTransform
                    {
                        // Stats are attached under a child transform of this name on the cloned
                        // prefab.
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat { Stat_Tag = "SkillCooldownModifier", AffectQuantity = -10f, IsModifier = true },
                            new SL_AffectStat { Stat_Tag = "MovementSpeed",         AffectQuantity = 10f,  IsModifier = true },
                            new SL_AffectStat { Stat_Tag = "HealthRegen",           AffectQuantity = 0.5f, IsModifier = false },
                            new SL_AffectStat { Stat_Tag = "StaminaRegen",           AffectQuantity = 0.5f, IsModifier = false },
                            new SL_AffectStat { Stat_Tag = "ManaRegen",              AffectQuantity = 0.5f, IsModifier = false },
                        }
                    }
                }
            };

            // The template must be applied first; the icon and VFX steps look the prefab up by
            // identifier and return quietly if it does not exist yet.
            buff.ApplyTemplate();
            ApplyBuffIcon();
            ApplyBuffVFX();
        }

        /// <summary>
        /// Logs every Component class on the 'Revitalize' prefab, then removes the clone's own
        /// FX so the status carries no visual of its own.
        /// </summary>
        private static void ApplyBuffVFX()
        {
            // Missing prefab (template not applied) leaves the status unchanged rather than
            // throwing.
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(BuffIdentifier);
            if (prefab == null) return;

            // Diagnostic only; a destroyed component is logged as "null" instead of throwing on
            // GetType.
            Component[] comps = prefab.GetComponents<Component>();
            StringBuilder sb = new StringBuilder();
            foreach (Component c in comps)
                sb.Append(sb.Length > 0 ? ", " : "").Append(c != null ? c.GetType().Name : "null");

            Plugin.Log?.LogMessage("[Revitalize DIAG] 'Revitalize' status components: " + sb + ".");

            // The aura is driven per cast by RevitalizeVFXEffect.AuraRoutine; the clone's own
            // FXPrefab is dropped and not played on activation.
            prefab.PlayFXOnActivation = false;
            // Clearing FXPrefab stops the clone source's visual appearing alongside the per-cast
            // aura.
            prefab.FXPrefab = null;
            Plugin.Log?.LogMessage("[Revitalize] The status carries no aura of its own - VFXCageBossMultiStrikeWind is driven per cast by RevitalizeVFXEffect.");
        }

        /// <summary>
        /// Overrides the buff's HUD icon with SideLoader/Texture2D/Revitalize.png, loaded at runtime.
        /// </summary>
        private static void ApplyBuffIcon()
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(BuffIdentifier);
            if (prefab == null) return;

            string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string texPath = Path.Combine(pluginDir, "SideLoader", "Texture2D", "Revitalize.png");
            // A missing icon file leaves the clone source's icon in place.
            if (!File.Exists(texPath)) return;

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image's real
            // dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Undecodable bytes leave the icon unchanged.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(texPath))) return;

            // Sprite covers the whole loaded texture with a centred pivot.
            prefab.OverrideIcon = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
        }
    }
}
