/*
 * Registers the "Divine Haste" passive under ID -1982 by passing its name and description to
 * ManaPassiveSkillBuilder.Make.
 */
namespace Champions_of_Elatt.Cleric
{
    public class DivineMomentumPassive
    {
        public const int ID = -1982;

        public static void Init()
        {
            ManaPassiveSkillBuilder.Make(ID, "Divine Haste", "Each spell you cast stirs divine energy within you, hastening you and nearby allies. Gain 2.5% movement and 0.025 attack speed per stack, up to 4 stacks.");
        }
    }
}
