/*
 * Runs the non-damage side of shield statuses on a quarter-second poll, for each player character
 * this machine owns. Each poll compares the tracked shield with the one now worn. On arrival it
 * records the shield, opens a damage tally in ShieldDamageLedger for fraction-based shields,
 * schedules the first pulse and attaches the aura. While the same shield stays, Pulse strikes
 * hostiles whenever a pulse is due, and when it is gone or swapped, Expire heals the wearer and
 * nearby allies. The block handler fills the ledger through Add between start and expiry.
 */
using System;
using System.Collections.Generic;
using Champions_of_Elatt.Quests;
using HarmonyLib;
using UnityEngine;


namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Does the things a shield type does besides reduce damage:
    ///   - a periodic PULSE of damage around the wearer;
    ///   - EXPIRY health handed to the wearer and nearby allies when it fades; and
    ///   - AURA layers attached to the wearer while the shield is worn.
    ///
    /// Polls the player characters every quarter second; only the machine that
    /// owns a character runs its shield.
    /// </summary>
    public class ShieldTicker : MonoBehaviour
    {
        /// <summary>
        /// Poll interval: at 0.25 seconds the shields are checked at most four times a second, so
        /// pulse timing is rounded up to whole polls.
        /// </summary>
        private const float PollSeconds = 0.25f;

        /// <summary>
        /// The time at which each wearer's next pulse is due, keyed by player uid; an entry exists
        /// only while a pulsing shield is tracked.
        /// </summary>
        private static readonly Dictionary<string, float> _nextPulse = new Dictionary<string, float>();
        /// <summary>
        /// The identifier of the shield each player was last seen wearing; comparing it with the
        /// current one detects arrival, swap and removal.
        /// </summary>
        private static readonly Dictionary<string, string> _worn = new Dictionary<string, string>();
        /// <summary>
        /// When the tracked shield was first seen, used only to log how long it lasted.
        /// </summary>
        private static readonly Dictionary<string, float> _startedAt = new Dictionary<string, float>();
        /// <summary>
        /// Per-instance throttle time; it starts at zero, so the first Update polls at once.
        /// </summary>
        private float _nextPoll;

        private void Update()
        {
            // Skips frames until the interval has passed and then schedules the next poll a full
            // interval from now.
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + PollSeconds;
            // The poll runs through CoopGate.Guard under the "ShieldTicker" label rather than
            // being called directly.
            CoopGate.Guard("ShieldTicker", Poll);
        }

        private static void Poll()
        {
            // Without a character manager there is nothing to poll this round.
            var cm = CharacterManager.Instance;
            if (cm == null) return;

            foreach (var uid in cm.PlayerCharacters.Values)
            {
                var ch = cm.GetCharacter(uid);
                // A missing character or one without a status manager is skipped without touching
                // its tracked entries, so its shield is neither expired nor restarted this poll.
                if (ch == null || ch.StatusEffectMngr == null) continue;
                // Whoever runs the shield decides the pulse and the value out of it.
                if (!ch.IsPhotonPlayerLocal) continue;

                // Returns the first matching shield in ShieldVariants.All order, so if two tracked
                // shields are worn, the earlier one wins.
                var worn = WornPulsingShield(ch);
                var current = worn != null ? worn.Identifier : null;
                _worn.TryGetValue(uid, out var previous);

                // The previous shield ends when it differs from the current one, including when
                // nothing is worn now. A swap from shield A to shield B in one poll expires A here
                // and then starts B below.
                if (previous != null && !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase))
                {
                    // The shield that was followed is gone or replaced: spend it.
                    if (_startedAt.TryGetValue(uid, out var startedAt))
                    {
                        // The duration is measured in poll steps, so it can overshoot by up to a
                        // quarter second.
                        Plugin.Log?.LogMessage($"[Shields] {previous} lasted {(Time.time - startedAt):0.#}s on {ch.Name}.");
                        _startedAt.Remove(uid);
                    }
                    // Expire receives null if the identifier no longer matches a shield, and then
                    // does nothing.
                    Expire(ch, ShieldVariants.Find(previous));
                    // Clears any pending pulse so a replacing shield does not inherit the old
                    // schedule.
                    _nextPulse.Remove(uid);
                }

                if (current == null)
                {
                    // Dropping the entry means a later shield is treated as newly arrived.
                    _worn.Remove(uid);
                    continue;
                }

                // Start branch: a new or changed shield is set up here and never pulses on the
                // poll it appears.
                if (previous == null || !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase))
                {
                    _worn[uid] = current;
                    _startedAt[uid] = Time.time;
                    // Only fraction-based shields open a tally, which resets any leftover total
                    // for this uid to zero.
                    if (worn.ExpiryHealFraction > 0f) ShieldDamageLedger.Start(uid);
                    // First pulse comes a full interval after the shield appears,
                    // not on appearing.
                    if (worn.PulseSeconds > 0f) _nextPulse[uid] = Time.time + worn.PulseSeconds;
                    // The aura goes on once, when the shield arrives.
                    if (worn.AuraAttached && !string.IsNullOrEmpty(worn.AuraVFX))
                    {
                        // The tint stays null when no hex is given, and the aura's lifetime is the
                        // template Lifespan, not the status's real remaining time.
                        CoopVFX.AttachEndlessTo(worn.AuraVFX, ch, 1f, worn.AuraHeight,
                            string.IsNullOrEmpty(worn.AuraHex) ? (Color?)null : ItemVisualCleanup.Hex(worn.AuraHex),
                            worn.Lifespan, worn.AuraOpacity);
                        Plugin.Log?.LogMessage($"[Shields] {current}: attached '{worn.AuraVFX}' to {ch.Name} for {worn.Lifespan}s at {worn.AuraOpacity * 100f}%, {worn.AuraHeight}m up.");
                    }
                    // Logs the template lifespan beside the status as the game holds it, so the
                    // two can be compared.
                    Plugin.Log?.LogMessage($"[Shields] {current} started on {ch.Name} - pulsing every {worn.PulseSeconds}s. Template says {worn.Lifespan}s; the game says {Describe(ch, current)}.");
                }
                else if (worn.PulseSeconds > 0f
                    && _nextPulse.TryGetValue(uid, out var due)
                    && Time.time >= due)
                {
                    // The next due time counts from now, not from the old due time. With
                    // PulseSeconds 1.1 and 0.25-second polls, pulses land about 1.25 seconds
                    // apart.
                    _nextPulse[uid] = Time.time + worn.PulseSeconds;
                    Pulse(ch, worn);
                }
            }
        }

        // ------------------------------------------------------------ pulse --

        private static void Pulse(Character wearer, ShieldVariants.Shield shield)
        {
            // The pulse effect on the wearer lasts as long as one pulse interval.
            if (!string.IsNullOrEmpty(shield.PulseVFX))
                CoopVFX.PlayOn(shield.PulseVFX, wearer, null, shield.PulseSeconds, 0f, false);

            var inRange = new List<Character>();
            // FindCharactersInRange fills the list through ref, and the list includes the wearer
            // and allies, who are filtered out below.
            CharacterManager.Instance.FindCharactersInRange(wearer.CenterPosition, shield.PulseRadius, ref inRange);

            var struck = new List<Character>();
            foreach (var target in inRange)
            {
                if (target == null || target == wearer) continue;
                if (!target.Alive || target.IsDead) continue;
                if (!CombatTargeting.IsValidHostileTarget(wearer, target)) continue;
                // A hit that throws is logged and skipped, so the remaining targets are still
                // struck and the failed one is left out of struck.
                try
                {
                    var list = new DamageList(shield.PulseDamageType, shield.PulseDamage);
                    var dir = (target.CenterPosition - wearer.CenterPosition).normalized;
                    // A target at the wearer's exact centre yields a zero direction after
                    // normalising, so the wearer's facing is used instead.
                    if (dir == Vector3.zero) dir = wearer.transform.forward;
                    // The last argument is zero here, where the block burst passes its impact
                    // value.
                    target.ReceiveHit(null, list, dir, target.CenterPosition, 45f, 1f, wearer, 0f);
                    struck.Add(target);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} could not rot {target.Name}: {ex.Message}");
                }
            }

            // One effect message for everyone struck.
            if (struck.Count > 0 && !string.IsNullOrEmpty(shield.PulseEnemyVFX))
                CoopVFX.PlayOnMany(shield.PulseEnemyVFX, struck, null, shield.PulseEnemyVFXSeconds, 0f, true);

            // The nearby count includes the wearer and non-hostiles, so it can exceed the number
            // struck.
            Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} pulsed - {struck.Count} of {inRange.Count} nearby took {shield.PulseDamage} {shield.PulseDamageType} within {shield.PulseRadius}m.");
        }

        // ----------------------------------------------------------- expiry --

        private static void Expire(Character wearer, ShieldVariants.Shield shield)
        {
            // A null shield comes from a failed Find on the stored identifier.
            if (wearer == null || shield == null) return;
            var value = shield.ExpiryHeal;

            // A fraction-based shield gives back a share of what it dealt over
            // its life instead of a fixed amount.
            if (shield.ExpiryHealFraction > 0f)
            {
                string uidKey;
                // If the UID cannot be read, the key is null, Take returns 0 and the shield gives
                // nothing back.
                try { uidKey = wearer.UID.ToString(); } catch { uidKey = null; }
                var dealt = ShieldDamageLedger.Take(uidKey);
                // This replaces the fixed ExpiryHeal. For example, 40 damage dealt with a fraction
                // of 0.25 gives back 10 health.
                value = dealt * shield.ExpiryHealFraction;
                Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} dealt {dealt} over its life - giving back {value:0.#} health.");
            }

            // With nothing to give, neither the expiry effect nor the sound plays.
            if (value <= 0f)
            {
                Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} faded on {wearer.Name} with nothing to give back.");
                return;
            }

            if (!string.IsNullOrEmpty(shield.ExpiryVFX))
                CoopVFX.PlayOn(shield.ExpiryVFX, wearer, null, 6f, 0f, false);

            PlayExpiryAudio(wearer, shield);

            // The wearer and every living ally in range share the heal, sent once.
            var inRange = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(wearer.CenterPosition, shield.ExpiryRadius, ref inRange);

            // The wearer is added without the range or alive checks that allies must pass.
            var recipients = new List<Character> { wearer };
            foreach (var ally in inRange)
                if (ally != null && ally != wearer && ally.Alive && wearer.IsAlly(ally))
                    recipients.Add(ally);

            // All recipients go in one call, each receiving the same value rather than a split.
            CoopVFX.AffectHealthMany(recipients, value);
            Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} faded on {wearer.Name} - restored {value:0.#} health to {recipients.Count} character(s).");
        }

        /// <summary>Plays one of the shield's expiry sounds, picked at random,
        /// on the wearer.</summary>
        private static void PlayExpiryAudio(Character wearer, ShieldVariants.Shield shield)
        {
            // A missing or empty sound list means silence, as does an empty entry picked below.
            if (wearer == null || shield.ExpiryAudio == null || shield.ExpiryAudio.Length == 0) return;
            // The integer form of Random.Range excludes its upper bound, so any index from 0 to
            // Length-1 can come up.
            var pick = shield.ExpiryAudio[UnityEngine.Random.Range(0, shield.ExpiryAudio.Length)];
            if (string.IsNullOrEmpty(pick)) return;
            try { CoopVFX.PlayBundleAudioOn(pick, wearer, 1f, null); }
            catch (Exception ex) { Plugin.Log?.LogMessage($"[Shields] {shield.Identifier}: '{pick}' would not play: {ex.Message}"); }
        }

        /// <summary>An extra aura per shield, each its own prefab, its own tint, its own
        /// height and when it lands. Zero-delay layers go on now; the rest wait
        /// for their delay.</summary>
        private static void AttachLayers(Character wearer, ShieldVariants.Shield shield)
        {
            if (shield.ExtraAuras == null) return;
            foreach (var layer in shield.ExtraAuras)
            {
                if (layer == null || string.IsNullOrEmpty(layer.VFX)) continue;
                Color? tint = null;
                if (!string.IsNullOrEmpty(layer.Hex)) tint = ItemVisualCleanup.Hex(layer.Hex);

                if (layer.Delay <= 0f)
                {
                    Plugin.Log?.LogMessage($"[Shields] {shield.Identifier}: layer '{layer.VFX}' tint {layer.Hex ?? "none"} at {layer.Opacity * 100f}% for {shield.Lifespan}s.");
                    CoopVFX.AttachEndlessTo(layer.VFX, wearer, 1f, layer.Height, tint, shield.Lifespan, layer.Opacity);
                }
                else
                {
                    QuestDirector.Run(AttachLater(wearer, layer, tint, shield.Lifespan));
                }
            }
        }

        private static System.Collections.IEnumerator AttachLater(Character wearer, ShieldVariants.Layer layer,
            Color? tint, float lifetime)
        {
            yield return new UnityEngine.WaitForSeconds(layer.Delay);
            if (wearer == null || !wearer.Alive) yield break;
            Plugin.Log?.LogMessage($"[Shields] layer '{layer.VFX}' tint {layer.Hex ?? "none"} at {layer.Opacity * 100f}%, {layer.Delay}s late, for {Mathf.Max(0.1f, lifetime - layer.Delay):0.#}s.");
            CoopVFX.AttachEndlessTo(layer.VFX, wearer, 1f, layer.Height, tint,
                Mathf.Max(0.1f, lifetime - layer.Delay), layer.Opacity);
        }

        // --------------------------------------------------------- helpers --

        private static string Describe(Character character, string identifier)
        {
            // Builds a log-only description of the live status and turns any exception into text,
            // so logging the start cannot throw.
            try
            {
                var list = character.StatusEffectMngr.Statuses;
                if (list == null) return "no status list";
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    if (s == null) continue;
                    // Identifiers are matched case-insensitively, the same way Poll compares them.
                    if (string.Equals(s.IdentifierName, identifier, StringComparison.OrdinalIgnoreCase))
                        return $"start {s.StartLifespan:0.#}s, remaining {s.RemainingLifespan:0.#}s, permanent {s.Permanent}, stacks {s.StackCount}";
                }
                return "not found in the status list";
            }
            catch (Exception ex) { return "unreadable (" + ex.Message + ")"; }
        }

        private static ShieldVariants.Shield WornPulsingShield(Character character)
        {
            foreach (var shield in ShieldVariants.All)
            {
                if (shield == null) continue;
                // Shields with no pulse, no expiry heal and no extra auras are pure damage
                // reducers, so they are ignored and never tracked.
                if (shield.PulseSeconds <= 0f && shield.ExpiryHeal <= 0f
                    && shield.ExpiryHealFraction <= 0f
                    && (shield.ExtraAuras == null || shield.ExtraAuras.Length == 0)) continue;
                if (character.StatusEffectMngr.HasStatusEffect(shield.Identifier)) return shield;
            }
            return null;
        }
    }

    /// <summary>
    /// Damage each wearer's shield has dealt on blocks while it has been worn,
    /// keyed by the wearer's uid and spent when the shield fades.
    /// </summary>
    public static class ShieldDamageLedger
    {
        /// <summary>
        /// Damage total per wearer uid; an entry lives from Start, or the first Add, until Take
        /// removes it.
        /// </summary>
        private static readonly Dictionary<string, float> _dealt = new Dictionary<string, float>();

        public static void Start(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            // Start overwrites any earlier total, so a new shield never inherits an old tally.
            _dealt[uid] = 0f;
        }

        public static float Add(string uid, float amount)
        {
            // Empty keys and non-positive amounts are ignored and report 0 rather than the current
            // total.
            if (string.IsNullOrEmpty(uid) || amount <= 0f) return 0f;
            // A uid without Start begins from 0. Adding 12 and then 8 leaves a total of 20.
            _dealt.TryGetValue(uid, out float total); total += amount;
            _dealt[uid] = total;
            return total;
        }

        public static float Take(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return 0f;
            if (!_dealt.TryGetValue(uid, out float v)) return 0f;
            // Take consumes the total, so a second Take for the same uid returns 0.
            _dealt.Remove(uid);
            return v;
        }
    }
}
