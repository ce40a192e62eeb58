using System;
using System.Collections;
using BepInEx.Logging;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt
{
    public static class CoopGate
    {
        public static bool BackgroundSceneLoad;

        /// <summary>True only for a client that is in a Photon room and is not the master client.</summary>
        public static bool IsConfirmedClient()
        {
            // If Photon throws, for example when it is not set up, the player is treated as not a
            // client.
            try { return PhotonNetwork.isNonMasterClientInRoom; } catch { return false; }
        }

        /// <summary>The inverse of IsConfirmedClient: host, single player, or Photon
        /// not available at all.</summary>
        public static bool HasHostAuthority()
        {
            // Fails open the other way: if Photon throws, the player is treated as having host
            // authority.
            try { return !PhotonNetwork.isNonMasterClientInRoom; } catch { return true; }
        }

        /// <summary>Whether the network level loader reports loading done, all players ready
        /// and gameplay not paused. Read-only, no patch.</summary>
        public static bool IsLoadComplete()
        {
            var nll = NetworkLevelLoader.Instance;
            // A missing loader means no load is running, so there is nothing to wait for.
            if (nll == null) return true; // not during a networked load at all
            // A throw while a loader exists counts as not done, so callers keep waiting until the
            // timeout.
            try { return nll.IsOverallLoadingDone && nll.AllPlayerReadyToContinue && !nll.IsGameplayPaused; } catch { return false; }
        }

        /// <summary>Wait, one frame at a time, until IsLoadComplete is true - or the timeout hits.</summary>
        public static IEnumerator WaitForLoadComplete(float timeoutSeconds = 30f)
        {
            float waitStart = Time.realtimeSinceStartup;
            // Uses realtimeSinceStartup, so the timeout still runs out while game time is paused.
            // The loop ends quietly on timeout, and callers cannot tell it apart from a real
            // completion.
            while (!IsLoadComplete() && Time.realtimeSinceStartup - waitStart < timeoutSeconds)
            {
                yield return null;
            }
        }

        /// <summary>Run <paramref name="action"/> inside its own exception boundary, logging and
        /// containing any exception so later scene callbacks still run.</summary>
        public static void Guard(string label, Action action)
        {
            // Perf.Stop runs in finally, so timing is recorded whether or not the action throws.
            long perf = Perf.Start();
            try { action(); }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[CoopGate] '{label}' threw during a scene callback and was contained " +
                    $"(this would otherwise have cancelled later sceneLoaded subscribers and hung the load): " +
                    $"{ex}");
            }
            finally { Perf.Stop(label, perf); }
        }
    }
}
