/*
 * After a successful counter-absorb by one of two listed skills, spreads the imbue it produced to
 * nearby allies. AbsorbPatch continues only for a live, local owner who knows the Sacred Weapon
 * skill and whose absorb had a valid condition. It then plays a sound and starts PayloadRoutine
 * through QuestDirector. The routine polls until the caster's weapon or shield carries a matching
 * imbue, then plays a tinted blast. Share then sends that preset and its remaining lifespan
 * through CoopVFX to living allies in range who hold something in the same hand. HandOf, ReadImbue
 * and RemainingOfPresetIn are the shared readers that all of this relies on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public static class SacredWeaponAbsorb
    {
        public const float ImbueWaitSeconds = 3f;
        private const float PollSeconds = 0.05f;
        public const string AudioBundle = "runeguardaudio";
        public const float AudioVolumeScale = 0.5f;

        /// <summary>
        /// HandOf maps Main to CurrentWeapon and Off to LeftHandWeapon.
        /// </summary>
        public enum Hand
        {
            Main,
            Off
        }

        public class Absorber
        {
            public int SkillID;
            public Hand Hand;
            public string Label;

            public Absorber(int skillID, Hand hand, string label)
            {
                SkillID = skillID;
                Hand = hand;
                Label = label;
            }
        }

        /// <summary>
        /// Each entry's Hand is the default hand to search and to share into when the skill has no
        /// ImbueWeapon children.
        /// </summary>
        public static readonly Absorber[] Absorbers = new Absorber[]
        {
            new Absorber(8100270, Hand.Main, "Mace Infusion"),
            new Absorber(8100330, Hand.Off, "Shield Infusion")
        };

        /// <summary>
        /// Linear scan; returns the first entry with that skill ID, or null for any other skill.
        /// </summary>
        public static Absorber Find(int skillID)
        {
            for (int i = 0; i < Absorbers.Length; i++)
                if (Absorbers[i].SkillID == skillID) return Absorbers[i];
            return null;
        }

        [HarmonyPatch(typeof(CounterAbsorbSkill), "CounterSuccess", typeof(object[]))]
        public static class AbsorbPatch
        {
            private static void Postfix(CounterAbsorbSkill __instance, bool __result)
            {
                try
                {
                    // A false __result means the counter did not succeed, so nothing happens.
                    if (!__result || __instance == null) return;
                    Character owner = __instance.OwnerCharacter;
                    if (owner == null || !owner.Alive) return;

                    // The rest runs only on the owner's own client.
                    if (!owner.IsPhotonPlayerLocal) return;

                    Absorber absorber = Find(__instance.ItemID);
                    if (absorber == null) return;

                    if (!TinyHelper.SkillRequirements.SafeHasSkillKnowledge(owner, SacredWeaponSkill.SacredWeaponID)) return;

                    // If no absorb condition is valid, the code logs and returns before any sound
                    // or routine starts.
                    if (!AnythingAbsorbed(__instance))
                    {
                        Plugin.Log?.LogMessage("[SacredWeapon] " + absorber.Label + ": " + owner.Name
                                               + " parried, but the hit carried no element this skill absorbs - nothing to share. (This is the normal result"
                                               + " of parrying a plain physical attack.)");
                        return;
                    }

                    CoopVFX.PlayBundleAudioOn(AudioBundle, owner, AudioVolumeScale, null);

                    // The imbue is looked for after this postfix returns, so a coroutine does the
                    // waiting instead of this method.
                    Quests.QuestDirector.Run(PayloadRoutine(owner, __instance, absorber));
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError("[SacredWeapon] The absorb passive could not run and was contained: " + ex);
                }
            }
        }

        private static IEnumerator PayloadRoutine(Character caster, CounterAbsorbSkill skill, Absorber absorber)
        {
            int preset = 0;
            float remaining = 0f;
            Hand hand = absorber.Hand;

            // waited counts nominal poll time, not real time. The loop gives up after about 60
            // polls of 0.05s.
            float waited = 0f;
            while (true)
            {
                // If the caster dies or is destroyed, the routine ends without a log line.
                if (caster == null || !caster.Alive) yield break;
                if (FindAppliedImbue(caster, skill, absorber, out preset, out remaining, out hand)) break;
                if (waited >= ImbueWaitSeconds) break;
                yield return new WaitForSeconds(PollSeconds);
                waited += PollSeconds;
            }

            // preset is still 0 only when the wait ran out, because a successful search breaks out
            // with a non-zero preset.
            if (preset == 0) { ReportMiss(caster, skill, absorber); yield break; }

            ImbueLook look = ImbueLook.For(preset);
            Plugin.Log?.LogMessage("[SacredWeapon] " + absorber.Label + ": " + caster.Name + " absorbed " + look.Label
                                   + " (preset " + preset + ") on their " + (hand == Hand.Off ? "shield" : "weapon") + " for " + remaining.ToString("0.#") + "s - pulsing it outward.");

            // For lightning and ethereal presets look.Tint is null, so the blast plays untinted.
            CoopVFX.PlayOn(look.Blast, caster, look.Tint, 6f, 1.4f, false);
            Share(caster, absorber, hand, preset, remaining);
        }

        /// <summary>
        /// If reading Absorbs throws, this returns true, so the routine still runs and decides by
        /// what it finds on the weapon.
        /// </summary>
        private static bool AnythingAbsorbed(CounterAbsorbSkill skill)
        {
            try
            {
                if (skill.Absorbs == null) return false;
                for (int i = 0; i < skill.Absorbs.Length; i++)
                {
                    CounterAbsorb a = skill.Absorbs[i];
                    if (a == null) continue;
                    if (a.Condition != null && a.Condition.Valid) return true;
                }
                return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// There are two ways to search. With no ImbueWeapon children on the skill, it accepts
        /// whatever first imbue sits on the absorber's default hand. Otherwise each child's preset
        /// is looked up on its own slot, and the one with the longest remaining lifespan wins. For
        /// example, with 202 on main at 4s and 214 on off at 9s, the result is preset 214 on Off.
        /// </summary>
        private static bool FindAppliedImbue(Character caster, CounterAbsorbSkill skill, Absorber absorber, out int preset, out float remaining, out Hand hand)
        {
            preset = 0;
            remaining = 0f;
            hand = absorber.Hand;
            try
            {
                ImbueWeapon[] imbues = skill.GetComponentsInChildren<ImbueWeapon>(true);
                if (imbues == null || imbues.Length == 0)
                {
                    ReadImbue(caster, absorber.Hand, out preset, out remaining);
                    return preset != 0;
                }
                for (int i = 0; i < imbues.Length; i++)
                {
                    ImbueWeapon iw = imbues[i];
                    if (iw == null || iw.ImbuedEffect == null) continue;
                    int pid = iw.ImbuedEffect.PresetID;
                    Hand h = iw.AffectSlot == Weapon.WeaponSlot.OffHand ? Hand.Off : Hand.Main;
                    float rem = RemainingOfPresetIn(caster, h, pid);
                    // A child whose preset is not on that hand yet is skipped, which keeps the
                    // routine polling.
                    if (rem <= 0f) continue;
                    if (rem > remaining) { preset = pid; remaining = rem; hand = h; }
                }
            }
            catch (Exception ex) { Plugin.Log?.LogMessage("[SacredWeapon] Could not read " + absorber.Label + "'s imbue components: " + ex.Message); }
            return preset != 0;
        }

        /// <summary>
        /// Checks FirstImbue first, then reads the private m_imbueStack through reflection to look
        /// at later stack entries. It returns 0 for no weapon, no imbue, no match or an exception,
        /// and clamps negative lifespans to 0.
        /// </summary>
        public static float RemainingOfPresetIn(Character character, Hand hand, int presetID)
        {
            try
            {
                Weapon w = HandOf(character, hand);
                if (w == null || !w.Imbued) return 0f;
                ImbueStack first = w.FirstImbue;
                if (first != null && first.ImbuedEffectPrefab != null && first.ImbuedEffectPrefab.PresetID == presetID)
                    return Mathf.Max(0f, first.RemainingLifespan);
                object stack = SideLoader.At.GetField<Weapon>(w, "m_imbueStack");
                System.Collections.IEnumerable entries = stack as System.Collections.IEnumerable;
                if (entries == null) return 0f;
                foreach (object o in entries)
                {
                    ImbueStack s = o as ImbueStack;
                    if (s == null || s.ImbuedEffectPrefab == null) continue;
                    if (s.ImbuedEffectPrefab.PresetID == presetID) return Mathf.Max(0f, s.RemainingLifespan);
                }
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Logging only. It lists what the skill's children can apply as "preset@main/off" and what
        /// each of the caster's hands currently holds.
        /// </summary>
        private static void ReportMiss(Character caster, CounterAbsorbSkill skill, Absorber absorber)
        {
            List<string> child = new List<string>();
            try
            {
                ImbueWeapon[] all = skill.GetComponentsInChildren<ImbueWeapon>(true);
                if (all != null)
                    foreach (ImbueWeapon iw in all)
                        if (iw != null && iw.ImbuedEffect != null)
                            child.Add(iw.ImbuedEffect.PresetID + "@" + (iw.AffectSlot == Weapon.WeaponSlot.OffHand ? "off" : "main"));
            }
            catch { }
            int mainP, offP;
            float mainR, offR;
            ReadImbue(caster, Hand.Main, out mainP, out mainR);
            ReadImbue(caster, Hand.Off, out offP, out offR);
            Plugin.Log?.LogMessage("[SacredWeapon] " + absorber.Label + ": an element WAS absorbed but no matching imbue could be found on " + caster.Name
                                   + " within " + ImbueWaitSeconds.ToString() + "s. The skill can apply [" + string.Join(", ", child.ToArray()) + "]."
                                   + " Main hand: " + (HandOf(caster, Hand.Main) == null ? "empty" : "preset " + mainP + ", " + mainR.ToString("0.#") + "s")
                                   + ". Off hand: " + (HandOf(caster, Hand.Off) == null ? "empty" : "preset " + offP + ", " + offR.ToString("0.#") + "s") + ".");
        }

        /// <summary>
        /// Gathers characters within SacredWeaponInfusion.Radius of the caster's centre. It
        /// excludes the caster, the dead, non-allies and anyone with nothing in the target hand,
        /// and logs each skip.
        /// </summary>
        private static void Share(Character caster, Absorber absorber, Hand hand, int preset, float lifespan)
        {
            List<Character> near = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, SacredWeaponInfusion.Radius, ref near);

            List<Character> allies = new List<Character>();
            bool shield = (hand == Hand.Off);
            foreach (Character c in near)
            {
                if (c == null || c == caster) continue;
                if (!c.Alive) { Plugin.Log?.LogMessage("[SacredWeapon] skipped '" + c.Name + "' - not alive."); continue; }
                if (!caster.IsAlly(c))
                {
                    Plugin.Log?.LogMessage("[SacredWeapon] skipped '" + c.Name + "' - not an ally (" + caster.Faction + " vs " + c.Faction + ").");
                    continue;
                }
                if (HandOf(c, hand) == null)
                {
                    Plugin.Log?.LogMessage("[SacredWeapon] skipped '" + c.Name + "' - no " + (shield ? "shield" : "main-hand weapon") + ".");
                    continue;
                }
                allies.Add(c);
            }

            // With no eligible ally, it logs and sends nothing.
            if (allies.Count == 0)
            {
                Plugin.Log?.LogMessage($"[SacredWeapon] {absorber.Label}: no ally within {SacredWeaponInfusion.Radius}m could take it.");
                return;
            }

            //One message for every named character.
            List<string> uids = new List<string>(allies.Count);
            // Collects the UIDs as strings so every ally goes into one batched call.
            foreach (Character c in allies) uids.Add(c.UID.ToString());
            // The off hand uses the shield call and the main hand uses the weapon call. Both get
            // the same preset and lifespan.
            if (shield) CoopVFX.ImbueShieldMany(uids, preset, lifespan);
            else CoopVFX.ImbueMany(uids, preset, lifespan);

            Plugin.Log?.LogMessage($"[SacredWeapon] {absorber.Label}: shared with {allies.Count} all(y/ies) within {SacredWeaponInfusion.Radius}m for {lifespan.ToString("0.#")}s on their {(shield ? "shields" : "weapons")}.");
        }

        /// <summary>
        /// Returns null for a null character or if reading the hand throws.
        /// </summary>
        public static Weapon HandOf(Character character, Hand hand)
        {
            try
            {
                if (character == null) return null;
                return hand == Hand.Off ? character.LeftHandWeapon : character.CurrentWeapon;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads only the first imbue on that hand and sets both outputs to 0 when there is none or
        /// on error.
        /// </summary>
        public static void ReadImbue(Character character, Hand hand, out int presetID, out float remaining)
        {
            presetID = 0;
            remaining = 0f;
            try
            {
                Weapon w = HandOf(character, hand);
                if (w == null) return;
                ImbueStack stack = w.FirstImbue;
                if (stack == null || stack.ImbuedEffectPrefab == null) return;
                presetID = stack.ImbuedEffectPrefab.PresetID;
                remaining = Mathf.Max(0f, stack.RemainingLifespan);
            }
            catch { presetID = 0; remaining = 0f; }
        }

        /// <summary>
        /// Resolves the preset through SacredWeaponInfusion.ResolvePreset. A missing target, no
        /// left-hand weapon or an unresolved ID leaves everything unchanged, and exceptions are
        /// only logged.
        /// </summary>
        public static void ApplyToShield(Character target, int presetID, float lifespan)
        {
            if (target == null) return;
            try
            {
                Weapon w = target.LeftHandWeapon;
                if (w == null) return;
                ImbueEffectPreset preset = SacredWeaponInfusion.ResolvePreset(presetID);
                if (preset == null) return;
                w.AddImbueEffect(preset, lifespan, null);
            }
            catch (Exception ex) { Plugin.Log?.LogMessage("[SacredWeapon] Could not imbue " + target.Name + "'s shield: " + ex.Message); }
        }
    }
}
