/*
 * Deals the inherited weapon damage only when the effect's owner knows RequiredSkillID; without
 * that skill, activation returns before any damage.
 */
using TinyHelper;

namespace Champions_of_Elatt.Paladin
{
    public class SkillGatedWeaponDamage : WeaponDamage
    {
        public int RequiredSkillID;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            if (!SkillRequirements.SafeHasSkillKnowledge(OwnerCharacter, RequiredSkillID))
                return;

            base.ActivateLocally(character, _infos);
        }
    }
}
