/*
 * Gates the Rites of Ascension skill on place and equipment. The owner must be in the named scene
 * within 2 units of a fixed point, and must have an equipped item with ID 2000150. The Harmony
 * postfix on Skill.HasAllRequirements only turns an already-true result to false. On an activation
 * attempt, Explain shows the reason as a notification, at most once every two seconds of real
 * time.
 */
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public static class RitesOfAscensionRequirements
    {
        public static readonly Vector3 RitualPosition = new Vector3(-409.221f, -8.753f, -89.699f);
        public const float RitualRadius = 2f;
        public const int RequiredWeaponID = 2000150;
        public const string WrongPlaceMessage = "The leyline is not beneath you.";
        public const string NoCatalystMessage = "The catalyst must be in your hands.";

        private const float MessageCooldownSeconds = 2f;
        private static float _lastMessage;

        public static string RitualScene => "Chersonese_Dungeon4_CommonPath";

        public static bool Met(Character caster, out string reason)
        {
            reason = null;
            if (caster == null) return false;
            // Place is checked before the catalyst, so someone in the wrong spot without the
            // catalyst sees only the leyline message.
            if (!OnTheLeyline(caster)) { reason = WrongPlaceMessage; return false; }
            if (!HasCatalystEquipped(caster)) { reason = NoCatalystMessage; return false; }
            return true;
        }

        private static bool OnTheLeyline(Character caster)
        {
            if (SceneManagerHelper.ActiveSceneName != RitualScene) return false;
            return Vector3.Distance(caster.transform.position, RitualPosition) <= RitualRadius;
        }

        private static bool HasCatalystEquipped(Character caster)
        {
            CharacterEquipment equip = caster.Inventory != null ? caster.Inventory.Equipment : null;
            if (equip == null) return false;
            // Any exception while reading the slots counts as not equipped.
            try
            {
                EquipmentSlot[] slots = equip.EquipmentSlots;
                if (slots == null) return false;
                for (int i = 0; i < slots.Length; i++)
                {
                    EquipmentSlot slot = slots[i];
                    if (slot == null || slot.EquippedItem == null) continue;
                    if (slot.EquippedItem.ItemID == RequiredWeaponID) return true;
                }
            }
            catch { }
            return false;
        }

        internal static void Explain(Character caster, string reason)
        {
            if (caster == null || string.IsNullOrEmpty(reason)) return;
            // For example, with a last message at 10.0s and a call at 11.5s, the gap of 1.5 is
            // under 2, so nothing is shown. _lastMessage starts at 0, which also suppresses
            // messages in the first two seconds after startup.
            if (Time.realtimeSinceStartup - _lastMessage < MessageCooldownSeconds) return;
            _lastMessage = Time.realtimeSinceStartup;
            try { caster.CharacterUI?.ShowInfoNotification(reason); } catch { }
            Plugin.Log?.LogMessage("[Rites] Refused: " + reason);
        }
    }

    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    public static class RitesOfAscensionRequirementPatch
    {
        private static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            if (__instance == null) return;
            if (__instance.ItemID != RitesOfAscensionSkill.RitesOfAscensionID) return;
            // A result the game already made false is left alone, with no extra message.
            if (!__result) return;

            Character caster = __instance.OwnerCharacter;
            if (caster == null) return;

            string failure;
            if (RitesOfAscensionRequirements.Met(caster, out failure)) return;

            __result = false;
            // Calls with _tryingToActivate false fail silently, so only an actual activation
            // attempt shows the reason.
            if (_tryingToActivate) RitesOfAscensionRequirements.Explain(caster, failure);
        }
    }
}
