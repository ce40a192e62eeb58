/*
 * Keeps permanent status effects on an NPC. Every CheckInterval seconds while the owner is alive,
 * it adds each listed identifier that the status manager does not currently report. It logs only
 * the first time each identifier is added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>Sits on a wandering NPC and keeps a few permanent status effects applied.</summary>
    public class WanderingNpcStatus : MonoBehaviour
    {
        public Character Owner;
        public List<string> StatusIdentifiers;

        public float CheckInterval = 5f;      // SECONDS
        /// <summary>
        /// Starts at 0, so the first check happens on the first Update that passes the owner
        /// checks.
        /// </summary>
        private float _nextCheck;
        private readonly HashSet<string> _announced = new HashSet<string>();

        private void Update()
        {
            if (Owner == null || !Owner.Alive || StatusIdentifiers == null)
            {
                return;
            }
            if (UnityEngine.Time.time < _nextCheck)
            {
                return;
            }
            // The next check is scheduled before the manager lookup, so a missing manager waits a
            // full interval before the next try.
            _nextCheck = UnityEngine.Time.time + CheckInterval;

            StatusEffectManager mgr = Owner.StatusEffectMngr;
            if (mgr == null)
            {
                return;
            }

            foreach (string id in StatusIdentifiers)
            {
                if (string.IsNullOrEmpty(id) || mgr.HasStatusEffect(id))
                {
                    continue;
                }
                mgr.AddStatusEffect(id);
                // HashSet.Add returns false for an identifier already logged, so re-adding an
                // effect after it ends is not logged again.
                if (_announced.Add(id))
                {
                    Plugin.Log?.LogMessage($"[NpcStatus] '{Owner.Name}' now has '{id}'.");
                }
            }
        }
    }
}
