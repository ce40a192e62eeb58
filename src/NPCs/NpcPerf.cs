using System;
using System.Diagnostics;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Measurement for NPC builds: logs how long each build actually took, stamped
    /// with this machine's role in the session.
    /// </summary>
    public static class NpcPerf
    {
        /// <summary>SOLO / HOST / GUEST - prefixed onto every NPC perf log line.</summary>
        public static string Role
        {
            get
            {
                try
                {
                    // A null room means no Photon session, which counts as SOLO.
                    if (PhotonNetwork.room == null) return "SOLO";
                    return PhotonNetwork.isNonMasterClientInRoom ? "GUEST" : "HOST";
                }
                catch { return "?"; }
            }
        }

        /// <summary>Players in the room right now. 1 = alone.</summary>
        public static int PlayerCount
        {
            // A lookup that throws reports 1, the same as being alone.
            get { try { return PhotonNetwork.room != null ? (PhotonNetwork.playerList?.Length ?? 1) : 1; } catch { return 1; } }
        }

        /// <summary>Runs a body and logs its wall time under a label.</summary>
        public static void Time(string label, Action work)
        {
            // A null body is ignored without logging a time.
            if (work == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            try { work(); }
            catch (Exception e) { Plugin.Log?.LogError("[NpcPerf] '" + label + "' threw: " + e); }
            sw.Stop();
            Plugin.Log?.LogMessage("[NpcPerf] " + Role + " " + label + " took " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + "ms");
        }
    }
}
