using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // ---- ATTACK-ORDER READING ----
    //
    // Every attack goes through StartAttack / NextAttack with an int type: 0 light, 1 heavy. Both are patched, and each
    // attack is recorded per character (keyed by UID) so the order of recent swings can be read back when a heavy lands.
    internal static class WeaponChargeAttackLog
    {
        // The last three swings, newest first.
        private struct Swing { public float Time; public int Type; }
        private static readonly Dictionary<string, WeaponChargeAttackLog.Swing[]> _history = new Dictionary<string, WeaponChargeAttackLog.Swing[]>();
        private const int NoSwing = -1;
        private const int Depth = 3;
        public static bool TryGet(Character c, int stepsBack, out float time, out int type)
        {
            time = 0f; type = NoSwing;
            if (c == null || stepsBack < 0 || stepsBack >= Depth) return false;
            WeaponChargeAttackLog.Swing[] h;
            if (!_history.TryGetValue(c.UID, out h)) return false;
            // Slots not yet filled count as no swing.
            if (h[stepsBack].Type == NoSwing) return false;
            time = h[stepsBack].Time; type = h[stepsBack].Type;
            return true;
        }
        public static void Record(Character c, int type)
        {
            if (c == null) return;
            WeaponChargeAttackLog.Swing[] h;
            if (!_history.TryGetValue(c.UID, out h)) _history[c.UID] = h = new WeaponChargeAttackLog.Swing[Depth] { new WeaponChargeAttackLog.Swing() { Type = NoSwing }, new WeaponChargeAttackLog.Swing() { Type = NoSwing }, new WeaponChargeAttackLog.Swing() { Type = NoSwing } };
            // Shifts older swings back one slot; the oldest is dropped.
            for (int i = Depth - 1; i > 0; i--) h[i] = h[i - 1];
            h[0] = new WeaponChargeAttackLog.Swing() { Time = Time.time, Type = type };
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Character), "StartAttack")]
    public static class WeaponChargeStartAttackPatch
    {
        private static void Postfix(Character __instance, int _type) { WeaponChargeAttackHandler.OnAttack(__instance, _type, false); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Character), "NextAttack")]
    public static class WeaponChargeNextAttackPatch
    {
        private static void Postfix(Character __instance, int _type) { WeaponChargeAttackHandler.OnAttack(__instance, _type, true); }
    }
    // Records every attack, and on a local player's heavy attack with a charged weapon, checks whether the swing order matches
    // the charge's trigger; if so and the charge is primed and ready, the charge is spent and its payload fired.
    internal static class WeaponChargeAttackHandler
    {
        private const int LightAttackType = 0;
        private const int HeavyAttackType = 1;
        public static void OnAttack(Character c, int type, bool fromCombo)
        {
            if (c == null) return;
            // The previous swings are read before this one is recorded.
            float oneBackTime; int oneBackType; bool hasOneBack = WeaponChargeAttackLog.TryGet(c, 0, out oneBackTime, out oneBackType);
            float twoBackTime; int twoBackType; bool hasTwoBack = WeaponChargeAttackLog.TryGet(c, 1, out twoBackTime, out twoBackType);
            float threeBackTime; int threeBackType; bool hasThreeBack = WeaponChargeAttackLog.TryGet(c, 2, out threeBackTime, out threeBackType);
            WeaponChargeAttackLog.Record(c, type);

            if (type != HeavyAttackType) return;
            // Only the owning client decides to fire; others get the effect over the network.
            if (!c.IsPhotonPlayerLocal) return;
            Weapon w = c.CurrentWeapon;
            if (w == null) return;
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(w.ItemID);
            if (cfg == null) return;

            // ---- ORDER READING ----
            float now = Time.time;
            bool lightJustBefore = hasOneBack && oneBackType == LightAttackType && now - oneBackTime <= cfg.ComboWindow;
            // Measured between the two earlier swings, not against now, so each link in the chain
            // gets its own window.
            bool lightTwoBack = hasTwoBack && twoBackType == LightAttackType && oneBackTime - twoBackTime <= cfg.ComboWindow;
            bool heavyJustBefore = hasOneBack && oneBackType == HeavyAttackType && now - oneBackTime <= cfg.ComboWindow;
            bool lightThreeBack = hasThreeBack && threeBackType == LightAttackType && twoBackTime - threeBackTime <= cfg.ComboWindow;

            bool fire;
            switch (cfg.Trigger)
            {
                case ChargeTrigger.LightIntoHeavy:
                    fire = lightJustBefore;
                    break;
                case ChargeTrigger.LightLightHeavy:
                    fire = lightJustBefore && lightTwoBack;
                    break;
                default:
                    // An opening heavy: no swing within the opening window before it.
                    fire = (hasOneBack ? now - oneBackTime : float.MaxValue) >= cfg.OpeningWindow;
                    if (fire && cfg.LightComboLockout > 0f)
                    {
                        bool recentLight = hasOneBack && oneBackType == LightAttackType && now - oneBackTime <= cfg.LightComboLockout;
                        // A heavy chained from a combo, or following a recent light, is never
                        // treated as an opening heavy even past the opening window.
                        if (fromCombo || recentLight) fire = false;
                    }
                    break;
            }
            // Light, light, heavy, heavy is accepted as an extra pattern for any trigger.
            if (!fire && cfg.AlsoLightLightHeavyHeavy && heavyJustBefore && lightTwoBack && lightThreeBack) fire = true;
            if (!fire) return;
            if (!WeaponCharge.IsPrimed(c, cfg)) return;
            if (!cfg.IsReady) return;
            // The charge is cleared before firing, so a second heavy during the fire delay cannot
            // spend it again.
            WeaponCharge.ClearAll(c, cfg);
            WeaponChargeDriver.FireAfterDelay(c, cfg);
        }
    }
}
