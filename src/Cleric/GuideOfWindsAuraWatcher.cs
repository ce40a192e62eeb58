using System.Collections.Generic;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// While a player holds "Shared Guidance", a faint wind aura is replayed around them so the
    /// waiting boon can be seen. Statuses are synced, so each client draws it for every player.
    /// </summary>
    public class GuideOfWindsAuraWatcher : MonoBehaviour
    {
        public const string AuraName = "VFXBoonEthereal";
        public const float AuraInterval = 1.5f;
        /// <summary>Twice the interval, so consecutive plays overlap without a gap.</summary>
        public const float AuraLifetime = AuraInterval * 2f;
        public static readonly Color AuraTint = new Color(1f, 1f, 1f, 0.35f);
        private const float AuraFade = 0.5f;

        private readonly List<Character> _players = new List<Character>();
        private float _nextPulse;

        private void Update()
        {
            if (Time.time < _nextPulse) return;
            _nextPulse = Time.time + AuraInterval;
            if (CharacterManager.Instance == null) return;

            PlayerRoster.All(_players);
            foreach (Character c in _players)
            {
                if (c == null || !c.Alive || c.StatusEffectMngr == null) continue;
                if (!c.StatusEffectMngr.HasStatusEffect(SharedGuidanceStatusEffect.Identifier)) continue;
                VFXPlayer.Play(AuraName, c.transform.position, c, AuraLifetime, AuraTint, null, null, false, false, false, AuraFade);
            }
        }
    }
}
