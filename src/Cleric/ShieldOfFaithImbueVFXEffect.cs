using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Shield of Faith's VFX on the target: "VFXBoonBolt", "VFXCounter" and "VFXJuggernaut"
    /// on the player, plus "ChimesReverbBlastSmall" when the target is the caster. Runs only
    /// on the originating client.
    /// </summary>
    public class ShieldOfFaithImbueVFXEffect : Effect
    {
        public static readonly VFXPlayer.Entry[] Sequence =
        {
            new VFXPlayer.Entry("VFXBoonBolt", 0f, VFXPlayer.Pos.OnPlayer),
            new VFXPlayer.Entry("VFXCounter", 0f, VFXPlayer.Pos.OnPlayer),
            new VFXPlayer.Entry("VFXJuggernaut", 0f, VFXPlayer.Pos.OnPlayer),
        };

        /// <summary>
        /// Added to Sequence only when the caster is the target.
        /// </summary>
        public static readonly VFXPlayer.Entry[] CasterOnlySequence =
        {
            new VFXPlayer.Entry("ChimesReverbBlastSmall", 0f, VFXPlayer.Pos.OnPlayer, 1.4f),
        };

        public override void ActivateLocally(Character hitChar, object[] _infos)
        {
            if (hitChar == null) return;

            // Non-origin clients return without playing anything; the origin's CoopVFX calls are
            // expected to reach them.
            if (!RelaySource.IsOrigin(OwnerCharacter))
            {
                return;
            }

            // Self-casts get the extra chime entry appended after the common sequence.
            if (hitChar != null && OwnerCharacter != null && hitChar == OwnerCharacter)
            {
                List<VFXPlayer.Entry> selfCastSequence = new List<VFXPlayer.Entry>(Sequence);
                foreach (VFXPlayer.Entry entry in CasterOnlySequence)
                    selfCastSequence.Add(entry);
                ShieldOfFaithVFXRunner.StartFor(hitChar, selfCastSequence.ToArray());
                return;
            }

            ShieldOfFaithVFXRunner.StartFor(hitChar, ShieldOfFaithImbueVFXEffect.Sequence);
        }
    }

    /// <summary>
    /// Sequence driver: a hidden runner object that plays each entry at its own delay
    /// through CoopVFX.PlayOn, then destroys itself.
    /// </summary>
    public class ShieldOfFaithVFXRunner : MonoBehaviour
    {
        private Character _target;

        public static void StartFor(Character target, VFXPlayer.Entry[] sequence)
        {
            // A null target or empty sequence creates no runner object.
            if (target == null || sequence == null || sequence.Length == 0) return;
            GameObject host = new GameObject("ShieldOfFaithVFXRunner");
            // Survives scene loads so a sequence in progress is not cut off; it destroys itself
            // when done.
            Object.DontDestroyOnLoad(host);
            ShieldOfFaithVFXRunner runner = host.AddComponent<ShieldOfFaithVFXRunner>();
            runner._target = target;
            runner.StartCoroutine(runner.Play(sequence));
        }

        private System.Collections.IEnumerator Play(VFXPlayer.Entry[] sequence)
        {
            VFXPlayer.Entry[] entries = sequence.OrderBy(e => e.Delay).ToArray();
            float elapsed = 0f;
            foreach (VFXPlayer.Entry entry in entries)
            {
                if (entry.Delay > elapsed)
                {
                    yield return new WaitForSeconds(entry.Delay - elapsed);
                    elapsed = entry.Delay;
                }
                // A destroyed target ends the sequence early; the runner is still destroyed.
                if (_target == null)
                    break;
                CoopVFX.PlayOn(entry.Name, _target, entry.Tint, 6f, entry.Height, false);
            }
            // The 1 s delay lets the last played effect start before the runner goes away.
            Object.Destroy(gameObject, 1f);
        }
    }
}
