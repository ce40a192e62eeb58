using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Revitalize's revival: Delay seconds after the cast, every fallen ally within the radius is
    /// raised with a share of their health and stamina, and most of their burnt health cleared.
    /// Only the origin client raises them; the game's resurrect RPC carries it to everyone.
    /// </summary>
    public class RevitalizeReviveEffect : Effect
    {
        public float Delay;

        public const string ReviveVFX = "VFXForceRaise";

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null || !RelaySource.IsOrigin(caster)) return;
            StartCoroutine(ReviveAfterDelay(caster));
        }

        private IEnumerator ReviveAfterDelay(Character caster)
        {
            if (Delay > 0f) yield return new WaitForSeconds(Delay);
            if (caster == null) yield break;

            var near = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, RevitalizeSkill.Radius, ref near);
            int raised = 0;
            foreach (Character c in near)
            {
                if (c == null || c == caster || !c.IsDead || !caster.IsAlly(c)) continue;
                if (Revive(c)) raised++;
            }
            Plugin.Log?.LogMessage("[Revitalize] " + raised + " fallen all(y/ies) raised within " + RevitalizeSkill.Radius + "m.");
        }

        private static bool Revive(Character fallen)
        {
            try
            {
                try { fallen.photonView.RPC("SendResurrect", PhotonTargets.All, true, "", true); }
                catch { fallen.Resurrect(null, true); }

                CharacterStats stats = fallen.Stats;
                if (stats != null)
                {
                    stats.RestaureBurntHealth(stats.BurntHealth * RevitalizeSkill.ReviveBurntHealthCleared, false);
                    // AffectHealth and AffectStamina take a change, so the gap to the target is passed.
                    stats.AffectHealth(stats.ActiveMaxHealth * RevitalizeSkill.ReviveHealthPercent - stats.CurrentHealth);
                    stats.AffectStamina(stats.ActiveMaxStamina * RevitalizeSkill.ReviveStaminaPercent - stats.CurrentStamina);
                }
                CoopVFX.PlayOn(ReviveVFX, fallen, HealingPalette.Sustained);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Revitalize] Could not raise " + fallen.Name + ": " + e.Message);
                return false;
            }
        }
    }
}
