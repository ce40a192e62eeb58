using System;
using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The Revitalize spell's visuals and cleanse: a timed VFX sequence on the caster (and on
    /// allies in radius), the runic heal marker that halves debuffs on the caster and nearby
    /// allies, and the repeating aura while the buff lasts.
    /// </summary>
    public class RevitalizeVFXEffect : Effect
    {
        /// <summary>One step of the cast sequence.</summary>
        public class Entry
        {
            public string Name;
            public float Delay;
            public Scope Scope;
            public float Lifetime;
            public float Height;
            public bool Randomize;
            public Color? FixedTint;

            public Entry(string name, float delay, Scope scope = Scope.Caster, float lifetime = 3f,
                float height = 0f, bool randomize = false, Color? fixedTint = null)
            {
                Name = name;
                Delay = delay;
                this.Scope = scope;
                Lifetime = lifetime;
                Height = height;
                Randomize = randomize;
                FixedTint = fixedTint;
            }
        }

        /// <summary>Where an entry plays: on the caster, or on each ally in the cleanse radius.</summary>
        public enum Scope
        {
            Caster = 0,
            AlliesInRadius = 1,
        }

        private const float CenterMassHeight = 1f;

        /// <summary>
        /// Heal marker, debuff halving and aura start all wait this long after cast; it matches the
        /// 2.5 s entries in Sequence so they land together.
        /// </summary>
        public const float HealBeatDelay = 2.5f;
        public const string AuraVFX = "VFXCageBossMultiStrikeWind";
        /// <summary>
        /// With a 30 s buff this gives about 20 aura ticks (30 / 1.5).
        /// </summary>
        public const float AuraRepeatSeconds = 1.5f;
        /// <summary>
        /// Lifetime is twice the repeat interval, so consecutive aura plays overlap and the circle
        /// never gaps.
        /// </summary>
        public const float AuraLifetime = 3f;
        public const float AuraHeight = 0f;

        /// <summary>When true, every aura tick is logged.</summary>
        public static bool AuraDiagnostic = false;

        /// <summary>The cast sequence, played on the originating client.</summary>
        public static readonly Entry[] Sequence =
        {
            new Entry("UnerringReadTriggerVFX", 0f, Scope.Caster, 3f, 0f),
            new Entry("VFXForceBubble", 2.4f, Scope.Caster, 3f, 0f),
            new Entry("DrumHealBlast", 2.5f, Scope.Caster, 3f, 1f),
            new Entry("ChimesHealBlast", 2.5f, Scope.Caster, 3f, 1f),
            new Entry("ChimesReverbBlastSmall", 2.5f, Scope.Caster, 3f, 1f),
            new Entry("VFXForceRaise", 2.5f, Scope.AlliesInRadius, 3f, 0f),
        };

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null) return;

            // Non-origin clients still run the debuff halving so every client applies it to its
            // characters; only visuals are limited to the origin, which broadcasts them.
            bool origin = RelaySource.IsOrigin(caster);
            // Static, so a second overlapping cast resets the timestamps in the play log for both.
            _castStart = Time.time;

            Plugin.Log?.LogMessage("[Revitalize DIAG] Cast started (origin=" + origin + ").");

            // The heal beat runs on every client; only the origin plays the heal marker and aura.
            StartCoroutine(PlayRunicHealSequence(caster, origin));

            if (origin)
                StartCoroutine(PlaySequence(caster));
        }

        /// <summary>Time of the last cast start, for the play log.</summary>
        private static float _castStart;

        private static void LogPlay(string name, Character target)
        {
            string who = target != null ? target.Name : "?";
            Plugin.Log?.LogMessage($"[Revitalize DIAG] {name} on {who} "
                + $"at t={(Time.time - _castStart).ToString("0.00")}s");
        }

        /// <summary>
        /// After HealBeatDelay: on the caster and on allies within 15 m, the origin plays
        /// "VFX_RunicHeal" at the cast tint, and every client halves their debuffs. The origin
        /// then starts the aura for the same characters.
        /// </summary>
        private System.Collections.IEnumerator PlayRunicHealSequence(Character caster, bool origin)
        {
            yield return new WaitForSeconds(RevitalizeVFXEffect.HealBeatDelay);
            // The caster may be destroyed during the wait; then nothing is halved or played.
            if (caster == null) yield break;
            // A set, so a character found twice is halved once; the caster is always included.
            HashSet<Character> visited = new HashSet<Character>();
            visited.Add(caster);
            foreach (Character ally in GetAlliesInRadius(caster, RevitalizeSkill.Radius))
                if (ally != null) visited.Add(ally);
            foreach (Character target in visited)
            {
                if (origin)
                    PlayRunicHeal(target, HealingPalette.CastTint(caster));
                RevitalizeDebuffs.Halve(target);
            }

            if (origin)
                StartCoroutine(AuraRoutine(caster, new List<Character>(visited)));
        }

        /// <summary>
        /// The Revitalize aura: every AuraRepeatSeconds, for the buff's duration, the wind-circle
        /// VFX plays on the characters reached by the cast, tinted with the cast tint. A local
        /// player is only included while their own Revitalize is active. The loop ends early once
        /// none of them remain.
        /// </summary>
        private static IEnumerator AuraRoutine(Character caster, List<Character> wearers)
        {
            Color tint = HealingPalette.CastTint(caster);
            float until = Time.time + RevitalizeStatusEffect.BuffDuration;
            while (Time.time < until)
            {
                List<Character> visible = new List<Character>();
                int active = 0;
                foreach (Character w in wearers)
                {
                    if (w == null) continue;
                    active++;
                    bool local;
                    // Reading IsPhotonPlayerLocal can throw; such characters are treated as not
                    // local and keep the aura.
                    try { local = w.IsPhotonPlayerLocal; } catch { local = false; }
                    // A local player whose Revitalize has ended or been removed stops showing the
                    // aura; remote wearers are shown for the full duration.
                    if (local && ShieldDuration.StatusOn(w, "Revitalize") == null)
                        continue;
                    visible.Add(w);
                }
                // Ends early only when every wearer is destroyed, not merely when none are
                // visible.
                if (active == 0) yield break;
                if (visible.Count > 0)
                    CoopVFX.PlayOnMany(
                        RevitalizeVFXEffect.AuraVFX,
                        visible,
                        tint,
                        RevitalizeVFXEffect.AuraLifetime,
                        RevitalizeVFXEffect.AuraHeight,
                        true);
                if (RevitalizeVFXEffect.AuraDiagnostic)
                    Plugin.Log?.LogMessage("[Revitalize] Aura tick: " + visible.Count
                        + " of " + active + " wearing, "
                        + (until - Time.time).ToString("0.0") + "s left.");
                yield return new WaitForSeconds(RevitalizeVFXEffect.AuraRepeatSeconds);
            }
        }

        /// <summary>"VFX_RunicHeal" at the given tint, played through CoopVFX.PlayOn.</summary>
        private static void PlayRunicHeal(Character target, Color tint)
        {
            if (target == null) return;
            LogPlay("VFX_RunicHeal", target);
            CoopVFX.PlayOn("VFX_RunicHeal", target, tint, 6f, 0f, false);
        }

        /// <summary>Allies of the caster within the radius, excluding the caster and summons.</summary>
        private static List<Character> GetAlliesInRadius(Character caster, float radius)
        {
            List<Character> allies = new List<Character>();
            List<Character> inRange = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, radius, ref inRange);

            foreach (Character c in inRange)
            {
                // The caster is excluded here because callers add or handle it separately.
                if (c == null || c == caster) continue;
                if (SpiritualWeaponManager.IsSummon(c)) continue;
                if (!c.IsAlly(caster)) continue;
                allies.Add(c);
            }
            return allies;
        }

        // Plays the Sequence entries in delay order.
        private static IEnumerator PlaySequence(Character caster)
        {
            List<Entry> entries = new List<Entry>(Sequence);
            // Sort is not stable, so entries with equal Delay may play in any order among
            // themselves.
            entries.Sort((a, b) => a.Delay.CompareTo(b.Delay));

            float elapsed = 0f;
            foreach (Entry entry in entries)
            {
                // Waits only by the gap to the next delay; entries at 0 s to 2.4 s to 2.5 s wait
                // 2.4 s then 0.1 s.
                if (entry.Delay > elapsed)
                {
                    yield return new WaitForSeconds(entry.Delay - elapsed);
                    elapsed = entry.Delay;
                }
                // Checked after each wait, since the caster can be destroyed mid-sequence.
                if (caster == null) yield break;
                PlayEntry(entry, caster);
            }
        }

        private static void PlayEntry(Entry entry, Character caster)
        {
            // A fixed tint overrides the cast tint for that entry only.
            Color tint = entry.FixedTint ?? HealingPalette.CastTint(caster);

            if (entry.Scope == Scope.Caster)
            {
                Vector3 pos = caster.transform.position;
                pos.y += entry.Height;
                LogPlay(entry.Name, caster);
                VFXPlayer.Play(
                    entry.Name,
                    pos,
                    caster,
                    entry.Lifetime,
                    tint);
                // Origin plays locally and broadcasts so other clients see the same VFX.
                RevitalizeNetwork.BroadcastVFXOnCharacter(
                    entry.Name, caster, tint, entry.Lifetime, entry.Height);
                return;
            }

            // Scope.AlliesInRadius: played once per ally within 15 m, then broadcast by UID.
            List<Character> allies = GetAlliesInRadius(caster, RevitalizeSkill.Radius);
            // No allies means nothing plays and nothing is broadcast.
            if (allies.Count == 0) return;
            string[] uids = new string[allies.Count];
            for (int i = 0; i < allies.Count; i++)
            {
                Vector3 pos = allies[i].transform.position;
                pos.y += entry.Height;
                LogPlay(entry.Name, allies[i]);
                VFXPlayer.Play(
                    entry.Name,
                    pos,
                    allies[i],
                    entry.Lifetime,
                    tint);
                // Remote clients resolve allies by UID, so the array order matches the local play
                // order.
                uids[i] = allies[i].UID.ToString();
            }
            RevitalizeNetwork.BroadcastVFXOnAllies(
                entry.Name, uids, tint, entry.Lifetime, entry.Height);
        }

    }
}
