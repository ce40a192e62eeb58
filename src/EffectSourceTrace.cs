/*
 * Detects when the same effect is requested on the same target more than once within
 * WindowSeconds, and logs the first and the latest calling method; it does nothing while Enabled
 * is false. Note keys a Record by kind, effect and target text, and Caller walks the stack to name
 * the requester.
 */
using System.Collections.Generic;
using UnityEngine;

using SideLoader;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Counts how often a given effect is requested on a given target within a
    /// short window, and logs which caller asked first and which asked again.
    /// Off by default.
    /// </summary>
    public static class EffectSourceTrace
    {
        /// <summary>
        /// While this is false, Note returns at once, so no records are kept or logged.
        /// </summary>
        public static bool Enabled = false;

        public const float WindowSeconds = 3f;

        private class Record
        {
            public float First;
            public int Count;
            public string FirstCaller;
        }

        private static readonly Dictionary<string, Record> _seen = new Dictionary<string, Record>();

        public static void Note(string kind, string effect, object target)
        {
            if (!Enabled || string.IsNullOrEmpty(effect)) return;
            try
            {
                string who = "?";
                try { if (target != null) { who = target.ToString(); } }
                catch { }

                string key = kind + "|" + effect + "|" + who;
                string caller = Caller();

                Record r;
                // A record older than the window is replaced. With calls at 0s, 1s and 2.5s, the
                // second and third log counts of 2 and 3, while a call at 3.2s starts a fresh
                // record with a count of 1.
                if (!_seen.TryGetValue(key, out r) || (Time.time - r.First) > WindowSeconds)
                {
                    _seen[key] = new Record { First = Time.time, Count = 1, FirstCaller = caller };
                    return;
                }

                r.Count++;
                Plugin.Log?.LogMessage("[SourceTrace] '" + effect + "' (" + kind + ") on " + who
                    + " requested " + r.Count + " times in " + (Time.time - r.First).ToString("0.00") + "s."
                    + "\n    first: " + r.FirstCaller
                    + "\n    this : " + caller);
            }
            catch { /* tracing must never break the caller */ }
        }

        private static string Caller()
        {
            try
            {
                // Skipping two frames drops Caller and Note. The loop then passes over frames
                // whose class is named EffectSourceTrace or CoopVFX and returns the first other
                // method, or "?" when none is found.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(2, false);
                for (int i = 0; i < st.FrameCount; i++)
                {
                    System.Reflection.MethodBase m = st.GetFrame(i).GetMethod();
                    if (m == null || m.DeclaringType == null) continue;
                    string cls = m.DeclaringType.Name;
                    if (cls == "EffectSourceTrace" || cls == "CoopVFX") continue;
                    return m.DeclaringType.FullName + "." + m.Name;
                }
            }
            catch { }
            return "?";
        }
    }
}
