using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    // Decides when a Shared Guidance boon fires, by watching the statuses on
    // each local player that carries "Shared Guidance".
    //
    // Every seat runs this, and each character is read only by its OWN owner,
    // which is where that status actually exists.

    public class SharedGuidanceDriver : MonoBehaviour
    {
        readonly List<Character> _players = new List<Character>();

        public const bool Diagnose = false;

        // character UID -> statuses seen, with their remaining time.
        static readonly Dictionary<string, Dictionary<string, float>> _seen
            = new Dictionary<string, Dictionary<string, float>>();

        // when each vanishing boon's set was last seen whole, per character.
        static readonly Dictionary<string, float> _lastSeenWhole = new Dictionary<string, float>();

        void Update()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return;

            PlayerRoster.All(_players);

            for (int i = 0; i < _players.Count; i++)
            {
                Character character = _players[i];
                if (character == null)                continue;
                if (!character.Alive)                 continue;

                // LOCAL ONLY: each client reads only itself, so no status is
                // ever observed by two clients and a boon cannot fire twice.
                if (!character.IsPhotonPlayerLocal)   continue;
                if (character.StatusEffectMngr == null) continue;

                bool hasBoon     = character.StatusEffectMngr.HasStatusEffect("Shared Guidance");
                string key       = (string)character.UID;

                // No boon: drop the seat's tracked set rather than reading it.
                if (!hasBoon)
                {
                    if (_seen.ContainsKey(key)) _seen.Remove(key);
                    continue;
                }

                // Snapshot values are remaining seconds, or -1 for permanent or unreadable
                // effects.
                Dictionary<string, float> now = Snapshot(character);

                var current = new HashSet<string>(now.Keys);

                // The first sighting only records a baseline, so statuses already present never
                // count as newly appeared.
                if (!_seen.TryGetValue(key, out var before))
                {
                    _seen[key] = now;
                    continue;
                }

                var appeared = new List<string>();
                foreach (var kvp in now)
                {
                    if (kvp.Key == "Shared Guidance") continue;

                    // Absent before: newly acquired.
                    if (!before.TryGetValue(kvp.Key, out float wasRemaining))
                    {
                        appeared.Add(kvp.Key);
                        continue;
                    }

                    // Refreshed - now has time that was not there before.
                    // -1 is "no readable time" and cannot be compared, so it
                    // is excluded on either side.
                    if (wasRemaining != -1f && kvp.Value != -1f && kvp.Value - wasRemaining > 1f)
                        appeared.Add(kvp.Key);
                }

                // One boon per seat per Update: a vanishing set first, then a
                // combination completed by a new status, then a single boon.

                // Vanishing is checked every frame even when nothing appeared, because its trigger
                // is statuses leaving.
                SharedGuidanceTrigger.Boon fire = CheckVanishing(key, current);
                if (fire == null)
                {
                    foreach (string n in appeared)
                    {
                        fire = SharedGuidanceTrigger.FindCombination(n, current);
                        if (fire != null) break;
                    }
                }
                if (fire == null)
                {
                    foreach (string n in appeared)
                    {
                        fire = SharedGuidanceTrigger.Find(n);
                        if (fire != null) break;
                    }
                }

                // Saved before the proof check, so a boon rejected for lack of proof is not
                // retried next frame.
                _seen[key] = now;

                // A boon whose consuming skill left no proof is no casting.
                if (fire != null && fire.RequiresSkillID != 0
                    && !BoonSkillWatch.ConsumeProof(character, fire.RequiresSkillID))
                {
                    continue;
                }

                if (fire != null)
                {
                    // Dropping the entry makes the next frame re-baseline, so statuses the boon
                    // itself adds are not read as new.
                    _seen.Remove(key);

                    SharedGuidanceTrigger.Fire(character, fire);
                }
            }

            Prune(cm);
        }

        // A vanishing boon fires when its whole set disappears within the
        // boon's window after it was last seen whole; a slower disappearance
        // is treated as a natural expiry.
        static SharedGuidanceTrigger.Boon CheckVanishing(string characterKey,
                                                         HashSet<string> current)
        {
            foreach (SharedGuidanceTrigger.Boon boon in SharedGuidanceTrigger.VanishBoons())
            {
                string seenKey = characterKey + "|" + SharedGuidanceTrigger.Describe(boon);

                // While the whole set is present, keep stamping it. Only a later frame where all
                // of it is gone can fire.
                if (boon.Satisfied(current))
                {
                    _lastSeenWhole[seenKey] = Time.time;
                    continue;
                }

                if (!_lastSeenWhole.TryGetValue(seenKey, out float lastWhole)) continue;
                // A partial loss keeps the stamp, so the rest can still go within the window
                // measured from the last whole sighting.
                if (!boon.AllGone(current)) continue;

                float ago = Time.time - lastWhole;
                // Removed either way, so one disappearance is judged only once.
                _lastSeenWhole.Remove(seenKey);

                if (ago > boon.VanishWindow)
                {
                    Plugin.Log?.LogMessage("[SharedGuidance] " + SharedGuidanceTrigger.Describe(boon)
                        + ": the set went away " + ago.ToString("0.00")
                        + "s after it was last whole - too slow to be a cast, treated as an expiry.");
                    continue;
                }

                return boon;
            }
            return null;
        }

        /// <summary>
        /// Identifier to remaining seconds for every status on the character, the boon itself
        /// included. Caller filters it out.
        /// </summary>
        static Dictionary<string, float> Snapshot(Character character)
        {
            var result    = new Dictionary<string, float>();
            var statuses  = character.StatusEffectMngr.Statuses;

            if (statuses == null) return result;

            for (int i = 0; i < statuses.Count; i++)
            {
                StatusEffect effect = statuses[i];
                if (effect == null || string.IsNullOrEmpty(effect.IdentifierName)) continue;

                float remaining = -1f;
                try
                {
                    if (!effect.Permanent)
                        remaining = Mathf.Max(0f, effect.RemainingLifespan);
                }
                catch { remaining = -1f; }

                // Two instances of the same status are read as one: a
                // permanent one makes it -1, otherwise the longer one wins.
                if (result.TryGetValue(effect.IdentifierName, out float held))
                {
                    remaining = (held == -1f || remaining == -1f)
                        ? -1f
                        : Mathf.Max(held, remaining);
                }

                result[effect.IdentifierName] = remaining;
            }
            return result;
        }

        static readonly List<string> _dropped = new List<string>();

        /// <summary>
        /// Drops tracked characters the manager no longer knows. _lastSeenWhole is not pruned here.
        /// </summary>
        static void Prune(CharacterManager cm)
        {
            if (_seen.Count == 0) return;

            _dropped.Clear();

            foreach (string uid in _seen.Keys)
            {
                // Collected first and removed after, since the dictionary cannot change while it
                // is being enumerated.
                if (cm.GetCharacter(uid) == null) _dropped.Add(uid);
            }
            for (int i = 0; i < _dropped.Count; i++) _seen.Remove(_dropped[i]);
        }
    }
}
