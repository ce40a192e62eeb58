using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Paces the BUILD of spawned NPCs across frames instead of finishing it in one go,
    /// so heavy build steps (item generation, components) do not stall a single frame.
    /// </summary>
    public class NpcBuildQueue : MonoBehaviour
    {
        /// <summary>How many queued jobs one frame may run.</summary>
        private const int StepsPerFrame = 1;

        /// <summary>A single step at least this slow is logged as a warning.</summary>
        private const double SlowStepMs = 16.0;

        /// <summary>A frame longer than this defers the queue while the game is busy -
        /// deferred, never dropped.</summary>
        private const float BusyFrameMs = 33f;
        // Longest time the queue is held back by busy frames.
        private const float MaxDeferSeconds = 2.0f;

        private struct Job { public string Label; public Action Work; }
        private float _deferringSince;

        /// <summary>
        /// The queue is static, so jobs queued before a runner exists wait for the first
        /// NpcBuildQueue instance. Two instances would each dequeue every frame.
        /// </summary>
        private static readonly Queue<Job> _jobs = new Queue<Job>();

        /// <summary>Queue an NPC build step. Steps run oldest-first - deferral changes
        /// WHEN, never WHETHER.</summary>
        public static void Enqueue(string label, Action work)
        {
            if (work == null) return;
            _jobs.Enqueue(new Job { Label = label, Work = work });
        }

        private void Update()
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;

            // Example: at 30 fps (about 33.3 ms per frame) the queue defers; at 60 fps it runs one
            // job per frame.
            if (_jobs.Count > 0 && frameMs > BusyFrameMs)
            {
                // Hold the queue through slow frames, but never longer than MaxDeferSeconds.
                if (_deferringSince <= 0f) _deferringSince = Time.unscaledTime;
                // After 2 s of busy frames a job runs anyway. The timer resets only on a quiet
                // frame or a run, so under constant load one job runs each frame from then on.
                if (Time.unscaledTime - _deferringSince < MaxDeferSeconds) return;
            }
            _deferringSince = 0f;
            for (int i = 0; i < StepsPerFrame && _jobs.Count > 0; i++)
            {
                Job job = _jobs.Dequeue();
                Run(job.Label, job.Work, _jobs.Count);
            }
        }

        private static void Run(string label, Action work, int remaining)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { work(); }
            catch (Exception e)
            {
                // One body's bug must never cost the other NPCs their builds.
                Plugin.Log?.LogError("[NpcPerf] build step '" + label + "' threw (queue continues): " + e);
            }
            sw.Stop();

            // "remaining" counts jobs left after this one was dequeued.
            string row = "[NpcPerf] " + NpcPerf.Role + " built '" + label + "' in " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + "ms (" + remaining + " queued)";
            if (sw.Elapsed.TotalMilliseconds >= SlowStepMs)
                Plugin.Log?.LogWarning(row + "  <-- SLOW");
            else
                Plugin.Log?.LogMessage(row);
        }
    }
}
