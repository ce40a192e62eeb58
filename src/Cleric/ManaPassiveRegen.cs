using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Runs the mana passives: each local player who knows one is watched, and a drop in their
    /// mana of at least MinSpellCost counts as a spell cast, which emits one pulse of every mana
    /// passive they know.
    /// </summary>
    public class ManaPassiveRegen : MonoBehaviour
    {
        /// <summary>Smaller drops are burn or rounding, not a spell's cost.</summary>
        public const float MinSpellCost = 1f;

        private static readonly int[] Passives = { BlessedConduitPassive.ID, AuraOfVitalityPassive.ID, DivineMomentumPassive.ID };

        private readonly List<Character> _players = new List<Character>();
        private readonly Dictionary<string, float> _lastMana = new Dictionary<string, float>();

        private void Update()
        {
            if (CharacterManager.Instance == null) return;
            PlayerRoster.All(_players);
            foreach (Character c in _players)
            {
                if (c == null || !c.Alive || !c.IsPhotonPlayerLocal || c.Stats == null) continue;
                string uid = c.UID.ToString();
                float mana = c.Stats.CurrentMana;
                bool seen = _lastMana.TryGetValue(uid, out float before);
                _lastMana[uid] = mana;
                if (!seen || before - mana < MinSpellCost) continue;

                foreach (int id in Passives)
                {
                    if (TinyHelper.SkillRequirements.SafeHasSkillKnowledge(c, id))
                        ManaPassiveEmitEffect.Emit(c, id);
                }
            }
        }
    }
}
