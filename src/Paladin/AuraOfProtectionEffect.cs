using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The aura's visible pulse on its carrier, run by the hidden Source status on each refresh.
    /// With UseOnce the ring shows only on the first pulse.
    /// </summary>
    public class AuraOfProtectionEffect : Effect
    {
        public bool UseOnce;

        public const string RingName = "VFX_RunicHeal";
        public static readonly Color RingTint = new Color(1f, 0.87f, 0.6f, 0.5f);
        /// <summary>A little over the pulse interval, so consecutive rings overlap.</summary>
        private const float RingLifetime = AuraOfProtectionPassive.PulseInterval * 1.5f;
        private const float RingFade = 0.5f;

        private bool _played;

        public override void ActivateLocally(Character carrier, object[] _infos)
        {
            if (carrier == null || !carrier.Alive) return;
            if (UseOnce && _played) return;
            _played = true;

            VFXPlayer.Play(RingName, carrier.transform.position, carrier, RingLifetime, RingTint, null, null, false, false, false, RingFade);
        }
    }
}
