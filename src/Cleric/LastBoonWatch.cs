using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Remembers the last boon each player received - newly gained or refreshed - by its
    /// canonical name, which picks the Shield of Faith variant.
    /// </summary>
    public class LastBoonWatch : MonoBehaviour
    {
        private const float ScanInterval = 0.25f;

        /// <summary>
        /// Status identifier to canonical boon: each boon maps its plain and Amplified forms, and
        /// the canonical name itself, to the canonical name.
        /// </summary>
        public static readonly IDictionary<string, string> Boons = BuildBoons();

        private static readonly Dictionary<string, string> _last = new Dictionary<string, string>();
        // Per player: boon identifier to the remaining lifespan seen last scan (-1 if permanent).
        private static readonly Dictionary<string, Dictionary<string, float>> _held =
            new Dictionary<string, Dictionary<string, float>>();

        private readonly List<Character> _players = new List<Character>();
        private float _nextScan;

        private static IDictionary<string, string> BuildBoons()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string boon in ShieldOfFaithVariants.Shields.Keys)
            {
                map[boon] = boon;
                map[boon + " Amplified"] = boon;
            }
            return map;
        }

        /// <summary>The canonical name of the last boon the character received, or null.</summary>
        public static string For(Character character)
        {
            if (character == null) return null;
            return _last.TryGetValue(character.UID.ToString(), out var boon) ? boon : null;
        }

        private void Update()
        {
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanInterval;
            if (CharacterManager.Instance == null) return;

            PlayerRoster.All(_players);
            foreach (Character c in _players)
            {
                if (c == null || c.StatusEffectMngr == null) continue;
                Scan(c);
            }
        }

        private static void Scan(Character character)
        {
            string uid = character.UID.ToString();
            var now = new Dictionary<string, float>();
            var statuses = character.StatusEffectMngr.Statuses;
            if (statuses != null)
            {
                for (int i = 0; i < statuses.Count; i++)
                {
                    StatusEffect s = statuses[i];
                    if (s == null || string.IsNullOrEmpty(s.IdentifierName) || !Boons.ContainsKey(s.IdentifierName)) continue;
                    float remaining = -1f;
                    try { if (!s.Permanent) remaining = Mathf.Max(0f, s.RemainingLifespan); } catch { }
                    now[s.IdentifierName] = remaining;
                }
            }

            _held.TryGetValue(uid, out var before);
            foreach (var kvp in now)
            {
                // New, or refreshed: more time left than at the last scan.
                bool gained = before == null || !before.TryGetValue(kvp.Key, out float was)
                    || (was != -1f && kvp.Value != -1f && kvp.Value - was > 1f);
                if (!gained) continue;
                string boon = Boons[kvp.Key];
                if (!_last.TryGetValue(uid, out var prior) || prior != boon)
                    Plugin.Log?.LogMessage("[LastBoon] " + character.Name + " received '" + kvp.Key + "' - last boon is now " + boon + ".");
                _last[uid] = boon;
            }
            _held[uid] = now;
        }
    }
}
