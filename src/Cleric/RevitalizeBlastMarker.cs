using System.Collections.Generic;
using HarmonyLib;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Marks Revitalize's delivery blast. The blast keeps the template's target type, so the
    /// patch below sends a marked blast's payload to the caster's living allies in its radius
    /// instead; the caster has its own copy of the buff and is left out.
    /// </summary>
    public class RevitalizeBlastMarker : UnityEngine.MonoBehaviour
    {
        [HarmonyPatch(typeof(ShootBlast), nameof(ShootBlast.ActivateLocally))]
        public static class AllyOnlyPatch
        {
            private static bool Prefix(ShootBlast __instance, Character _affectedCharacter)
            {
                if (__instance.BaseBlast == null || __instance.BaseBlast.GetComponent<RevitalizeBlastMarker>() == null) return true;
                Character caster = __instance.OwnerCharacter != null ? __instance.OwnerCharacter : _affectedCharacter;
                if (caster == null) return false;

                var near = new List<Character>();
                CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, RevitalizeSkill.Radius, ref near);
                Effect[] payload = __instance.BaseBlast.GetComponentsInChildren<Effect>(true);
                foreach (Character ally in near)
                {
                    if (ally == null || ally == caster || !ally.Alive || !caster.IsAlly(ally)) continue;
                    foreach (Effect effect in payload) effect.ActivateLocally(ally, new object[0]);
                }
                return false;
            }
        }
    }
}
