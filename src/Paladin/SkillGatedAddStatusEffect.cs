/*
 * Applies the inherited status effect only when the effect's owner knows RequiredSkillID;
 * otherwise activation does nothing.
 */
using TinyHelper;

namespace Champions_of_Elatt.Paladin
{
    public class SkillGatedAddStatusEffect : AddStatusEffect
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
