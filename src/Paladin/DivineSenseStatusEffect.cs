/*
 * Registers the Divine Sense buff through SideLoader when MakeBuff runs. It clones an existing
 * status, discards that status's effects, and puts two stat changes in their place. The constants
 * are public, so other code can read the buff's identifier and numbers from here.
 */
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The buff Divine Sense gives its caster: +5% ethereal resistance and +5% ethereal damage.
    /// </summary>
    public static class DivineSenseStatusEffect
    {
        public const string Identifier = "Divine Sense";
        public const float Lifespan = 60f;
        /// <summary>
        /// Applied with IsModifier false, so this 5 goes onto the stat as a flat amount.
        /// </summary>
        public const float EtherealResistance = 5f;
        /// <summary>
        /// Applied with IsModifier true, so this 5 goes onto ethereal damage as a modifier rather
        /// than a flat amount.
        /// </summary>
        public const float EtherealDamagePercent = 5f;

        /// <summary>
        /// The template is built from this existing status, and the new buff is registered under
        /// Identifier.
        /// </summary>
        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void MakeBuff()
        {
            // Destroy drops the clone source's own effects, so the two stats below are the whole
            // buff.
            new SL_StatusEffect
            {
                // Name and StatusIdentifier both use Identifier, so the displayed name and the
                // lookup key are the same string.
                Name = Identifier,
                Description = "Your spirit pierces the veil. +5% ethereal resistance and +5% ethereal damage.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = Identifier,
                Lifespan = Lifespan,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[]
                {
                    new SL_EffectTransform
                    {
                        // Both stat effects are placed under a child transform named Effects on
                        // the new status.
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat { Stat_Tag = "EtherealResistance", AffectQuantity = EtherealResistance, IsModifier = false },
                            new SL_AffectStat { Stat_Tag = "EtherealDamage", AffectQuantity = EtherealDamagePercent, IsModifier = true },
                        }
                    }
                }
            }.ApplyTemplate();
        }
    }
}
