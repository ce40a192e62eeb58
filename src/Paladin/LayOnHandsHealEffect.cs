/*
 * Heals the Lay On Hands target, an ally found within AllyRange of the caster or else the caster
 * themself, in one of two forms chosen by whether the caster knows Sanctified Hands. The
 * sanctified form restores fixed fractions of missing health and stamina and sets listed diseases
 * receding; the base form adds flat amounts. Both forms then ease afflictions through
 * LayOnHandsAfflictions.Ease. Disease curing gathers candidate diseases first, matches each by
 * identifier prefix or display name against a fixed list, starts the matches receding, and logs
 * each unmatched identifier once per run.
 */
using System;
using SideLoader;
using TinyHelper;
using UnityEngine;
using Champions_of_Elatt.Cleric;

namespace Champions_of_Elatt.Paladin
{
    public class LayOnHandsHealEffect : Effect
    {
        /// <summary>
        /// Also used by the VFX effect so both effects resolve the target with the same radius.
        /// </summary>
        public const float AllyRange = 1.75f;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            Character caster = OwnerCharacter;
            if (caster == null) { return; }

            Character target = LayOnHandsSkill.FindNearbyAlly(caster, AllyRange) ?? caster;
            bool sanctified = SkillRequirements.SafeHasSkillKnowledge(caster, SanctifiedHandsPassive.SanctifiedHandsID);

            if (sanctified)
            {
                // Missing amount is max minus current; for example max 200 and current 120 gives
                // 80, scaled by HealMissingHealthPct. The greater-than-zero guards skip targets
                // already at full.
                float healthToRestore = target.Stats.ActiveMaxHealth - target.Stats.CurrentHealth;
                float staminaToRestore = target.Stats.ActiveMaxStamina - target.Stats.CurrentStamina;
                if (healthToRestore > 0f) { target.Stats.AffectHealth(healthToRestore * LayOnHandsSkill.HealMissingHealthPct); }
                if (staminaToRestore > 0f) { target.Stats.AffectStamina(staminaToRestore * LayOnHandsSkill.HealMissingStaminaPct); }
                CureDiseases(target);
            }
            else
            {
                // The base form adds the same flat amounts however much is missing.
                target.Stats.AffectHealth(LayOnHandsSkill.BaseHealthRestore);
                target.Stats.AffectStamina(LayOnHandsSkill.BaseStaminaRestore);
            }

            // Affliction easing runs for both forms, after the heal.
            LayOnHandsAfflictions.Ease(target);

            Plugin.Log?.LogMessage("[LayOnHands] " + caster.Name + " healed " + target.Name +
                " - " + (sanctified ? "sanctified form" : "base form") + ".");
        }

        /// <summary>
        /// Each entry matches either by identifier prefix or by exact display name, so a disease is
        /// cured if either one fits.
        /// </summary>
        private static readonly Curable[] CurableDiseases = new Curable[]
        {
            new Curable("Cold", "Cold"),
            new Curable("Indigestion", "Indigestion"),
            new Curable("Infection", "Infection"),
            new Curable("AmbraineWithdrawal", "Ambraine Withdrawal"),
            new Curable("HiveInfestation", "Hive Infestation"),
            new Curable("Leywilt", "Leywilt"),
            new Curable("MeekaFever", "Meeka Fever"),
            new Curable("TheHunch", "The Hunch"),
        };

        private struct Curable
        {
            public string IdentifierPrefix;
            public string DisplayName;

            public Curable(string identifierPrefix, string displayName)
            {
                IdentifierPrefix = identifierPrefix;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// Both reads are guarded separately; the identifier must start with a prefix,
        /// case-insensitively, while the trimmed display name must equal a listed name,
        /// case-insensitively. If both reads fail or are empty the disease is not curable.
        /// </summary>
        private static bool IsCurable(Disease disease)
        {
            string id = null;
            string name = null;
            try { id = disease.IdentifierName; } catch { /* a disguised status can throw */ }
            try { name = disease.StatusName; } catch { /* a disguised status can throw */ }

            for (int i = 0; i < CurableDiseases.Length; i++)
            {
                Curable curable = CurableDiseases[i];
                if (!string.IsNullOrEmpty(id) && id.StartsWith(curable.IdentifierPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (!string.IsNullOrEmpty(name) && string.Equals(name.Trim(), curable.DisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // One line per UNIQUE refusal
        private static readonly System.Collections.Generic.HashSet<string> _skippedReported =
            new System.Collections.Generic.HashSet<string>();

        // Reported once per identifier per run
        private static void ReportSkipped(Disease disease)
        {
            string id = "?";
            try { id = disease.IdentifierName ?? "?"; } catch { /* a disguised status can throw */ }

            // Add returns false for an identifier already seen, and the set is static, so each
            // identifier is logged once for the life of the process; every unreadable identifier
            // shares '?', so only the first of those is logged.
            if (!_skippedReported.Add(id)) { return; }

            string name = "?";
            try { name = disease.StatusName ?? "?"; } catch { /* a disguised status can throw */ }
            Plugin.Log?.LogMessage("[LayOnHands] Left '" + name + "' alone (identifier '" + id +
                "') - not one of the game's own diseases. If it should be cured, add its identifier to CurableDiseases.");
        }

        private static void CureDiseases(Character target)
        {
            if (target == null || target.StatusEffectMngr == null) { return; }

            // Collected first - setting statuses receding below mutates the
            // manager's own list as they expire
            System.Collections.Generic.List<StatusEffect> snapshot = target.StatusEffectMngr.Statuses;
            if (snapshot == null || snapshot.Count == 0) { return; }

            // Matches are gathered here and only set receding in the second loop, so the manager's
            // list is not changed while it is being walked.
            var toRecede = new System.Collections.Generic.List<Disease>();
            foreach (StatusEffect status in snapshot)
            {
                Disease disease = status as Disease;
                // Non-disease statuses and diseases already receding are skipped, so a repeat cast
                // does not restart their receding.
                if (disease == null || disease.IsReceding) { continue; }

                if (!IsCurable(disease))
                {
                    ReportSkipped(disease);
                    continue;
                }

                toRecede.Add(disease);
            }

            foreach (var disease in toRecede)
            {
                // One disease throwing is logged and the rest still start receding.
                try { disease.StartRecedingTime(); }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage("[LayOnHands] Could not start '" + disease.IdentifierName +
                        "' receding on " + target.Name + ": " + ex.Message);
                }
            }

            // The count includes diseases whose StartRecedingTime threw.
            if (toRecede.Count > 0)
            {
                Plugin.Log?.LogMessage("[LayOnHands] " + toRecede.Count +
                    " disease(s) set receding on " + target.Name + ".");
            }
        }
    }
}
