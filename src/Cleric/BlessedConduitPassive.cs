/*
 * Registers the "Blessed Conduit" passive under ID -1984 by handing its name and description to
 * ManaPassiveSkillBuilder.Make when Init runs.
 */
namespace Champions_of_Elatt.Cleric
{
    public class BlessedConduitPassive
    {
        public const int ID = -1984;

        private const int Template = 8205280;

        public static void Init()
        {
            ManaPassiveSkillBuilder.Make(ID, "Blessed Conduit", "Each spell you cast releases a gentle pulse of healing and mana, restoring 0.2 health per second and 0.2 mana per second to you and nearby allies.");
        }
    }
}
