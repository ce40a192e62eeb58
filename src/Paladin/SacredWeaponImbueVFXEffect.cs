/*
 * Plays the sacred-weapon visual burst on a character when the effect activates. Every hit
 * character gets the base Sequence, and the effect's owner also gets CasterOnlySequence merged
 * into the same list. Playback is handed to a new runner object that survives scene loads. The
 * runner sorts the entries by delay, waits out each gap, and stops early if the target is gone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class SacredWeaponImbueVFXEffect : Effect
    {
        public override void ActivateLocally(Character hitChar, object[] _infos)
        {
            if (hitChar == null)
                return;

            // This only matches when OwnerCharacter is set, so a null owner sends every target
            // down the base-only branch.
            if (OwnerCharacter != null && hitChar == OwnerCharacter)
            {
                // Both the base burst and the caster-only rest, woven into one
                // runner's timeline.
                List<VFXPlayer.Entry> all = new List<VFXPlayer.Entry>(Sequence);
                all.AddRange(CasterOnlySequence);
                SacredWeaponVFXRunner.StartFor(hitChar, all.ToArray());
            }
            else
            {
                SacredWeaponVFXRunner.StartFor(hitChar, Sequence);
            }
        }

        public static readonly VFXPlayer.Entry[] Sequence = new VFXPlayer.Entry[]
        {
            new VFXPlayer.Entry("VFXBoonBolt", 0f, VFXPlayer.Pos.OnPlayer),
            new VFXPlayer.Entry("VFXCounter", 0f, VFXPlayer.Pos.OnPlayer),
            new VFXPlayer.Entry("VFXJuggernaut", 0f, VFXPlayer.Pos.OnPlayer),
        };

        public static readonly VFXPlayer.Entry[] CasterOnlySequence = new VFXPlayer.Entry[]
        {
            new VFXPlayer.Entry("ChimesReverbBlastSmall", 0f, VFXPlayer.Pos.OnPlayer, 1.4f),
        };
    }

    // Plays a timed VFX sequence on a character from its own persistent object.
    public class SacredWeaponVFXRunner : MonoBehaviour
    {
        private Character _target;

        public static void StartFor(Character target, VFXPlayer.Entry[] sequence)
        {
            // A null or empty sequence returns before any host object is created, so nothing is
            // left behind to clean up.
            if (target == null || sequence == null || sequence.Length == 0)
                return;

            GameObject host = new GameObject("SacredWeaponVFXRunner");
            Object.DontDestroyOnLoad(host);

            SacredWeaponVFXRunner runner = host.AddComponent<SacredWeaponVFXRunner>();
            runner._target = target;
            runner.StartCoroutine(runner.Play(sequence));
        }

        private IEnumerator Play(VFXPlayer.Entry[] sequence)
        {
            // Sorted once up front - each wait counts from the time already
            // elapsed.
            VFXPlayer.Entry[] timeline = sequence.OrderBy(e => e.Delay).ToArray();

            float elapsed = 0f;

            foreach (VFXPlayer.Entry entry in timeline)
            {
                // Entries that share a delay play in the same frame with no wait between them. For
                // example, delays 0, 0 and 1.4 play two effects at once, then wait 1.4 s before
                // the third.
                if (entry.Delay > elapsed)
                {
                    yield return new WaitForSeconds(entry.Delay - elapsed);
                    elapsed = entry.Delay;
                }

                // This is checked after each wait because the target can disappear in the
                // meantime. Breaking skips the remaining entries but still reaches the Destroy
                // call below.
                if (_target == null)
                    break;

                CoopVFX.PlayOn(entry.Name, _target, null, 6f, entry.Height);
            }

            // The host object is removed one second after the last entry is handled, whether the
            // loop finished or broke early.
            Destroy(gameObject, 1f);
        }
    }
}
