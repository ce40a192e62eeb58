/*
 * Lets a wandering NPC use its active skills in combat. On the first frame with an owner and skill
 * IDs, it teaches any listed skill not yet learned. After that, it acts only while the AI is
 * fighting, Suppressed is off, ConfluxStasis is not holding the owner and the shared cooldown has
 * passed. It collects skills that are off cooldown and fit the situation: self-cast ones at any
 * time, the rest only when the locked target is within melee or ranged reach. It uses one of them
 * at random, then waits SkillUseCooldown seconds.
 */
using System;
using System.Collections.Generic;
using Champions_of_Elatt.Quests;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public class WanderingNpcCombat : MonoBehaviour
    {
        public Character Owner;
        public List<int> SkillIDs;

        /// <summary>
        /// IDs in SelfCastSkillIDs skip the target and range checks. IDs in RangedSkillIDs use
        /// RangedSkillRange, and every other ID uses MeleeSkillRange.
        /// </summary>
        public List<int> SelfCastSkillIDs = new List<int>();
        public List<int> RangedSkillIDs = new List<int>();

        public float MeleeSkillRange = 6f;
        public float RangedSkillRange = 25f;

        /// <summary>
        /// Seconds between any two skills this component fires, on top of each skill's own
        /// cooldown.
        /// </summary>
        public const float SkillUseCooldown = 5f;

        /// <summary>
        /// Blocks skill use but not teaching, which happens earlier in Update.
        /// </summary>
        public bool Suppressed;

        private CharacterAI _ai;
        private bool _taught;
        private float _nextSkillTime;
        /// <summary>
        /// Cleared and refilled on each frame that reaches the selection step.
        /// </summary>
        private readonly List<Skill> _available = new List<Skill>();

        private void Update()
        {
            if (Owner == null)
            {
                Owner = this.GetComponent<Character>();
            }

            if (Owner == null || !Owner.Alive)
            {
                return;
            }

            if (SkillIDs == null || SkillIDs.Count == 0)
            {
                return;
            }

            // _taught is set only once Inventory and SkillKnowledge exist, so teaching is retried
            // every frame until they do.
            if (!_taught)
            {
                TeachSkills();
            }

            if (_ai == null)
            {
                _ai = Owner.CharacterControl as CharacterAI;
            }
            if (_ai == null || !_ai.IsFighting)
            {
                return;
            }

            if (Suppressed)
            {
                return;
            }

            if (ConfluxStasis.IsHolding(Owner))
            {
                return;
            }

            if (UnityEngine.Time.time < _nextSkillTime)
            {
                return;
            }

            Character target = (_ai.TargetingSystem != null) ? _ai.TargetingSystem.LockedCharacter : null;
            // With no target, the distance is float.MaxValue, but non-self-cast skills are already
            // skipped by the explicit target check below.
            float dist = (target != null)
                ? UnityEngine.Vector3.Distance(Owner.transform.position, target.transform.position)
                : float.MaxValue;

            _available.Clear();
            foreach (int id in SkillIDs)
            {
                Skill skill = Owner.Inventory.SkillKnowledge.GetItemFromItemID(id) as Skill;
                if (skill == null || skill is PassiveSkill || skill.InCooldown())
                {
                    continue;
                }

                if (SelfCastSkillIDs != null && SelfCastSkillIDs.Contains(id))
                {
                    _available.Add(skill);
                    continue;
                }

                if (target == null)
                {
                    continue;
                }

                // Example: at distance 10, a ranged skill (25) qualifies and a melee skill (6)
                // does not.
                float range = (RangedSkillIDs != null && RangedSkillIDs.Contains(id))
                    ? RangedSkillRange : MeleeSkillRange;
                if (dist <= range)
                {
                    _available.Add(skill);
                }
            }

            if (_available.Count == 0)
            {
                return;
            }

            // The int overload of Random.Range excludes its upper bound, so any index from 0 to
            // Count-1 can be picked.
            Skill pick = _available[UnityEngine.Random.Range(0, _available.Count)];
            _ai.UseSkill(pick);
            // The cooldown starts only when a skill is used. A frame with nothing available checks
            // again on the next frame.
            _nextSkillTime = UnityEngine.Time.time + SkillUseCooldown;
        }

        private void TeachSkills()
        {
            if (Owner.Inventory == null
                || Owner.Inventory.SkillKnowledge == null)
            {
                return;
            }

            foreach (int id in SkillIDs)
            {
                // Already learned IDs are skipped, so a skill the character already knows is not
                // generated again.
                if (Owner.Inventory.SkillKnowledge.IsItemLearned(id))
                {
                    continue;
                }
                // Each missing skill is generated and parented under the skill knowledge
                // transform. A null result is skipped and not retried, because _taught is still
                // set afterwards.
                Skill skill = ItemManager.Instance.GenerateItemNetwork(id) as Skill;
                if (skill != null)
                {
                    skill.transform.SetParent(Owner.Inventory.SkillKnowledge.transform);
                    skill.ForceUpdateParentChange();
                }
            }
            _taught = true;
        }
    }
}
