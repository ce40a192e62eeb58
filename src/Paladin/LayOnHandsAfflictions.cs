/*
 * Eases bleeding and poison style afflictions on one character by walking a fixed table of severe
 * and plain tiers. A severe tier present is downgraded to its plain tier, and a plain tier alone
 * has its remaining time halved through ShieldDuration.Spend. The downgrade is queued through
 * QuestDirector.Run as a routine that reads the severe clock, removes the severe status, waits a
 * frame, applies the plain one between AfflictionForce.Begin and Clear, then waits again before
 * checking it landed. The severe status's remaining time is then carried over by reconciling it
 * with the new clock, and each failure along the way is logged.
 */
using System;
using System.Collections;
using UnityEngine;
using SideLoader;
using TinyHelper;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Quests;

namespace Champions_of_Elatt.Paladin
{
    public static class LayOnHandsAfflictions
    {
        /// <summary>
        /// Pairs one severe identifier with its plain replacement; Severe and Plain must be exact
        /// status identifier names, since both go straight to StatusOn, GetStatusEffectPrefab and
        /// the status manager.
        /// </summary>
        public class Family
        {
            public string Label;   // written into the log - not used for matching
            public string Severe;  // the identifier that is removed
            public string Plain;   // the identifier that replaces it

            public Family(string label, string severe, string plain)
            {
                Label = label;
                Severe = severe;
                Plain = plain;
            }
        }

        /// <summary>
        /// Ease walks this table in order and treats each row on its own, so a target with both
        /// 'Bleeding +' and 'Poisoned' gets one downgrade and one halving from a single call.
        /// </summary>
        public static readonly Family[] Families = new Family[]
        {
            new Family("bleeding",       "Bleeding +",           "Bleeding"),
            new Family("poison",         "Poisoned +",           "Poisoned"),
            new Family("food poison",    "Food Poisoned +",      "Food Poisoned"),
            new Family("marsh poison",   "Hallowed Marsh Poison Lvl2", "Hallowed Marsh Poison Lvl1"),
        };

        /// <summary>
        /// Upper bound on frames CarryDuration polls the new status for a positive
        /// RemainingLifespan before falling back to its StartLifespan.
        /// </summary>
        private const int ClockWaitFrames = 30;

        /// <summary>
        /// A null target or status manager returns with nothing done.
        /// </summary>
        public static void Ease(Character target)
        {
            if (target == null || target.StatusEffectMngr == null)
            {
                return;
            }

            foreach (var family in Families)
            {
                // Prefer the most severe tier present
                if (ShieldDuration.StatusOn(target, family.Severe) != null)
                {
                    // The continue skips the plain check, so a character holding both tiers of a
                    // family only gets the downgrade this cast and the existing plain status is
                    // not halved.
                    Downgrade(target, family);
                    continue;
                }

                var held = ShieldDuration.StatusOn(target, family.Plain);
                if (held != null)
                {
                    Halve(target, held, family);
                }
            }
        }

        /// <summary>
        /// The prefab check runs before anything is removed, so an unknown plain identifier leaves
        /// the severe status in place; the swap itself runs later as a routine, so Ease returns
        /// before it finishes.
        /// </summary>
        private static void Downgrade(Character target, Family family)
        {
            // If the plain status cannot be made, the severe one stays
            if (ResourcesPrefabManager.Instance.GetStatusEffectPrefab(family.Plain) == null)
            {
                Plugin.Log?.LogMessage("[LayOnHands] '" + family.Plain + "' is not a known status - '" +
                    family.Severe + "' left alone rather than removed with nothing to replace it.");
                return;
            }

            QuestDirector.Run(DowngradeRoutine(target, family));
        }

        // Reads the severe status's clock (it may be gone already), removes it,
        // applies the plain one, waits one frame for the new status to exist, and
        // carries the remainder
        private static IEnumerator DowngradeRoutine(Character target, Family family)
        {
            // A failed or throwing read leaves carried at 0, which CarryDuration treats as nothing
            // to carry.
            float carried = 0f;
            try
            {
                var severeBefore = ShieldDuration.StatusOn(target, family.Severe);
                if (severeBefore != null) { carried = severeBefore.RemainingLifespan; }
            }
            catch { carried = 0f; }

            try
            {
                target.StatusEffectMngr.RemoveStatusWithIdentifierName(family.Severe);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[LayOnHands] Could not remove '" + family.Severe + "' from " + target.Name + ": " + ex.Message);
                // Stopping here means the plain status is never applied when removal throws, so
                // the character is not left with both tiers.
                yield break;
            }

            // One frame passes between removal and application so the removal has settled before
            // the plain status is added.
            yield return null;

            // The character can be destroyed or lose its manager during the wait.
            if (target == null || target.StatusEffectMngr == null) { yield break; }

            // The finally block guarantees Clear runs even when AddStatusEffect throws, so the
            // Begin state never outlives this one call.
            AfflictionForce.Begin(target, family.Plain);
            try
            {
                target.StatusEffectMngr.AddStatusEffect(family.Plain);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[LayOnHands] Could not apply '" + family.Plain + "' to " + target.Name + ": " + ex.Message);
            }
            finally
            {
                AfflictionForce.Clear();
            }

            // A second frame lets the new status appear in the manager before it is looked up.
            yield return null;

            if (target == null) { yield break; }

            // A null here means the severe status is already gone but nothing replaced it, which
            // ReportRefusal explains in the log.
            var landed = ShieldDuration.StatusOn(target, family.Plain);
            if (landed == null)
            {
                ReportRefusal(target, family);
                yield break;
            }

            Plugin.Log?.LogMessage("[LayOnHands] " + target.Name + ": " + family.Label +
                " eased - '" + family.Severe + "' downgraded to '" + family.Plain + "'.");

            yield return CarryDuration(target, family, landed, carried);
        }

