using System.Collections;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Holds a heavy spawn back until the game is calm: the load finished and a run of frames
    /// that are not busy, so a new character's build does not stack on top of a stutter.
    /// </summary>
    public static class NpcPacing
    {
        /// <summary>A frame longer than this counts as busy - the same mark NpcBuildQueue defers on.</summary>
        private const float BusyFrameMs = 33f;

        /// <summary>Calm frames needed in a row; one busy frame starts the count again.</summary>
        private const int CalmFramesNeeded = 10;

        /// <summary>Longest wait; past it the spawn goes ahead anyway - deferred, never dropped.</summary>
        private const float MaxWaitSeconds = 15f;

        public static IEnumerator WaitForCalm(string what)
        {
            float start = Time.realtimeSinceStartup;
            int calm = 0;

            while (calm < CalmFramesNeeded)
            {
                if (Time.realtimeSinceStartup - start >= MaxWaitSeconds)
                {
                    Plugin.Log?.LogWarning("[NpcPerf] Still not calm after " + MaxWaitSeconds + "s - going ahead with " + what + " anyway.");
                    yield break;
                }

                bool quiet = CoopGate.IsLoadComplete() && Time.unscaledDeltaTime * 1000f <= BusyFrameMs;
                calm = quiet ? calm + 1 : 0;
                yield return null;
            }

            // Only a wait worth mentioning is logged; the usual ten frames are not.
            float waited = Time.realtimeSinceStartup - start;
            if (waited >= 1f)
                Plugin.Log?.LogMessage("[NpcPerf] Waited " + waited.ToString("0.0") + "s for the game to calm before " + what + ".");
        }
    }
}
