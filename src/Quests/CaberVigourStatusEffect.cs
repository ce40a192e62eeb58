/*
 * Registers a status built by cloning the Defense Bonus status, which adds a flat two-point
 * Stamina regeneration bonus for one hour and shows in the HUD; Make must run before the status
 * can be applied.
 */
using SideLoader;
using SideLoader.Model;
using System.ComponentModel;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Registers the status the Caber's turn-in leaves on its bearer - "Tireless":
    /// +2 Stamina Recovery for an hour, cloned from the Defense Bonus status.
    /// </summary>
    public static class CaberVigourStatusEffect
    {
        /// <summary>
        /// Serves as both Name and StatusIdentifier, so the status is registered and shown under
        /// one string.
        /// </summary>
        public const string Identifier = "Relic Hunter's Vigour";
        /// <summary>
        /// Feeds both the description and AffectQuantity, so the shown number always equals the
        /// applied bonus; 2f prints as "+2".
        /// </summary>
        public const float  StaminaRecovery = 2f;
        /// <summary>
        /// Seconds: 3600 is one hour.
        /// </summary>
        private const float Lifespan = 3600f;
        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void Make()
        {
            // AddOrEdit with TargetStatusIdentifier builds the new status from the cloned one, and
            // its Effects transform carries the stamina change.
            new SL_StatusEffect
            {
                Name                   = Identifier,
                Description            = "Tireless. +" + StaminaRecovery + " Stamina Recovery.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier       = Identifier,
                Lifespan               = Lifespan,
                DisplayedInHUD         = true,
                IsHidden               = false,
                EffectBehaviour        = EditBehaviours.AddOrEdit,
                Effects                = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects       = new SL_Effect[]
                        {
                            new SL_AffectStat { Stat_Tag = "StaminaRegen", AffectQuantity = StaminaRecovery, IsModifier = false }
                        }
                    }
                }
            }.ApplyTemplate();

            Plugin.Log?.LogMessage($"[Quest] Status '{Identifier}' registered (+{StaminaRecovery} Stamina Recovery).");
        }
    }
}
