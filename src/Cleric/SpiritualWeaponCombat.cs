/*
 * Runs a summon's combat skill use from Update. On its first live frame it teaches every skill
 * listed in SpiritualWeaponSkills.Skills. After that, while its CharacterAI is fighting, it picks
 * one learned skill that is off cooldown at random, then waits SkillUseCooldown seconds before
 * picking again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SpiritualWeaponCombat : MonoBehaviour
    {
        public const float SkillUseCooldown = 5f;

        public Character Summon;

        private CharacterAI _ai;
        private bool _taught;
        /// <summary>
        /// Starts at 0, so the first fight can use a skill at once.
        /// </summary>
        private float _nextSkillTime;
        private readonly List<Skill> _available = new List<Skill>();

        private void Update()
        {
            if (Summon == null) Summon = GetComponent<Character>();
            if (Summon == null || !Summon.Alive) return;

            // TeachSkills returns without setting _taught while the inventory is not ready, so it
            // retries on the next frame.
            if (!_taught) TeachSkills();

            if (_ai == null)
                _ai = Summon.CharacterControl as CharacterAI;
            if (_ai == null || !_ai.IsFighting) return;

            if (Time.time < _nextSkillTime) return;

            _available.Clear();
            // Rebuilt each time from the definitions, keeping only skills the summon has learned
            // and that are off their own cooldown.
            foreach (var def in SpiritualWeaponSkills.Skills)
            {
                var skill = Summon.Inventory.SkillKnowledge.GetItemFromItemID(def.NewID) as Skill;
                if (skill == null) continue;
                if (skill.InCooldown()) continue;
                _available.Add(skill);
            }

            if (_available.Count == 0) return;

            // The int overload of Random.Range excludes its upper bound: with 3 skills ready, the
            // index is 0, 1 or 2.
            var pick = _available[UnityEngine.Random.Range(0, _available.Count)];
            _ai.UseSkill(pick);
            // The shared wait is set only after a pick. When nothing is ready, the check repeats
            // on the next frame.
            _nextSkillTime = Time.time + SkillUseCooldown;
        }

        private void TeachSkills()
        {
            if (Summon.Inventory == null || Summon.Inventory.SkillKnowledge == null) return;
            foreach (var def in SpiritualWeaponSkills.Skills)
            {
                // Already learned skills are skipped, so a second pass never generates duplicates.
                if (Summon.Inventory.SkillKnowledge.IsItemLearned(def.NewID)) continue;
                var skill = ItemManager.Instance.GenerateItemNetwork(def.NewID) as Skill;
                if (skill == null) continue;
                // Parenting under the SkillKnowledge transform and then calling
                // ForceUpdateParentChange places the skill where Update's GetItemFromItemID lookup
                // finds it.
                skill.transform.SetParent(Summon.Inventory.SkillKnowledge.transform);
                skill.ForceUpdateParentChange();
            }
            // Set even when some skills failed to generate, and those skills are not tried again.
            _taught = true;
        }
    }
}
