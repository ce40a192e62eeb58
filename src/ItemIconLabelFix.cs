using HarmonyLib;
using SideLoader;

namespace Champions_of_Elatt
{
    // Makes any SideLoader-built item that has its own custom icon report
    // that it does not use the default icon, so inventory tiles draw the
    // custom icon instead of the template one.
    [HarmonyPatch(typeof(Item), nameof(Item.HasDefaultIcon), MethodType.Getter)]
    public static class ItemIconLabelFix
    {
        [HarmonyPostfix]
        public static void Postfix(Item __instance, ref bool __result)
        {
            // Only ever turns true into false; items already reporting false are untouched.
            if (!__result) return;

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(__instance);
            // Items without a SideLoader link or custom icon keep the original answer.
            if (link != null && link.ItemIcon != null)
                __result = false;
        }
    }
}
