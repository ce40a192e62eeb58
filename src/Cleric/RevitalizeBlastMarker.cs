using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Marks Revitalize's delivery blast. The blast keeps the template's target type, so the
    /// patch below lets its payload land only on the caster's allies.
    /// </summary>
    public class RevitalizeBlastMarker : UnityEngine.MonoBehaviour
    {
        [HarmonyPatch]
        public static class AllyOnlyPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Only payload types the blast carries; a type that does not declare its own
                // ActivateLocally is left out rather than failing the patch.
                foreach (System.Type t in new[] { typeof(AddStatusEffect), typeof(AffectStamina), typeof(AffectMana) })
                {
                    MethodInfo m = AccessTools.DeclaredMethod(t, "ActivateLocally");
                    if (m != null) yield return m;
                }
            }

            private static bool Prefix(Effect __instance, object[] __args)
            {
                if (__instance == null || __instance.GetComponentInParent<RevitalizeBlastMarker>() == null) return true;
                Character hit = __args != null && __args.Length > 0 ? __args[0] as Character : null;
                Character owner = __instance.OwnerCharacter;
                if (hit == null || owner == null || hit == owner) return true;
                return owner.IsAlly(hit);
            }
        }
    }
}
