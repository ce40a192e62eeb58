using System.Collections;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The Divine Sense cast visual: a ghostly pulse on the caster, then a wider ethereal ring as
    /// the sense reaches out. Played by the origin client and relayed.
    /// </summary>
    public class DivineSenseVFXEffect : Effect
    {
        public const string PulseName = "VFXCounter";
        public const string RingName = "VFXBoonEthereal";
        public const float RingDelay = 0.6f;
        private const float Lifetime = 4f;

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null || !RelaySource.IsOrigin(caster)) return;
            CoopVFX.PlayOnCenter(PulseName, caster, DivineSmiteVFXEffect.WhiteGold, Lifetime);
            StartCoroutine(Ring(caster));
        }

        private IEnumerator Ring(Character caster)
        {
            yield return new WaitForSeconds(RingDelay);
            // The caster may be gone after the wait.
            if (caster == null) yield break;
            CoopVFX.PlayOn(RingName, caster, null, Lifetime);
        }
    }
}
