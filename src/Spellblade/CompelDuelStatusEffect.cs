/*
 * Builds one timed malus status by copying an existing status template through SideLoader and
 * swapping its effects for three stat changes, then logs that it was registered. The status exists
 * only once ApplyTemplate has run, so MakeDebuff has to be called before anything applies the
 * status by Identifier.
 */
using SideLoader;

namespace Champions_of_Elatt.Spellblade
{
    /// <summary>
    /// The Vow of Enmity debuff: the marked foe deals 10% less decay and ethereal damage and has
    /// 10% less lightning resistance.
    /// </summary>
    public static class CompelDuelStatusEffect
    {
        public const string Identifier = "Compel Duel";
        public const float Lifespan = 30f;
        public const float DamageReductionPercent = -10f;
        /// <summary>
        /// Applied as a flat amount on ElectricResistance (IsModifier false), unlike the two damage
        /// changes, which are modifiers.
        /// </summary>
        public const float LightningResistance = -10f;

        /// <summary>
        /// The game status whose template is copied; the new status is named and identified by
        /// Identifier, not by this one.
        /// </summary>
        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void MakeDebuff()
        {
            new SL_StatusEffect
            {
                Name = Identifier,
                Description = "Marked by divine judgment. -10% decay and ethereal damage, -10% lightning resistance.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = Identifier,
                Lifespan = Lifespan,
                IsMalusEffect = true,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[]
                {
                    new SL_EffectTransform
                    {
                        // With EffectBehaviours.Destroy the copied template's own effects are
                        // dropped, so the three stat changes below are the only effects under this
                        // child.
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat { Stat_Tag = "DecayDamage", AffectQuantity = DamageReductionPercent, IsModifier = true },
                            new SL_AffectStat { Stat_Tag = "EtherealDamage", AffectQuantity = DamageReductionPercent, IsModifier = true },
                            new SL_AffectStat { Stat_Tag = "ElectricResistance", AffectQuantity = LightningResistance, IsModifier = false },
                        }
                    }
                }
            }.ApplyTemplate();
            Plugin.Log?.LogMessage("[VowOfEmnity] Status '" + Identifier + "' registered (" + Lifespan + "s).");
        }
    }
}
