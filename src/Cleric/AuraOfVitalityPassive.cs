/*
 * Registers the "Aura of Vitality" passive under ID -1983 by passing only its name and description
 * text to ManaPassiveSkillBuilder.Make.
 */
namespace Champions_of_Elatt.Cleric
{
    public class AuraOfVitalityPassive
    {
        public const int ID = -1983;

        public static void Init()
        {
            ManaPassiveSkillBuilder.Make(ID, "Aura of Vitality", "Your restorative magic strengthens each spell you cast, adding 0.1 health per second per stack to you and nearby allies, up to 4 stacks.");
        }
    }
}
