using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Opt-in timing of the mod's periodic work. Callers bracket a piece of work with Start and
    /// Stop under a label; every ReportIntervalSeconds the collected timings are logged per label
    /// with their call count, total, average and worst single call, then cleared.
    /// </summary>
    public static class Perf
    {
        public const float ReportIntervalSeconds = 20f;

        /// <summary>Kept in step with the Performance/ProfileModWork config entry by Plugin.</summary>
        public static bool Enabled;

        private class Sample
        {
            public int Calls;
            public long TotalTicks;
            public long WorstTicks;
        }

        private static readonly Dictionary<string, Sample> _samples = new Dictionary<string, Sample>();
        private static float _nextReport;

        /// <summary>
        /// A timestamp to hand back to Stop, or 0 when profiling is off, so a disabled Perf costs
        /// one bool read per call site.
        /// </summary>
        public static long Start()
        {
            if (!Enabled) return 0;
            long now = Stopwatch.GetTimestamp();
            // A real timestamp of exactly 0 would read as "not started"; 1 tick is lost instead.
            return now != 0 ? now : 1;
        }

        /// <summary>Records the time since <paramref name="start"/> under the label; a 0 start is ignored.</summary>
        public static void Stop(string label, long start)
        {
            // Also ignored when profiling was switched off between Start and Stop.
            if (start == 0 || !Enabled) return;
            long elapsed = Stopwatch.GetTimestamp() - start;
            if (elapsed < 0) elapsed = 0;

            string key = label ?? "<unlabelled>";
            if (!_samples.TryGetValue(key, out Sample sample))
            {
                sample = new Sample();
                _samples[key] = sample;
            }
            sample.Calls++;
            sample.TotalTicks += elapsed;
            if (elapsed > sample.WorstTicks) sample.WorstTicks = elapsed;
        }

        /// <summary>Called every frame by Plugin; logs and clears the breakdown once per interval.</summary>
        public static void Tick()
        {
            if (!Enabled)
            {
                // Switching off drops what was gathered, so switching on later starts a clean
                // window.
                if (_samples.Count > 0) _samples.Clear();
                _nextReport = 0f;
                return;
            }

            float now = Time.realtimeSinceStartup;
            // The first enabled frame only opens the window.
            if (_nextReport <= 0f)
            {
                _nextReport = now + ReportIntervalSeconds;
                return;
            }
            if (now < _nextReport) return;
            _nextReport = now + ReportIntervalSeconds;

            Report();
            _samples.Clear();
        }

        private static void Report()
        {
            if (_samples.Count == 0)
            {
                Plugin.Log?.LogMessage("[Perf] No timed work in the last " + ReportIntervalSeconds + "s.");
                return;
            }

            // Sorted by worst single call, the number that explains a stutter.
            List<KeyValuePair<string, Sample>> rows = new List<KeyValuePair<string, Sample>>(_samples);
            rows.Sort((a, b) => b.Value.WorstTicks.CompareTo(a.Value.WorstTicks));

            double totalMs = 0;
            foreach (KeyValuePair<string, Sample> row in rows) totalMs += ToMs(row.Value.TotalTicks);

            StringBuilder sb = new StringBuilder();
            sb.Append("[Perf] Mod work over the last ").Append(ReportIntervalSeconds).Append("s: ")
              .Append(totalMs.ToString("0.00")).Append("ms in total.");
            foreach (KeyValuePair<string, Sample> row in rows)
            {
                Sample s = row.Value;
                sb.Append("\n[Perf]   ").Append(row.Key)
                  .Append(": calls=").Append(s.Calls)
                  .Append(" total=").Append(ToMs(s.TotalTicks).ToString("0.00")).Append("ms")
                  .Append(" avg=").Append((ToMs(s.TotalTicks) / s.Calls).ToString("0.000")).Append("ms")
                  .Append(" worst=").Append(ToMs(s.WorstTicks).ToString("0.000")).Append("ms");
            }
            Plugin.Log?.LogMessage(sb.ToString());
        }

        private static double ToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }
    }
}
