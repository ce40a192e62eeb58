/*
 * Holds the table of boons that Shared Guidance can spread, and the routine that spreads them. A
 * caller finds a boon by identifier (Find) or by combination (FindCombination, VanishBoons) and
 * passes it to Fire with the caster. Fire is rate-limited per boon and caster: it plays a tinted
 * blast on the caster, removes the Shared Guidance primer, then gives the boon, any healing and
 * the ally visual to each living ally in Radius other than the caster. ShieldDuration moves a
 * named status's remaining time down or up by editing each non-permanent entry of its internal
 * stack and then its remaining-time field.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SideLoader;

namespace Champions_of_Elatt.Cleric
{
    public static class SharedGuidanceTrigger
    {
        /// <summary>
        /// Range in metres used to gather allies in Fire and quoted in its log lines; it is
        /// measured from the caster's CenterPosition.
        /// </summary>
        public const float Radius        = 5f;
        /// <summary>
        /// Alpha used for the tint when a boon sets no Opacity; Fire clamps whichever value applies
        /// to 0..1.
        /// </summary>
        public const float Opacity       = 0.5f;
        /// <summary>
        /// Blast effect name played for any boon whose Blast is null or empty.
        /// </summary>
        public const string DefaultBlast = "ChimesReverbBlastSmall";
        /// <summary>
        /// Passed with the caster's blast in Fire; the ally visuals pass 0f in the same argument
        /// position instead.
        /// </summary>
        public const float  BlastHeight  = 1.4f;
        /// <summary>
        /// Higher alpha than the 0.5 default, shared by both Rage entries so the plain and
        /// amplified forms tint alike.
        /// </summary>
        public const float RageOpacity   = 0.9f;
        /// <summary>
        /// VanishWindow and HealAllies on a boon are in seconds and health points; these two
        /// constants are not read anywhere, so changing them alone alters nothing.
        /// </summary>
        public const float RunicHealVanishWindow = 1.5f;
        public const float RunicHealAmount = 40f;

        /// <summary>Minimum time between two fires of the same boon by one caster.</summary>
        public const float FireRepeatWindowSeconds = 2f;

        /// <summary>Every boon we recognise.</summary>
        public static readonly Boon[] Boons = new[]
        {
            new Boon("Runic Protection Amplified", 1018, hex:"#0FFFD5", allyVFX:"VFX_RunicHeal"),
            new Boon("Runic Protection",           1017, hex:"#0FFFD5", allyVFX:"VFX_RunicHeal"),

            new Boon("Rage",       18, hex:"#8A0303", allyVFX:"VFXRage",       opacity:RageOpacity, requiresSkillID:8200110),
            new Boon("Discipline", 19, hex:"#FFFFFF", allyVFX:"VFXCounter",                         requiresSkillID:8200120),
            new Boon("Warm",       20, hex:"#FF8C1A", allyVFX:"VFXBoonFire",                        requiresSkillID:8200130),
            new Boon("Cool",       21, hex:"#A8E6FF", allyVFX:"VFXBoonIce",                         requiresSkillID:8200140),
            new Boon("Mist",       22, hex:null, blast:"DrumReverbBlastSmall", allyVFX:"VFXBoonEthereal", requiresSkillID:8200170),
            new Boon("Bless",      23, hex:null, allyVFX:"VFXBoonBolt",                                  requiresSkillID:8200180),
            new Boon("Possessed",  24, hex:"#B6E38C", allyVFX:"VFXBoonDecay",                       requiresSkillID:8200190),
            new Boon("Rage Amplified",       -1, hex:"#8A0303", allyVFX:"VFXRage",         opacity:RageOpacity, requiresSkillID:8200110),
            new Boon("Discipline Amplified", -1, hex:"#FFFFFF", allyVFX:"VFXCounter",                           requiresSkillID:8200120),
            new Boon("Warm Amplified",       -1, hex:"#FF8C1A", allyVFX:"VFXBoonFire",                          requiresSkillID:8200130),
            new Boon("Cool Amplified",       -1, hex:"#A8E6FF", allyVFX:"VFXBoonIce",                           requiresSkillID:8200140),
            new Boon("Mist Amplified",       -1, hex:null, blast:"DrumReverbBlastSmall", allyVFX:"VFXBoonEthereal", requiresSkillID:8200170),
            new Boon("Bless Amplified",      -1, hex:null,                               allyVFX:"VFXBoonBolt",     requiresSkillID:8200180),
            new Boon("Possessed Amplified",  -1, hex:"#B6E38C", allyVFX:"VFXBoonDecay",                         requiresSkillID:8200190),
            new Boon("Prime",      563, hex:"#FFFFFF", allyVFX:"VFXCounter"),
            new Boon("Unerring Read", 562, hex:"#FFFFFF", allyVFX:"VFXCounter"),
            new Boon("Force Bubble",  57, hex:"#AA83E1", allyVFX:"VFXForceBubble"),
            new Boon("Runic Lantern Amplified", 1016, hex:"#89FFEA", allyVFX:null),
            new Boon("Runic Lantern", 1015, hex:"#89FFEA", allyVFX:null),
            new Boon("Runic Heal Amplified", 1014, hex:"#0FFFD5", allyVFX:"VFX_RunicHeal"),
        };

        /// <summary>The components of the Runic Heal combination. A component may list several
        ///  identifiers separated by '|'; any one of them satisfies it.</summary>
        public static readonly string[] RunicHealCombination = { "Runic Protection|Runic Protection Amplified", "Egoth Runes" };

        /// <summary>
        /// One table entry. With RequiresAll null it is a plain trigger on a single status
        /// identifier. With RequiresAll set it is a combination rule that fires when all components
        /// are held (FireWhenGone false) or when all are gone (FireWhenGone true).
        /// </summary>
        public class Boon
        {
            /// <summary>
            /// Find matches it case-insensitively. It may be null or empty, in which case Describe
            /// falls back to Label and Fire applies no status.
            /// </summary>
            public string  Identifier;   // StatusEffect.IdentifierName
            /// <summary>
            /// The amplified variants carry -1 here.
            /// </summary>
            public int    PresetID;
            /// <summary>
            /// Stored as given; SharedGuidanceDriver checks it before the boon fires.
            /// </summary>
            public int    RequiresSkillID;   // 0 = any source
            public string Blast;             // null = the default
            /// <summary>
            /// Fire parses it with ItemVisualCleanup.Hex; when it is null or empty, neither the
            /// blast nor the ally visual gets a tint.
            /// </summary>
            public string Hex;       // null = no tint
            public string AllyVFX;   // given to every ally in range
            /// <summary>
            /// Used only when Hex is set, and clamped to 0..1 in Fire.
            /// </summary>
            public float? Opacity;   // null = the default opacity

            /// <summary>
            /// Each entry is one component made of one or more '|'-separated identifiers. When this
            /// is null, Satisfied, AllGone and Involves all return false.
            /// </summary>
            public string[]  RequiresAll;     // components of a combination rule
            /// <summary>
            /// FindCombination considers only rules where this is false; VanishBoons yields only
            /// rules where it is true.
            /// </summary>
            public bool      FireWhenGone;    // false = the ADD is the trigger; true = the REMOVAL is
            public float     VanishWindow;
            /// <summary>
            /// Fire heals each gathered ally by this amount, but only when it is above zero.
            /// </summary>
            public float     HealAllies;
            /// <summary>Name used when the boon has no identifier.</summary>
            public string    Label;
            /// <summary>
            /// Only identifier, preset ID, tint and ally visual are positional. The table passes
            /// the rest by name, and the defaults give a plain single-status trigger with no
            /// healing and no skill requirement.
            /// </summary>
            public Boon(string identifier, int presetID, string hex, string allyVFX,
                        string blast=null, float? opacity=null, string[] requiresAll=null,
                        float healAllies=0f, string label=null,
                        bool fireWhenGone=false, float vanishWindow=0f,
                        int requiresSkillID=0)
            {
                this.Identifier     = identifier; this.PresetID = presetID;
                this.Hex            = hex;        this.AllyVFX = allyVFX;
                this.Blast          = blast;      this.RequiresSkillID = requiresSkillID;
                this.Opacity        = opacity;    this.RequiresAll     = requiresAll;
                this.HealAllies     = healAllies; this.Label           = label;
                this.FireWhenGone   = fireWhenGone; this.VanishWindow  = vanishWindow;
            }

            /// <summary>True when no identifier of any component is held.</summary>
            public bool AllGone(HashSet<string> held)
            {
                // A plain boon never counts as gone, so it can never act as a vanish trigger.
                if (this.RequiresAll == null) return false;
                // Any alternative of any component still held makes the rule not gone. For
                // {"A|B","C"}, holding only B returns false and holding none returns true. A null
                // set is treated as holding nothing.
                foreach (string component in this.RequiresAll)
                    foreach (string alt in component.Split('|'))
                        if (held != null && held.Contains(alt.Trim())) return false;
                return true;
            }

            /// <summary>Each component entry may be ONE identifier or SEVERAL separated by '|';
            ///  any one of them satisfies that component.</summary>
            public bool Satisfied(HashSet<string> held)
            {
                // A null set makes the rule unsatisfied rather than throwing.
                if (this.RequiresAll == null || held == null) return false;
                // Every component must match through at least one alternative. For {"A|B","C"},
                // held {B,C} passes, while held {A,B} fails on C.
                foreach (string component in this.RequiresAll)
                {
                    bool any = false;
                    // Alternatives are trimmed, so "A | B" works too. Case sensitivity follows the
                    // held set's own comparer, whereas Involves always ignores case.
                    foreach (string alt in component.Split('|'))
                        if (held.Contains(alt.Trim())) { any = true; break; }
                    if (!any) return false;
                }
                return true;
            }

            /// <summary>Does adding/removing this identifier matter to that rule at all?</summary>
            public bool Involves(string identifier)
            {
                if (this.RequiresAll == null || string.IsNullOrEmpty(identifier)) return false;
                // Returns true at the first alternative of any component that equals the
                // identifier, ignoring case and surrounding spaces in the alternative.
                foreach (string component in this.RequiresAll)
                    foreach (string alt in component.Split('|'))
                        if (string.Equals(alt.Trim(), identifier, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>The boon with this identifier, or null.</summary>
        public static Boon Find(string identifier)
        {
            // Null or empty never matches, not even entries whose Identifier is also empty.
            if (string.IsNullOrEmpty(identifier)) return null;
            // Scans in table order and returns the first case-insensitive match, so an earlier
            // entry shadows any later one with the same identifier.
            for (int i = 0; i < Boons.Length; i++)
                if (!string.IsNullOrEmpty(Boons[i].Identifier)
                    && string.Equals(Boons[i].Identifier, identifier, StringComparison.OrdinalIgnoreCase))
                    return Boons[i];
            return null;
        }

        /// <summary>Combination rules whose trigger is the removal of their components.</summary>
        public static IEnumerable<Boon> VanishBoons()
        {
            // Lazy: the table is scanned only as the caller enumerates, and only combination rules
            // flagged FireWhenGone are yielded.
            for (int i = 0; i < Boons.Length; i++)
                if (Boons[i].RequiresAll != null && Boons[i].FireWhenGone) yield return Boons[i];
        }

        /// <summary>The rule a newly applied identifier COMPLETES, against what is already held -
        ///  or null if there is none.</summary>
        public static Boon FindCombination(string justGained, HashSet<string> held)
        {
            // Satisfied checks held alone, so held should already include justGained for the
            // component it completes to count.
            if (string.IsNullOrEmpty(justGained) || held == null) return null;
            // Returns the first rule in table order that fires on addition, involves the new
            // identifier and is fully satisfied.
            for (int i = 0; i < Boons.Length; i++)
            {
                Boon b = Boons[i];
                if (b.RequiresAll == null || b.FireWhenGone) continue;
                if (!b.Involves(justGained))                 continue;
                if (!b.Satisfied(held))                      continue;
                return b;
            }
            return null;
        }

        /// <summary>One trigger firing: the blast plays on the caster, the primer is removed, and
        ///  every living ally within Radius (not the caster) gets the boon and the visual.</summary>
        public static void Fire(Character caster, Boon boon)
        {
            if (caster == null || boon == null) return;
            // The key includes Describe(boon), so each boon has its own window, and boons with
            // neither identifier nor label share the "?" key. A refused call returns before
            // anything plays and leaves the primer in place.
            if (!EffectRepeatGuard.Allow("SharedGuidance.Fire." + Describe(boon), caster,
                                         FireRepeatWindowSeconds)) return;
            // Stays null when the boon has no Hex, leaving both the blast and the ally visual
            // untinted.
            Color? tint = null;

            if (!string.IsNullOrEmpty(boon.Hex))
            {
                Color c = ItemVisualCleanup.Hex(boon.Hex);
                // Alpha comes from the boon's Opacity, else the 0.5 default. Rage keeps 0.9, while
                // out-of-range values are clamped, e.g. 1.3 becomes 1.
                c.a = Mathf.Clamp01(boon.Opacity ?? Opacity);
                tint = c;
            }

            // Before the range check - the blast plays even when no one else is near.
            CoopVFX.PlayOn(string.IsNullOrEmpty(boon.Blast) ? DefaultBlast : boon.Blast,
                        caster, tint, 6f, BlastHeight, false);

            // The primer is removed before allies are gathered, so a fire with nobody in range
            // still uses it up.
            Consume(caster);

            var hit   = new List<Character>();
            // Fills hit with every character in Radius; the loop below drops the caster, the dead,
            // non-allies and anyone without a status manager, logging each reason.
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, Radius, ref hit);

            var allies = new List<Character>();
            foreach (Character target in hit)
            {
                if (target == null || target == caster) continue;
                if (!target.Alive)
                {
                    Plugin.Log?.LogMessage("[SharedGuidance] skipped '" + target.Name
                        + "' - not alive.");
                    continue;
                }
                // Only your side counts.
                if (!caster.IsAlly(target))
                {
                    Plugin.Log?.LogMessage("[SharedGuidance] skipped '" + target.Name
                        + "' - not an ally (" + caster.Faction + " vs " + target.Faction + ").");
                    continue;
                }
                if (target.StatusEffectMngr == null)
                {
                    Plugin.Log?.LogMessage("[SharedGuidance] skipped '" + target.Name
                        + "' - no status manager.");
                    continue;
                }
                allies.Add(target);
            }
            // Diagnostic only; execution continues to the summary line either way.
            if (allies.Count == 0)
                Plugin.Log?.LogMessage("[SharedGuidance] " + hit.Count + " character(s) within "
                    + Radius + "m of " + caster.Name + " and NONE could take the boon. If a co-op "
                    + "partner was standing there, the reason is one of the lines above.");

            if (allies.Count > 0)
            {
                // The status is applied directly only when the boon has an identifier and
                // SharedGuidanceMirror.Fire returns false. When that call returns true, the direct
                // application is skipped.
                if (!string.IsNullOrEmpty(boon.Identifier)
                    && !SharedGuidanceMirror.Fire(caster, boon.Identifier))
                    CoopVFX.ApplyStatusToMany(allies, boon.Identifier);
                if (boon.HealAllies > 0f)
                    CoopVFX.AffectHealthMany(allies, boon.HealAllies);
                // The ally visual reuses the blast's tint, so untinted boons stay untinted on
                // allies too.
                if (!string.IsNullOrEmpty(boon.AllyVFX))
                    CoopVFX.PlayOnMany(boon.AllyVFX, allies, tint, 6f, 0f, true);
            }

            // Logged on every fire that passed the repeat guard, reporting 0 when no ally took the
            // boon.
            Plugin.Log?.LogMessage("[SharedGuidance] " + caster.Name + " shared '" + Describe(boon)
                + "' with " + allies.Count + " all(y/ies) within " + Radius + "m.");
        }

        /// <summary>The boon's name: its identifier, else its label, else "?".</summary>
        public static string Describe(Boon boon)
        {
            if (boon == null) return "?";
            if (!string.IsNullOrEmpty(boon.Identifier)) return boon.Identifier;
            if (!string.IsNullOrEmpty(boon.Label))      return boon.Label;
            return "?";
        }

        /// <summary>Removes the Shared Guidance primer from the caster.</summary>
        public static void Consume(Character caster)
        {
            // Without a status manager there is nothing to remove, and the call returns quietly.
            if (caster == null || caster.StatusEffectMngr == null) return;
            try
            {
                // Removal is by identifier name. The follow-up check only logs a warning and does
                // not retry.
                caster.StatusEffectMngr.CleanseStatusEffect("Shared Guidance");
                if (caster.StatusEffectMngr.HasStatusEffect("Shared Guidance"))
                    Plugin.Log?.LogMessage("[SharedGuidance] WARNING: the primer is STILL on "
                        + caster.Name + " after being cleansed - it will keep firing.");
            }
            catch (System.Exception ex)
            {
                // Errors are logged, not rethrown, so Fire still goes on to share the boon.
                Plugin.Log?.LogMessage("[SharedGuidance] Could not clear the primer: " + ex.Message);
            }
        }
    }

    /// <summary>Shortens or lengthens the remaining duration of a status on a character.</summary>
    public static class ShieldDuration
    {
        /// <summary>Takes seconds off the named status's own clock. If the status has no more
        ///  than that left, it is ended.</summary>
        public static void Spend(Character wearer, string identifier, float seconds,
                                 string tag, string reason)
        {
            // Zero or negative seconds do nothing; Grant is the way to add time.
            if (wearer == null || string.IsNullOrEmpty(identifier) || seconds <= 0f) return;
            StatusEffect status = StatusOn(wearer, identifier);
            if (status == null) return;
            try
            {
                float remaining = status.RemainingLifespan;
                // When the cost covers all that is left, the whole status is ended rather than
                // shortened. For example, 3s left against a 5s cost clears it.
                if (remaining <= seconds)
                {
                    Plugin.Log?.LogMessage(tag + " That was the last of it - " + remaining.ToString("0.#")
                        + "s left against a " + seconds + "s cost.");
                    status.ClearAndStop();
                    return;
                }
                // Otherwise each non-permanent stack entry loses the full amount, not a share of
                // it.
                int spent = SpendFromStack(status, seconds, tag);
                if (spent == 0)
                {
                    Plugin.Log?.LogMessage(tag + " " + reason
                        + ", but no stack entry could be shortened - the shield keeps its full duration.");
                    return;
                }
                Plugin.Log?.LogMessage(tag + " " + reason + " - " + seconds + "s spent across "
                    + spent + " stack entry(ies), " + status.RemainingLifespan.ToString("0.#") + "s left.");
            }
            catch (Exception ex)
            {
                // Failures are swallowed after logging, so a status that cannot be changed never
                // breaks the caller.
                Plugin.Log?.LogMessage(tag + " The shield's duration could not be shortened (" + ex.Message
                    + ") - what it paid for still stands.");
            }
        }

        /// <summary>
        /// Reads the private m_statusStack list through SideLoader reflection and shortens every
        /// non-permanent StatusData in it. Returns how many entries changed; 0 means nothing was
        /// altered.
        /// </summary>
        private static int SpendFromStack(StatusEffect status, float seconds, string tag)
        {
            int touched = 0;
            try
            {
                var stack = SideLoader.At.GetField<StatusEffect>(status, "m_statusStack") as System.Collections.IList;
                if (stack == null) { Plugin.Log?.LogMessage(tag + " The status has no readable stack - its duration cannot be shortened."); return 0; }
                foreach (object entry in stack)
                {
                    StatusData data = entry as StatusData;
                    if (data == null || data.IsPermanent) continue;
                    data.UpdateLifespan(seconds);   // takes seconds off this entry
                    touched++;
                }
                // Only when an entry changed is m_remainingTime set to the current
                // RemainingLifespan less seconds, floored at 0. For example, 12s with 4s spent is
                // written as 8s.
                if (touched > 0)
                    SideLoader.At.SetField<StatusEffect>(status, "m_remainingTime",
                        Mathf.Max(0f, status.RemainingLifespan - seconds));
            }
            catch (Exception ex) { Plugin.Log?.LogMessage(tag + " Could not reach the status clock: " + ex.Message); }
            return touched;
        }

        /// <summary>Adds seconds to the named status's own clock. The inverse of
        ///  <see cref="Spend"/>. Returns whether the grant actually landed.</summary>
        public static bool Grant(Character wearer, string identifier, float seconds,
                                 string tag, string reason)
        {
            if (wearer == null || string.IsNullOrEmpty(identifier) || seconds <= 0f) return false;
            StatusEffect status = StatusOn(wearer, identifier);
            if (status == null) return false;
            try
            {
                // Captured before the change so the log can show before and after.
                float before = status.RemainingLifespan;
                int touched = GrantToStack(status, seconds, tag);
                // False means the duration is unchanged, whether the stack was unreadable, empty
                // or all permanent.
                if (touched == 0)
                {
                    Plugin.Log?.LogMessage(tag + " " + reason
                        + ", but no stack entry could be lengthened - " + identifier + " keeps the duration it had.");
                    return false;
                }
                Plugin.Log?.LogMessage(tag + " " + reason + " - " + seconds + "s added to " + identifier
                    + " across " + touched + " stack entry(ies), " + before.ToString("0.#") + "s -> "
                    + status.RemainingLifespan.ToString("0.#") + "s.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage(tag + " " + identifier + "'s duration could not be lengthened ("
                    + ex.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Mirror of SpendFromStack: negates the amount passed to UpdateLifespan so each
        /// non-permanent entry is lengthened, and returns the count changed.
        /// </summary>
        private static int GrantToStack(StatusEffect status, float seconds, string tag)
        {
            int touched = 0;
            try
            {
                var stack = SideLoader.At.GetField<StatusEffect>(status, "m_statusStack") as System.Collections.IList;
                if (stack == null) { Plugin.Log?.LogMessage(tag + " The status has no readable stack - its duration cannot be lengthened."); return 0; }
                foreach (object entry in stack)
                {
                    StatusData data = entry as StatusData;
                    if (data == null || data.IsPermanent) continue;
                    data.UpdateLifespan(-seconds);   // gives seconds back to this entry
                    touched++;
                }
                // No floor is needed here because seconds is positive. Like the spend path, it is
                // written only when an entry changed.
                if (touched > 0)
                    SideLoader.At.SetField<StatusEffect>(status, "m_remainingTime",
                        status.RemainingLifespan + seconds);
            }
            catch (Exception ex) { Plugin.Log?.LogMessage(tag + " Could not reach the status clock: " + ex.Message); }
            return touched;
        }

        /// <summary>The live status with this identifier on the character, or null.</summary>
        public static StatusEffect StatusOn(Character character, string identifier)
        {
            try
            {
                // A null manager or list, or any exception while reading, yields null instead of
                // throwing.
                var live = character.StatusEffectMngr != null ? character.StatusEffectMngr.Statuses : null;
                if (live == null) { return null; }
                // Returns the first case-insensitive match, so a later live status with the same
                // identifier is never seen.
                for (int i = 0; i < live.Count; i++)
                {
                    if (live[i] != null && string.Equals(live[i].IdentifierName, identifier,
                                                         StringComparison.OrdinalIgnoreCase))
                        return live[i];
                }
            }
            catch { }
            return null;
        }
    }
}
