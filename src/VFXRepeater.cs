/*
 * Replays particle effects on a timer. Start gathers all child particle systems once and schedules
 * the first restart Interval seconds away, and Update restarts them each time that moment passes.
 */
using UnityEngine;

namespace Champions_of_Elatt
{
    // Periodically restarts every particle system on the effect.
    public class VFXRepeater : MonoBehaviour
    {
        public float Interval = 1.5f;
        public string Label = "?";

        /// <summary>
        /// Cached in Start, including inactive children; systems destroyed later come back null and
        /// are skipped.
        /// </summary>
        ParticleSystem[] _systems;
        float _next;

        void Start()
        {
            _systems = GetComponentsInChildren<ParticleSystem>(true);

            if (_systems == null || _systems.Length == 0)
            {
                Plugin.Log?.LogMessage("[VFXRepeater] '" + Label + "' has no particle systems - nothing to repeat. The effect is probably a mesh or a light rather than particles.");
                // Disabling the component stops Update from running, so an empty _systems is never
                // iterated.
                enabled = false;
                return;
            }

            _next = Time.time + Interval;
        }

        void Update()
        {
            if (Time.time < _next)
            {
                return;
            }

            // The next restart is scheduled from the current time rather than from _next, so a
            // late frame pushes later restarts back instead of catching up.
            _next = Time.time + Interval;
            for (int i = 0; i < _systems.Length; i++)
            {
                ParticleSystem ps = _systems[i];
                if (ps == null)
                {
                    continue;
                }

                // Clearing first removes the old particles before Play restarts the system;
                // passing true applies both calls to child systems too.
                ps.Clear(true);
                ps.Play(true);
            }
        }
    }
}
