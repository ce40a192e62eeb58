/*
 * Holds a set of characters in place until Release. Each held character has its AI speed modifier
 * set to zero and its movement stopped, and it gets the 'Held by the Rite' status if it lacks it.
 * Once anchored, it is teleported back whenever it drifts beyond AnchorTolerance. Add registers a
 * character and applies the hold once; Refresh, called on a timer, reapplies the hold, re-adds the
 * status after it lapses and drops dead characters. The static collections are filled as
 * characters are added and confirmed, and Release clears them all together. AddUnanchored skips
 * the first anchor so that ReAnchor can fix one later.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine.UI;
using System.Xml.Serialization;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using ParadoxNotion;
using Champions_of_Elatt.NPCs;

namespace Champions_of_Elatt.Quests
{
    public static class ConfluxStasis
    {
        /// <summary>
        /// Set by the first Add and cleared only by Release; it stays true even after Refresh has
        /// dropped every held character.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Kept in add order; the Contains checks in Add and AddUnanchored keep out duplicates.
        /// </summary>
        private static readonly List<Character> _held = new List<Character>();
        private static readonly Dictionary<Character, Vector3> _anchors = new Dictionary<Character, Vector3>();
        /// <summary>
        /// For these characters the NavMeshAgent's speed is also forced to zero, on top of the AI
        /// speed modifier.
        /// </summary>
        private static readonly HashSet<Character> _pinAgent = new HashSet<Character>();
        /// <summary>
        /// The agent speed read before pinning, which Release restores.
        /// </summary>
        private static readonly Dictionary<Character, float> _agentSpeeds = new Dictionary<Character, float>();
        /// <summary>
        /// Characters whose first confirmed hold records no anchor; ReAnchor removes them from this
        /// set.
        /// </summary>
        private static readonly HashSet<Character> _deferAnchor = new HashSet<Character>();
        /// <summary>
        /// Characters for which both the AI stop and the status succeeded at least once; the anchor
        /// is taken and logged on that first success only.
        /// </summary>
        private static readonly HashSet<Character> _confirmed = new HashSet<Character>();

        public const float Lifespan = 2f;
        public const float RefreshSeconds = 0.2f;
        /// <summary>
        /// Read by the status effect: movement as a modifier, attack speed as a flat amount.
        /// </summary>
        public const float MovementSpeed = -100f;
        public const float AttackSpeed = -10f;
        /// <summary>
        /// Serves both as the drift allowed before HoldPosition pulls a character back and as the
        /// move ReAnchor accepts quietly; it is compared squared (0.1225) against sqrMagnitude.
        /// </summary>
        public const float AnchorTolerance = 0.35f;

        public static void Add(Character character)
        {
            Add(character, pinAgent: false);
        }

        public static void AddUnanchored(Character character, bool pinAgent)
        {
            if (character == null) return;
            // An already held character returns before _deferAnchor is touched, so an anchor taken
            // earlier stays in force.
            if (_held.Contains(character)) return;
            // The character has to be marked before Add, because Add's ApplyTo can confirm the
            // hold and take the anchor at once.
            _deferAnchor.Add(character);
            Add(character, pinAgent);
        }

        public static void Add(Character character, bool pinAgent)
        {
            if (character == null) return;
            if (_held.Contains(character)) return;
            _held.Add(character);
            if (pinAgent) _pinAgent.Add(character);
            Active = true;
            ApplyTo(character);
        }

        public static void Release()
        {
            if (!Active) return;
            Active = false;
            // Characters that Refresh already dropped as dead get none of this handling.
            foreach (Character ch in _held)
            {
                if (ch == null) continue;
                try
                {
                    CharacterAI ai = ch.GetComponent<CharacterAI>();
                    if (ai == null) continue;
                    // Sets the modifier to 1 rather than to a value saved before the hold.
                    ai.SpeedModif = 1f;
                    UnityEngine.AI.NavMeshAgent agent = ai.NavMeshAgent;
                    // Only characters whose agent speed was recorded get it back.
                    if (agent != null && _agentSpeeds.TryGetValue(ch, out float was)) agent.speed = was;
                }
                catch { }

                // Hand the NPC back to her own routine: the hold stopped her AI, and
                // nothing else lifts the suppression of her wandering.
                try
                {
                    WanderingNpcCombat motion = ch.GetComponent<WanderingNpcCombat>();
                    if (motion != null) motion.Suppressed = false;
                }
                catch { }
            }
            Plugin.Log?.LogMessage(
                $"[Stasis] Released - {_held.Count} character(s) free ({_confirmed.Count} were confirmed held).");
            // Because every collection is cleared, a character added after Release is pinned,
            // confirmed and anchored afresh.
            _held.Clear();
            _confirmed.Clear();
            _anchors.Clear();
            _deferAnchor.Clear();
            _agentSpeeds.Clear();
            _pinAgent.Clear();
        }

        internal static void Refresh()
        {
            if (!Active) return;
            // Walking backwards lets RemoveAt drop an entry without skipping the one after it.
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                Character ch = _held[i];
                if (ch == null || ch.IsDead)
                {
                    _held.RemoveAt(i);
                    continue;
                }
                ApplyTo(ch);
            }
        }

        private static void ApplyTo(Character character)
        {
            // Confirmation needs both this AI step and the status step; if either fails, the
            // character stays unconfirmed and is retried on the next Refresh.
            bool aiOk = false;
            try
            {
                CharacterAI ai = character.GetComponent<CharacterAI>();
                if (ai != null)
                {
                    ai.SpeedModif = 0f;
                    ai.StopMovement();
                    aiOk = true;
                    if (_pinAgent.Contains(character))
                    {
                        UnityEngine.AI.NavMeshAgent agent = ai.NavMeshAgent;
                        if (agent != null)
                        {
                            // The speed is recorded once, and only when it is positive. The agent
                            // is zeroed only when a speed is stored, so an agent that reads 0 is
                            // left alone and tried again on each refresh.
                            if (!_agentSpeeds.ContainsKey(character) && agent.speed > 0f)
                                _agentSpeeds[character] = agent.speed;
                            if (_agentSpeeds.ContainsKey(character)) agent.speed = 0f;
                        }
                    }
                }
            }
            catch { }

            bool statusOk = false;
            StatusEffectManager sem = character.StatusEffectMngr;
            if (sem != null)
            {
                try
                {
                    // The check avoids adding the status twice; after the status lapses (Lifespan
                    // 2 s), the next refresh adds it again.
                    if (!sem.HasStatusEffect(ConfluxStasisStatusEffect.Identifier))
                        sem.AddStatusEffect(ConfluxStasisStatusEffect.Identifier);
                    statusOk = true;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage($"[Stasis] Could not hold '{character.Name}': {ex.Message}");
                }
            }

            // _confirmed.Add returns false when the character is already present, so this block
            // runs once per character per hold.
            if (aiOk && statusOk && _confirmed.Add(character))
            {
                if (!_deferAnchor.Contains(character))
                    _anchors[character] = character.transform.position;
                Plugin.Log?.LogMessage(
                    $"[Stasis] '{character.Name}' is held (agent {(_pinAgent.Contains(character) ? (_agentSpeeds.ContainsKey(character) ? $"pinned, was {_agentSpeeds[character]:0.##}" : "NOT pinned yet - no speed read") : "untouched")}).");
            }

            // Runs on every apply, confirmed or not; a character with no anchor is left where it
            // is.
            HoldPosition(character);
        }

        /// <summary>
        /// Ends deferral and makes the current position the anchor. A move within tolerance is
        /// updated silently; a larger move, or a first anchor, is logged, and a first anchor logs
        /// 'was' as the zero vector.
        /// </summary>
        public static void ReAnchor(Character character)
        {
            if (character == null) return;
            if (!_held.Contains(character)) return;
            _deferAnchor.Remove(character);
            Vector3 now = character.transform.position;
            if (_anchors.TryGetValue(character, out Vector3 was))
            {
                if ((was - now).sqrMagnitude < AnchorTolerance * AnchorTolerance)
                {
                    _anchors[character] = now;
                    return;
                }
            }
            _anchors[character] = now;
            Plugin.Log?.LogMessage($"[Stasis] '{character.Name}' re-anchored to {now} (was {was}) - the hold now agrees with where it was moved to, instead of dragging it back.");
        }

        public static bool IsHolding(Character character)
        {
            return character != null && _held.Contains(character);
        }

        private static void HoldPosition(Character character)
        {
            if (!_anchors.TryGetValue(character, out Vector3 spot)) return;
            try
            {
                if ((character.transform.position - spot).sqrMagnitude <
                    AnchorTolerance * AnchorTolerance) return;
                // Only the position is corrected, and the current rotation is kept; the empty
                // catch keeps a failed teleport from breaking out of Refresh's loop.
                character.Teleport(spot, character.transform.rotation);
            }
            catch { }
        }
    }
}
