using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The "something happens when you block" behaviour for the shield variants.
    ///
    /// On a block the wearer's shield plays its sound and its own effect on the
    /// blocker, feeds its self boon, and bursts in front of the blocker: hostile
    /// characters within reach take the shield's hit and a status build-up.
    ///
    /// Only the blocker's own machine answers the block; the effects reach every
    /// client through the VFX messages.
    /// </summary>
    public static class ShieldVariantBlock
    {
        /// <summary>
        /// Burst geometry in metres: a 2m sphere centred 1m ahead of the blocker and 1m up.
        /// </summary>
        public const float Radius = 2f;
        public const float ForwardOffset = 1f;
        public const float Height = 1f;
        public const float CooldownSeconds = 0.5f;
        public const float SelfBoonCooldownSeconds = 0.5f;

        /// <summary>
        /// When the last block by each wearer fed its own boon. Kept apart from
        /// the burst's cooldown so one does not suppress the other.
        /// </summary>
        private static readonly Dictionary<string, float> _lastSelfBoon = new Dictionary<string, float>();

        /// <summary>
        /// The patch is tied to this exact parameter list of ReceiveBlock. If that signature
        /// changes, Harmony cannot bind the postfix.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ReceiveBlock",
            new Type[] { typeof(MonoBehaviour), typeof(float), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float) })]
        public static class BlockPatch
        {
            static void Postfix(Character __instance)
            {
                // Any exception is caught here so a failure in the added behaviour cannot break
                // the game's own block handling.
                try { OnBlocked(__instance); }
                catch (Exception ex) { Plugin.Log?.LogError("[Shields] A block could not be answered and was contained: " + ex); }
            }
        }

        /// <summary>
        /// Last burst time per blocker uid. It is kept apart from _lastSelfBoon.
        /// </summary>
        private static readonly Dictionary<string, float> _lastBurst = new Dictionary<string, float>();

        private static void OnBlocked(Character blocker)
        {
            if (blocker == null || !blocker.Alive || blocker.StatusEffectMngr == null) return;
            // A block resolves on the blocker's own machine; the effect is carried
            // to everyone by VFX messages.
            if (!blocker.IsPhotonPlayerLocal) return;

            var shield = WornShield(blocker);
            if (shield == null) return;

            // Sound, self-effect and boon feeding come before the burst cooldown check, so they
            // run on every block, within the boon's own cooldown.
            PlayBlockSound(blocker, shield);

            PlayBlockSelfVFX(blocker, shield);

            // A held boon is extended, and a boon that is not there is built up.
            FeedSelfBoon(blocker, shield);

            // A shield with no blast, no build-up, no damage and no impact has no burst, so no
            // cooldown is used up.
            if (string.IsNullOrEmpty(shield.BlockBlast)
                && string.IsNullOrEmpty(shield.BuildupStatus)
                && shield.BlockDamage <= 0f
                && shield.BlockImpact <= 0f) return;

            string uid;
            // If the uid cannot be read, the burst is skipped entirely.
            try { uid = blocker.UID.ToString(); } catch { return; }
            // A wearer's burst fires at most once per cooldown.
            if (_lastBurst.TryGetValue(uid, out var lastAt)
                && Time.time - lastAt < CooldownSeconds) return;
            // The time is stamped before any target is found, so a burst that hits nothing still
            // starts the cooldown.
            _lastBurst[uid] = Time.time;

            // In front of the blocker, a metre up.
            var center = blocker.transform.position + blocker.transform.forward * ForwardOffset + Vector3.up * Height;
            // Rotation from the blocker's facing, kept upright so the blast lies level.
            var groundRot = Quaternion.LookRotation(blocker.transform.forward, Vector3.up);

            if (!string.IsNullOrEmpty(shield.BlockBlast))
                CoopVFX.PlayAt(shield.BlockBlast, center, null, 6f, groundRot, 1f);

            var statusTargets = new List<string>();
            var enemyStatus = string.IsNullOrEmpty(shield.BuildupStatus)
                ? null : ResourcesPrefabManager.Instance.GetStatusEffectPrefab(shield.BuildupStatus);
            // An unknown build-up status still lets the damage burst go ahead.
            if (enemyStatus == null && !string.IsNullOrEmpty(shield.BuildupStatus))
                Plugin.Log?.LogMessage($"[Shields] '{shield.BuildupStatus}' is not a known status - {shield.Identifier} will burst but build nothing up.");

            var inRange = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(center, Radius, ref inRange);
            var enemiesInRange = new List<Character>();
            float dealt = 0f;
            foreach (var target in inRange)
            {
                if (target == null || target == blocker) continue;
                if (!target.Alive || target.IsDead) continue;
                if (!CombatTargeting.IsValidHostileTarget(blocker, target)) continue;
                enemiesInRange.Add(target);

                // Every enemy in the volume takes the hit and is built up together.
                if (Hit(blocker, target, shield, center)) dealt += shield.BlockDamage;
                // Build-up targets are collected as uid strings and sent as one message after the
                // loop.
                if (enemyStatus != null && target.StatusEffectMngr != null)
                    statusTargets.Add(target.UID.ToString());
            }

            // One message for all of them rather than one per target.
            if (enemiesInRange.Count > 0 && !string.IsNullOrEmpty(shield.EnemyVFX))
                CoopVFX.PlayOnMany(shield.EnemyVFX, enemiesInRange, null, shield.EnemyVFXSeconds, 0f, true);

            if (statusTargets.Count > 0)
                CoopVFX.BuildUpMany(statusTargets, shield.BuildupStatus, shield.BuildupAmount, blocker);

            // What the shield dealt is banked for the heal it gives when it fades.
            if (shield.ExpiryHealFraction > 0f && dealt > 0f)
            {
                // Only fraction-based shields bank damage. Example: three enemies struck for 10
                // each bank 30 on this block.
                var total = ShieldDamageLedger.Add(uid, dealt);
                Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} dealt {dealt} {shield.BlockDamageType} on this block - {total} total so far, worth {total * shield.ExpiryHealFraction:0.#} health when it fades.");
            }

            Plugin.Log?.LogMessage($"[Shields] {blocker.Name} blocked with {shield.Identifier} - caught {enemiesInRange.Count} enemy(ies) within {Radius}m{(string.IsNullOrEmpty(shield.BuildupStatus) ? "" : $" for +{shield.BuildupAmount} {shield.BuildupStatus}")}{(shield.BlockDamage > 0f || shield.BlockImpact > 0f ? $" for {shield.BlockDamage} {shield.BlockDamageType} and {shield.BlockImpact} impact" : "")}.");
        }

        /// <summary>
        /// Extends the shield's own boon when it is held and builds it up when it
        /// is not, on its own cooldown.
        /// </summary>
        private static void FeedSelfBoon(Character blocker, ShieldVariants.Shield shield)
        {
            if (string.IsNullOrEmpty(shield.SelfBoonStatus)) return;
            if (shield.SelfBoonExtendSeconds <= 0f && shield.SelfBoonBuildup <= 0f) return;

            string uid;
            try { uid = blocker.UID.ToString(); } catch { return; }
            // The boon keeps its own half-second cooldown, so rapid blocks feed it at most twice a
            // second.
            if (_lastSelfBoon.TryGetValue(uid, out var at) && Time.time - at < SelfBoonCooldownSeconds) return;
            _lastSelfBoon[uid] = Time.time;

            var tag = $"[Shields] {shield.Identifier}:";

            // The boon goes on the blocker only.
            string active = ActiveBoonForm(blocker, shield.SelfBoonStatus);
            // Any held status that LastBoonWatch.Boons maps to this boon counts as held, and the
            // held form is the one extended.
            if (active != null)
            {
                // With the boon held but no extend time, nothing happens. Build-up is never added
                // on top of a held boon.
                if (shield.SelfBoonExtendSeconds <= 0f) return;
                ShieldDuration.Grant(blocker, active, shield.SelfBoonExtendSeconds, tag, "Blocked");
                return;
            }

            if (shield.SelfBoonBuildup <= 0f) return;
            BuildUpSelfBoon(blocker, shield.SelfBoonStatus, shield.SelfBoonBuildup, tag);
        }

        /// <summary>The held status that counts as the given boon, or null.</summary>
        private static string ActiveBoonForm(Character wearer, string canonicalBoon)
        {
            try
            {
                var held = wearer.StatusEffectMngr != null ? wearer.StatusEffectMngr.Statuses : null;
                if (held == null) return null;
                for (int i = 0; i < held.Count; i++)
                {
                    var status = held[i];
                    if (status == null || string.IsNullOrEmpty(status.IdentifierName)) continue;
                    if (LastBoonWatch.Boons.TryGetValue(status.IdentifierName, out var which)
                        && string.Equals(which, canonicalBoon, StringComparison.OrdinalIgnoreCase))
                        return status.IdentifierName;
                }
            }
            catch { }
            return null;
        }

        private static void BuildUpSelfBoon(Character wearer, string identifier, float amount, string tag)
        {
            try
            {
                var prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
                if (prefab == null)
                {
                    Plugin.Log?.LogMessage($"{tag} '{identifier}' is not a known status - nothing was built up.");
                    return;
                }
                // Build-up goes on the wearer, who is also the source.
                wearer.StatusEffectMngr.AddStatusEffectBuildUp(prefab, amount, wearer);
                Plugin.Log?.LogMessage($"{tag} Blocked without {identifier} up - {amount} build-up added toward it.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"{tag} Could not build up {identifier} on {wearer.Name}: {ex.Message}");
            }
        }

        // -------------------------------------------------------------- vfx --

        /// <summary>
        /// The shield's own effect, played on the blocker through CoopVFX so
        /// every client sees it.
        /// </summary>
        private static void PlayBlockSelfVFX(Character blocker, ShieldVariants.Shield shield)
        {
            if (string.IsNullOrEmpty(shield.BlockSelfVFX)) return;
            try
            {
                CoopVFX.PlayOn(shield.BlockSelfVFX, blocker, null, shield.BlockSelfVFXSeconds, 0f, true);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[Shields] {shield.Identifier}: '{shield.BlockSelfVFX}' would not play on {blocker.Name}: {ex.Message}");
            }
        }

        /// <summary>One of the shield's block sounds, picked at random, played
        /// at the blocker.</summary>
        private static void PlayBlockSound(Character blocker, ShieldVariants.Shield shield)
        {
            if (shield.BlockSounds == null || shield.BlockSounds.Length == 0) return;
            // Random.Range with int arguments excludes the upper bound, so the pick stays in
            // range.
            var pick = shield.BlockSounds[UnityEngine.Random.Range(0, shield.BlockSounds.Length)];
            if (string.IsNullOrEmpty(pick)) return;
            try { CoopVFX.PlaySoundAt(pick, blocker.CenterPosition); }
            catch (Exception ex) { Plugin.Log?.LogMessage($"[Shields] {shield.Identifier}: '{pick}' would not play: {ex.Message}"); }
        }

        // ------------------------------------------------------------ hits --

        private static bool Hit(Character blocker, Character target, ShieldVariants.Shield shield, Vector3 from)
        {
            // Returns false with no hit sent when there is neither damage nor impact to deal.
            if (shield.BlockDamage <= 0f && shield.BlockImpact <= 0f) return false;
            try
            {
                var list = new DamageList(shield.BlockDamageType, shield.BlockDamage);
                var dir = (target.CenterPosition - from).normalized;
                if (dir == Vector3.zero) dir = blocker.transform.forward;
                // The shield's impact goes in as the hit's knockback.
                target.ReceiveHit(null, list, dir, target.CenterPosition, 45f, 1f, blocker, shield.BlockImpact);
                // True only when real damage was sent. This is what the ledger banks.
                return shield.BlockDamage > 0f;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[Shields] {shield.Identifier} could not hit {target.Name}: {ex.Message}");
                return false;
            }
        }

        private static ShieldVariants.Shield WornShield(Character character)
        {
            foreach (var shield in ShieldVariants.All)
            {
                // Unlike the ticker, this takes the first worn shield of any kind. A status-only
                // shield still answers blocks.
                if (shield == null || string.IsNullOrEmpty(shield.Identifier)) continue;
                if (character.StatusEffectMngr.HasStatusEffect(shield.Identifier)) return shield;
            }
            return null;
        }
    }
}
