/*
 * Swaps the Cleric's Shield of Faith payload for an elemental guard chosen from the boon each
 * character last received. A Harmony prefix on Skill.StartEffectsCast picks the caster's guard
 * with ShieldFor and switches off the skill's own AddStatusEffect payloads, keeping Shared
 * Guidance. It then starts two coroutines. GrantShield gives the caster its guard, waits
 * AllyGrantDelay, and hands each nearby ally its own guard or the caster's, while Verify checks
 * after VerifySeconds that the caster's guard landed. RingTintFor and RingBlastFor read the same
 * last boon to pick a ring colour and a blast name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Champions_of_Elatt.Quests;

namespace Champions_of_Elatt.Cleric
{
    public static class ShieldOfFaithVariants
    {
        public const int PlainShieldImbuePresetID = 216;

        /// <summary>
        /// Seconds GrantShield waits after granting the caster before it sweeps for allies.
        /// </summary>
        public const float AllyGrantDelay = 0.5f;

        /// <summary>
        /// Seconds Verify waits before reading the caster's statuses, which is longer than
        /// AllyGrantDelay.
        /// </summary>
        private const float VerifySeconds = 2f;

        /// <summary>
        /// The elemental guards, keyed by the boon the wearer last received.
        /// </summary>
        public static readonly Dictionary<string, string> Shields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Warm",       "Flameguard" },
            { "Cool",       "Frostguard" },
            { "Mist",       "Veilguard" },
            { "Bless",      "Shockguard" },
            { "Discipline", "Steelguard" },
            { "Rage",       "Warguard" },
            { "Possessed",  "Rotguard" },
            { "Runic Lantern", "Spellguard" },
            { "Runic Protection", "Runeguard" },
        };

        /// <summary>Points every status payload of the skill, and of its blasts, at the given status.</summary>
        private static int Repoint(Skill skill, StatusEffect status)
        {
            // Counts each payload changed under the skill itself, under each shooter's BaseBlast
            // and under each live blast the shooter holds.
            int n = 0;
            n += RepointUnder(skill.transform, status);
            // Passing true includes inactive children, so payloads on disabled objects are reached
            // too.
            foreach (var shoot in skill.GetComponentsInChildren<ShootBlast>(true))
            {
                if (shoot == null) { continue; }
                if (shoot.BaseBlast != null) { n += RepointUnder(shoot.BaseBlast.transform, status); }
                foreach (var blast in LiveBlasts(shoot))
                {
                    n += RepointUnder(blast.transform, status);
                }
            }
            return n;
        }

        /// <summary>Switches off every status payload of the skill, and of its blasts.</summary>
        private static int DisableStatusPayloads(Skill skill)
        {
            int n = 0;
            // Walks the same roots as Repoint: the skill, each shooter's BaseBlast and each live
            // blast.
            n += DisableUnder(skill.transform);
            foreach (var shoot in skill.GetComponentsInChildren<ShootBlast>(true))
            {
                if (shoot == null) { continue; }
                if (shoot.BaseBlast != null) { n += DisableUnder(shoot.BaseBlast.transform); }
                foreach (var blast in LiveBlasts(shoot))
                {
                    n += DisableUnder(blast.transform);
                }
            }
            return n;
        }

        // Shared Guidance is left running; every other payload is switched off.
        private static int DisableUnder(Transform root)
        {
            if (root == null) { return 0; }
            int n = 0;
            foreach (var add in root.GetComponentsInChildren<AddStatusEffect>(true))
            {
                if (add == null) { continue; }
                // A payload with no status at all is switched off too. Only one whose status is
                // named Shared Guidance, in any letter case, is kept.
                if (add.Status == null || !string.Equals(add.Status.IdentifierName, "Shared Guidance", StringComparison.OrdinalIgnoreCase))
                {
                    add.enabled = false;
                    n++;
                }
            }
            return n;
        }

        private static int RepointUnder(Transform root, StatusEffect status)
        {
            if (root == null) { return 0; }
            int n = 0;
            foreach (var add in root.GetComponentsInChildren<AddStatusEffect>(true))
            {
                if (add == null) { continue; }
                // Every payload found is repointed, Shared Guidance included, unlike in
                // DisableUnder.
                add.Status = status;
                n++;
            }
            return n;
        }

        private static int RepointImbue(Skill skill, int presetID)
        {
            // An ID of 0 means no preset, and every imbue is then switched off rather than
            // re-aimed.
            var preset = presetID == 0 ? null : ResourcesPrefabManager.Instance.GetEffectPreset(presetID) as ImbueEffectPreset;
            // A non-zero ID that finds no ImbueEffectPreset returns 0 before any imbue is touched.
            if (presetID != 0 && preset == null)
            {
                Plugin.Log?.LogWarning("[ShieldOfFaith] Imbue preset " + presetID + " could not be found - leaving the skill's own imbue alone.");
                return 0;
            }
            int n = 0;
            foreach (var imbue in AllImbues(skill))
            {
                if (imbue == null) { continue; }
                if (preset == null) { imbue.enabled = false; }
                else { imbue.enabled = true; imbue.ImbuedEffect = preset; }
                // Each non-null imbue adds 1, whether it was switched off or pointed at the
                // preset.
                n++;
            }
            return n;
        }

        /// <summary>Every imbue the skill carries - its own, and the blast's.</summary>
        private static IEnumerable<ImbueWeapon> AllImbues(Skill skill)
        {
            // Yields lazily in three passes: the skill's own imbues, then each shooter's
            // BaseBlast, then its live blasts.
            foreach (var imbue in skill.GetComponentsInChildren<ImbueWeapon>(true))
            {
                yield return imbue;
            }
            foreach (var shoot in skill.GetComponentsInChildren<ShootBlast>(true))
            {
                if (shoot == null) { continue; }
                if (shoot.BaseBlast != null)
                {
                    foreach (var imbue in shoot.BaseBlast.GetComponentsInChildren<ImbueWeapon>(true))
                    {
                        yield return imbue;
                    }
                }
                foreach (var blast in LiveBlasts(shoot))
                {
                    foreach (var imbue in blast.GetComponentsInChildren<ImbueWeapon>(true))
                    {
                        yield return imbue;
                    }
                }
            }
        }

        /// <summary>The blasts among the shooter's live sub-effects.</summary>
        private static IEnumerable<Blast> LiveBlasts(ShootBlast shooter)
        {
            SubEffect[] subs = null;
            try
            {
                // m_subEffects is private, so it is read by reflection. Any failure is swallowed,
                // and the method then yields nothing.
                subs = SideLoader.At.GetField<ShootBlast>(shooter, "m_subEffects") as SubEffect[];
            }
            catch
            {
            }
            if (subs == null) { yield break; }
            for (int i = 0; i < subs.Length; i++)
            {
                // Sub-effects that are not blasts are skipped.
                var blast = subs[i] as Blast;
                if (blast != null) { yield return blast; }
            }
        }

        public static string ShieldFor(Character caster)
        {
            // Example: a last boon of "cool" matches "Cool" because the table ignores case, and
            // gives Frostguard. No boon, or a boon missing from the table, gives the plain Shield
            // of Faith.
            string boon = LastBoonWatch.For(caster);
            if (string.IsNullOrEmpty(boon)) { return "Shield of Faith"; }
            return Shields.TryGetValue(boon, out var guard) ? guard : "Shield of Faith";
        }

        /// <summary>
        /// Null when the boon names no colour - the plain shield's own look then stands.
        /// </summary>
        public static Color? RingTintFor(Character caster)
        {
            string boon = LastBoonWatch.For(caster);
            if (string.IsNullOrEmpty(boon)) { return null; }
            // The colour comes from the boon's SharedGuidanceTrigger entry, which is looked up
            // apart from the Shields table.
            var grants = SharedGuidanceTrigger.Find(boon);
            if (grants == null || string.IsNullOrEmpty(grants.Hex)) { return null; }
            var tinted = ItemVisualCleanup.Hex(grants.Hex);
            // Alpha uses the entry's own Opacity when set, or else the shared default, clamped to
            // 0..1. An Opacity of 1.4 becomes 1, and -0.2 becomes 0.
            tinted.a = Mathf.Clamp01(grants.Opacity ?? SharedGuidanceTrigger.Opacity);
            return tinted;
        }

        public static string RingBlastFor(Character caster)
        {
            // Null in three cases: no boon, no SharedGuidanceTrigger entry, or an entry with an
            // empty Blast.
            string boon = LastBoonWatch.For(caster);
            if (string.IsNullOrEmpty(boon)) { return null; }
            var grants = SharedGuidanceTrigger.Find(boon);
            if (grants == null || string.IsNullOrEmpty(grants.Blast)) { return null; }
            return grants.Blast;
        }

        private static IEnumerator GrantShield(Character caster, string wanted)
        {
            // Checked once at the start. A dead or missing caster, or an empty guard name, ends
            // the coroutine with nothing granted.
            if (caster == null || !caster.Alive || string.IsNullOrEmpty(wanted)) { yield break; }
            const string plain = "Shield of Faith";
            // The plain shield is not granted here. A caster without a guard still runs the ally
            // sweep, so allies with boons of their own get their guards.
            if (IsPlain(wanted, plain))
            {
                Plugin.Log?.LogMessage("[ShieldOfFaith] " + caster.Name + " has no boon that earns a guard - nothing granted. The plain shield is never applied to anyone; see GrantShield.");
            }
            else
            {
                // Granted by status name. A failure is logged, and the sweep still runs.
                try { caster.StatusEffectMngr.AddStatusEffect(wanted); }
                catch (Exception e) { Plugin.Log?.LogMessage("[ShieldOfFaith] Could not grant '" + wanted + "' to the caster: " + e.Message); }
            }

            yield return new WaitForSeconds(AllyGrantDelay);

            // The caster may have died or been destroyed during the wait, so it is checked again.
            if (caster == null || !caster.Alive) { yield break; }

            var inRange = new List<Character>();
            // Range is measured from where the caster stands when the wait ends, not where it
            // stood at cast time.
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, ShieldOfFaithSkill.AllyRadius, ref inRange);

            // One group per distinct guard among the allies in range.
            var byGuard = new Dictionary<string, List<Character>>();
            var recipients = new List<string>();
            foreach (var another in inRange)
            {
                if (another == null || another == caster || !another.Alive || another.StatusEffectMngr == null) { continue; }
                if (!caster.IsAlly(another)) { continue; }
                // Each live ally is listed for the cleanse before its guard is decided, so even an
                // ally skipped below loses the plain shield.
                recipients.Add(another.UID.ToString());
                string theirs = ShieldFor(another);
                // An ally without a boon of their own takes the caster's guard.
                if (IsPlain(theirs, plain)) { theirs = wanted; }
                // Still plain only when the caster's guard was plain too. Example: an ally with
                // Rage gets Warguard, and an ally with no boon, under a caster with Warm, gets
                // Flameguard.
                if (IsPlain(theirs, plain))
                {
                    Plugin.Log?.LogMessage("[ShieldOfFaith] " + another.Name + " has no boon and neither does the caster - nothing granted.");
                    continue;
                }
                // Allies sharing a guard are grouped, so each guard is applied to its group in one
                // call.
                if (!byGuard.TryGetValue(theirs, out var group)) { group = new List<Character>(); byGuard[theirs] = group; }
                group.Add(another);
            }
            // The caster is added last, so the plain shield is cleansed from the caster as well,
            // even when it received no guard.
            recipients.Add(caster.UID.ToString());

            // The cleanse runs before any guard is applied, across all recipients at once.
            CoopVFX.CleanseStatusFromMany(recipients, plain);

            // With no groups, the cleanse above has still run before the coroutine stops.
            if (byGuard.Count == 0)
            {
                Plugin.Log?.LogMessage("[ShieldOfFaith] no ally within " + ShieldOfFaithSkill.AllyRadius + "m had a shield to receive.");
                yield break;
            }
            foreach (var entry in byGuard)
            {
                CoopVFX.ApplyStatusToMany(entry.Value, entry.Key);
                var list = new List<string>(entry.Value.Count);
                // Builds the log text only. Nothing here changes who receives what.
                foreach (var c in entry.Value) { list.Add(c.Name + " (" + (LastBoonWatch.For(c) ?? "no boon, took the caster's") + ")"); }
                Plugin.Log?.LogMessage("[ShieldOfFaith] handed '" + entry.Key + "' to " + string.Join(", ", list.ToArray()) + ".");
            }
        }

        private static bool IsPlain(string identifier, string plain)
        {
            // Null and empty count as plain, and so does Shield of Faith in any letter case.
            return string.IsNullOrEmpty(identifier) || string.Equals(identifier, plain, System.StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerator Verify(Character caster, string wanted)
        {
            // Started in the same frame as GrantShield. The wait runs past the caster's grant,
            // which happens at GrantShield's start, and past AllyGrantDelay.
            yield return new WaitForSeconds(VerifySeconds);
            if (caster == null || caster.StatusEffectMngr == null) { yield break; }
            // Only the caster is checked. The allies' guards are not verified.
            if (caster.StatusEffectMngr.HasStatusEffect(wanted))
            {
                Plugin.Log?.LogMessage("[ShieldOfFaith] '" + wanted + "' is on " + caster.Name + ".");
                yield break;
            }

            // Not there - say what IS, so the fallback is diagnosable from the log.
            var seen = new StringBuilder();
            var statuses = caster.StatusEffectMngr.Statuses;
            if (statuses != null)
            {
                // Null entries are skipped and the rest are joined with commas. An empty or null
                // list is logged as nothing.
                for (int i = 0; i < statuses.Count; i++)
                {
                    if (statuses[i] == null) { continue; }
                    if (seen.Length > 0) { seen.Append(", "); }
                    seen.Append(statuses[i].IdentifierName);
                }
            }
            Plugin.Log?.LogWarning("[ShieldOfFaith] '" + wanted + "' did NOT land on " + caster.Name + " despite the payload being repointed. They are carrying: " + (seen.Length > 0 ? seen.ToString() : "nothing"));
        }

        [HarmonyPatch(typeof(Skill), "StartEffectsCast")]
        public static class CastPatch
        {
            /// <summary>
            /// Returns void, so the game's StartEffectsCast always runs afterwards. Every exception
            /// is caught, so a failure here leaves the cast going ahead.
            /// </summary>
            private static void Prefix(Skill __instance)
            {
                try
                {
                    // Only the Shield of Faith skill, matched by ItemID, is handled; every other
                    // skill passes through untouched.
                    if (__instance == null || __instance.ItemID != ShieldOfFaithSkill.ShieldOfFaithID) { return; }
                    Character caster = __instance.OwnerCharacter;
                    if (caster == null) { return; }
                    string wanted = ShieldFor(caster);
                    // Checked before anything is switched off, so a missing guard prefab leaves
                    // the skill casting its own payload.
                    if (ResourcesPrefabManager.Instance.GetStatusEffectPrefab(wanted) == null)
                    {
                        Plugin.Log?.LogWarning("[ShieldOfFaith] '" + wanted + "' is not a status prefab - leaving the skill's own payload alone.");
                        return;
                    }
                    int switchedOff = DisableStatusPayloads(__instance);
                    // Zero is not an error, because GrantShield grants the guard by name either
                    // way.
                    if (switchedOff == 0)
                    {
                        Plugin.Log?.LogMessage("[ShieldOfFaith] No AddStatusEffect payload found to switch off - nothing to suppress, and the shield is granted by name.");
                    }
                    Plugin.Log?.LogMessage("[ShieldOfFaith] " + caster.Name + " last received '" + (LastBoonWatch.For(caster) ?? "no boon") + "' - granting " + wanted + " (" + switchedOff + " payload(s) switched off).");
                    // Both coroutines start in the same frame through QuestDirector and run
                    // independently of each other.
                    QuestDirector.Run(GrantShield(caster, wanted));
                    QuestDirector.Run(Verify(caster, wanted));
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("[ShieldOfFaith] The shield could not be chosen and was contained (the skill's own payload stands): " + e);
                }
            }
        }
    }
}
