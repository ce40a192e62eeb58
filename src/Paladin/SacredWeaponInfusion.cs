using System;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// Puts an absorbed element on an ally's main-hand weapon; the shield counterpart is
    /// SacredWeaponAbsorb.ApplyToShield.
    /// </summary>
    public static class SacredWeaponInfusion
    {
        /// <summary>How far from the caster allies share the absorbed element.</summary>
        public const float Radius = 5f;

        /// <summary>Null for preset 0 or an ID that names no imbue.</summary>
        public static ImbueEffectPreset ResolvePreset(int presetID)
        {
            if (presetID == 0 || ResourcesPrefabManager.Instance == null) return null;
            return ResourcesPrefabManager.Instance.GetEffectPreset(presetID) as ImbueEffectPreset;
        }

        public static void ApplyTo(Character target, int presetID, float lifespan)
        {
            if (target == null) return;
            try
            {
                Weapon w = target.CurrentWeapon;
                if (w == null) return;
                ImbueEffectPreset preset = ResolvePreset(presetID);
                if (preset == null)
                {
                    Plugin.Log?.LogMessage("[SacredWeapon] Imbue preset " + presetID + " not found - " + target.Name + "'s weapon left alone.");
                    return;
                }
                w.AddImbueEffect(preset, Mathf.Max(0f, lifespan), null);
            }
            catch (Exception ex) { Plugin.Log?.LogMessage("[SacredWeapon] Could not imbue " + target.Name + "'s weapon: " + ex.Message); }
        }
    }
}
