/*
 * For the Lay on Hands item only, reports the alternate activation animation exactly when its
 * owner has an ally within LayOnHandsHealEffect.AllyRange. All other items keep the game's value.
 */
using HarmonyLib;

namespace Champions_of_Elatt.Paladin
{
    [HarmonyPatch(typeof(Item), "UseAlternateActivateAnimType", MethodType.Getter)]
    public class LayOnHandsAlternateAnimPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Item __instance, ref bool __result)
        {
            if (__instance.ItemID != LayOnHandsSkill.LayOnHandsID)
                return;

            Character owner = __instance.OwnerCharacter;
            __result = owner != null && LayOnHandsSkill.FindNearbyAlly(owner, LayOnHandsHealEffect.AllyRange) != null;
        }
    }
}