        // The severe status's remainder, carried onto its plain replacement
        private static IEnumerator CarryDuration(Character target, Family family, StatusEffect landed, float carried)
        {
            // Nothing to carry
            if (carried <= 0f)
            {
                yield break;
            }

            float lifespan = 0f;
            // The loop ends early on the first positive reading; the check on lifespan also stops
            // it from running at all once the clock is known.
            for (int i = 0; i < ClockWaitFrames && lifespan <= 0f; i++)
            {
                yield return null;
                if (target == null || landed == null) { yield break; }
                try { lifespan = landed.RemainingLifespan; } catch { lifespan = 0f; }
            }

            if (lifespan <= 0f)
            {
                // The plain status's own authored lifespan
                try { lifespan = landed.StartLifespan; } catch { lifespan = 0f; }
                if (lifespan > 0f)
                {
                    Plugin.Log?.LogMessage("[LayOnHands] '" + family.Plain + "' never reported a running clock - using its authored " +
                        lifespan.ToString("0.#") + "s instead.");
                }
            }

            if (lifespan <= 0f)
            {
                Plugin.Log?.LogMessage("[LayOnHands] '" + family.Plain + "' has no readable duration - its " +
                    carried.ToString("0.#") + "s could not be carried across.");
                yield break;
            }

            // Examples: plain clock 60s with 45s carried gives 15, passed to Spend; plain 20s with
            // 45s carried gives -25, so 25 is passed to Grant; 45.5s against 45s differs by under
            // a second and nothing is changed.
            float remainder = lifespan - carried;
            if (Math.Abs(remainder) < 1f)
            {
                yield break;
            }

            if (remainder > 0f)
            {
                ShieldDuration.Spend(target, family.Plain, remainder, "[LayOnHands]", "Carried " + family.Label + "'s remainder");
            }
            else
            {
                // The severe status had more left than the new status's own clock
                // starts at, so the shortfall goes back on rather than being
                // quietly written off
                ShieldDuration.Grant(target, family.Plain, -remainder, "[LayOnHands]", "Carried " + family.Label + "'s remainder");
            }
        }

        // The plain status did not take, and the log names the likeliest reason
        private static void ReportRefusal(Character target, Family family)
        {
            // The checks run in order and the first one that matches is the reason logged; the
            // last branch reports immunity and build-up modifier together.
            string reason = "unknown";
            try
            {
                StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(family.Plain);
                var stats = target.Stats;
                if (!target.IsPhotonPlayerLocal)
                {
                    reason = "the character is not local to this machine";
                }
                else if (!target.Alive || target.IsUndyingDead)
                {
                    reason = "the character is dead";
                }
                else if (target.QuestStatusImmunity)
                {
                    reason = "QuestStatusImmunity is set on them";
                }
                else if (prefab == null)
                {
                    reason = "'" + family.Plain + "' has no prefab";
                }
                else if (stats == null)
                {
                    reason = "the character has no CharacterStats";
                }
                else
                {
                    // A modifier at or below zero gets an extra note appended to the reason.
                    bool immune = stats.HasStatusImmunity(prefab.InheritedTags);
                    float modifier = stats.GetStatusBuildUpModifier(family.Plain);
                    reason = "immuneToTags=" + immune.ToString() +
                        ", buildUpModifier=" + modifier.ToString("0.###") +
                        (modifier <= 0f ? " <- ZERO, which refuses every status: they are at 100% or more total status build-up resistance" : "");
                }
            }
            catch (Exception ex)
            {
                reason = "the check itself threw: " + ex.Message;
            }

            Plugin.Log?.LogMessage("[LayOnHands] " + target.Name + ": '" + family.Severe +
                "' was removed but '" + family.Plain + "' did not take. Why: " + reason + ".");
        }

        /// <summary>
        /// Example: 40s left on the plain status passes 20 to Spend; a zero, negative or unreadable
        /// clock is logged and left untouched.
        /// </summary>
        private static void Halve(Character target, StatusEffect held, Family family)
        {
            float lifespan;
            try { lifespan = held.RemainingLifespan; }
            catch { lifespan = 0f; }

            if (lifespan <= 0f)
            {
                // A clock the mod cannot read is left alone
                Plugin.Log?.LogMessage("[LayOnHands] '" + family.Plain + "' on " + target.Name + " has no readable duration - left alone.");
                return;
            }

            // Half the status's remaining clock, as an effect of Lay On Hands.
            ShieldDuration.Spend(target, family.Plain, lifespan * 0.5f, "[LayOnHands]", "Eased " + family.Label);
        }
    }
}
