/*
 * Registers the 'Held by the Rite' status with SideLoader by basing it on the existing 'Defense
 * Bonus' status and giving it a movement-speed and an attack-speed effect. The amounts and the
 * lifespan come from ConfluxStasis's constants. ConfluxStasis checks for and adds the status by
 * this same Identifier, so the two must stay in step. The short lifespan is outpaced by
 * ConfluxStasis's refresh, which re-adds the status after each lapse.
 */
using UnityEngine;
using HarmonyLib;
using ParadoxNotion.Events;
using ParadoxNotion.Serialization;
using SideLoader;
using UnityEngine.UI;
using System.Xml.Serialization;
using NodeCanvas.Behaviours;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using ParadoxNotion;

namespace Champions_of_Elatt.Quests
{
    public static class ConfluxStasisStatusEffect
    {
        /// <summary>
        /// Used both as the display name and as the status identifier that ConfluxStasis looks up.
        /// </summary>
        public const string Identifier = "Held by the Rite";
        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void Make()
        {
            SL_StatusEffect status = new SL_StatusEffect
            {
                Name = Identifier,
                Description = "Rooted where you stand, unable to strike.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = Identifier,
                Lifespan = ConfluxStasis.Lifespan,
                Effects = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat
                            {
                                // Movement is reduced as a modifier and attack speed as a flat
                                // amount, as the IsModifier flags set.
                                Stat_Tag = "MovementSpeed",
                                AffectQuantity = ConfluxStasis.MovementSpeed,
                                IsModifier = true,
                            },
                            new SL_AffectStat
                            {
                                Stat_Tag = "AttackSpeed",
                                AffectQuantity = ConfluxStasis.AttackSpeed,
                                IsModifier = false,
                            },
                        }
                    }
                }
            };
            status.ApplyTemplate();
            Plugin.Log?.LogMessage($"[Stasis] Status '{Identifier}' registered ({ConfluxStasis.MovementSpeed} movement, {ConfluxStasis.AttackSpeed} attack speed, {ConfluxStasis.Lifespan}s).");
        }
    }
}
