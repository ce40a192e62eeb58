/*
 * Logs the state of the object it is attached to twice, at SampleAfter and at SecondSampleAfter
 * seconds after Start, and then removes itself. Each sample logs the root's position, scale and
 * active flag. It then logs one line per child particle system, inactive ones included, covering
 * counts, emission, start size, simulation space and renderer state.
 */
using System.Text;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    // Logs what an instantiated VFX prefab actually looks like - a prefab left
    // inactive at runtime, or particles emitted far from where it was placed,
    // both look exactly like "the effect doesn't show".
    public class VFXDiagnostic : MonoBehaviour
    {
        public string Label;
        public float SampleAfter = 0.25f;
        /// <summary>
        /// This is measured from spawn, not from the first sample. With the defaults, the second
        /// wait is 1.2 − 0.25 = 0.95 s.
        /// </summary>
        public float SecondSampleAfter = 1.2f;

        private float _elapsed;

        private void Start()
        {
            StartCoroutine(Run());
        }

        private System.Collections.IEnumerator Run()
        {
            yield return Sample(SampleAfter);
            yield return Sample(SecondSampleAfter - SampleAfter);
            // This removes only the component; the object it was attached to stays.
            Destroy(this);
        }

        private System.Collections.IEnumerator Sample(float wait)
        {
            if (wait > 0f)
                yield return new WaitForSeconds(wait);

            // The sample is skipped if the component or its object was destroyed during the wait.
            if (this == null || gameObject == null)
                yield break;

            // The waits are summed, so with the defaults the two log lines read 0.25s and 1.20s.
            _elapsed += wait;

            StringBuilder sb = new StringBuilder();
            sb.Append("[VFXDiag] '").Append(Label).Append("' ").Append(_elapsed.ToString("0.00"))
              .Append("s after spawn: ")
              .Append("root pos ").Append(transform.position)
              .Append(" scale ").Append(transform.lossyScale)
              .Append(" active ").Append(gameObject.activeInHierarchy);

            Plugin.Log?.LogMessage(sb.ToString());

            // Passing true includes inactive children, so a system under an inactive parent still
            // gets a line.
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);

            foreach (ParticleSystem ps in systems)
            {
                if (ps == null)
                    continue;

                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.EmissionModule em = ps.emission;
                ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();

                StringBuilder p = new StringBuilder();
                p.Append("[VFXDiag]     '").Append(ps.name).Append("'")
                 .Append(" particles=").Append(ps.particleCount)
                 .Append(" playing=").Append(ps.isPlaying)
                 .Append(" emitting=").Append(ps.isEmitting)
                 .Append(" emissionEnabled=").Append(em.enabled)
                 .Append(" startSize=").Append(main.startSize.constant.ToString("0.###"))
                 .Append(" space=").Append(main.simulationSpace)
                 .Append(" objActive=").Append(ps.gameObject.activeInHierarchy)
                 .Append(" pos=").Append(ps.transform.position)
                 .Append(" scale=").Append(ps.transform.lossyScale);

                // isVisible reflects whether any camera is currently rendering the particles;
                // bounds gives the world-space centre and size they occupy.
                if (rend != null)
                    p.Append(" | renderer enabled=").Append(rend.enabled)
                     .Append(" visible=").Append(rend.isVisible)
                     .Append(" mode=").Append(rend.renderMode)
                     .Append(" bounds=").Append(rend.bounds.center)
                     .Append(" size=").Append(rend.bounds.size);
                else
                    p.Append(" | NO ParticleSystemRenderer");

                Plugin.Log?.LogMessage(p.ToString());
            }
        }
    }
}
