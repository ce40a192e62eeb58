using System.Collections;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The Preserve Life cast: the cast sound, and when no ally is in range the blessing falls on
    /// the caster instead, with its own visuals and sound after SelfHealVFXDelay.
    /// </summary>
    public class PreserveLifeCastEffect : Effect
    {
        private const float SelfHealVFXLifetime = 3f;

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            caster = OwnerCharacter ?? caster;
            if (caster == null) return;
            ClericAudio.Play(PreserveLifeSkill.CastAudioBundle, caster);
            if (PreserveLifeSkill.FindNearbyAlly(caster, PreserveLifeSkill.AllyRange) != null) return;
            StartCoroutine(SelfHeal(caster));
        }

        private IEnumerator SelfHeal(Character caster)
        {
            yield return new WaitForSeconds(PreserveLifeSkill.SelfHealVFXDelay);
            if (caster == null || !caster.Alive) yield break;

            // Each client shows the visuals; the heal lands only where the caster is controlled.
            if (RelaySource.IsOrigin(caster)) PreserveLifeSkill.ApplyPercentHeal(caster);
            foreach (string name in PreserveLifeSkill.SelfHealVFX)
                VFXPlayer.Play(name, caster.transform.position, caster, SelfHealVFXLifetime, HealingPalette.CastTint(caster));
            ClericAudio.Play(PreserveLifeSkill.SelfHealAudioBundle, caster);
        }
    }
}
