using System.Collections;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The Guidance of the Winds cast: the game's whoosh at GameSoundDelay, then a pale blast
    /// fired straight up from the caster's head at HeadBlastDelay. Played by the origin client and
    /// relayed.
    /// </summary>
    public class GuideOfWindsCastEffect : Effect
    {
        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null || !RelaySource.IsOrigin(caster)) return;
            StartCoroutine(Play(caster));
        }

        private IEnumerator Play(Character caster)
        {
            // The sound comes first; the blast waits only the remainder of its own delay.
            float waited = Mathf.Min(BlessedSkill.GameSoundDelay, BlessedSkill.HeadBlastDelay);
            yield return new WaitForSeconds(waited);
            if (caster == null) yield break;
            CoopVFX.PlaySoundAt(BlessedSkill.CastGameSound, caster.transform.position);

            yield return new WaitForSeconds(BlessedSkill.HeadBlastDelay - waited);
            if (caster == null) yield break;
            Vector3 head = caster.transform.position + Vector3.up * BlessedSkill.HeadHeight;
            CoopVFX.PlayAt(BlessedSkill.HeadBlast, head, BlessedSkill.HeadBlastTint, BlessedSkill.HeadBlastLifetime,
                Quaternion.Euler(BlessedSkill.HeadBlastAim));
        }
    }
}
