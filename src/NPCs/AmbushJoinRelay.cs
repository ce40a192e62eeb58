using System.Collections;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Replays a staged ambush to a player who joins while it is standing.
    ///
    /// The ambush RPCs are not buffered, so a player who joins later would arrive to an empty world.
    /// Polling the room's player count is the hook here, and a replay waits for the load to settle.
    /// </summary>
    public class AmbushJoinRelay : MonoBehaviour
    {
        private const float ReplayDelaySeconds = 15f;

        /// <summary>
        /// How long between checks for a change in the player count.
        /// </summary>
        private const float PollIntervalSeconds = 1f;

        private float _nextPoll;
        /// <summary>
        /// -1 means not sampled yet. The first poll only records the count, so players already in
        /// the room when this starts trigger no replay.
        /// </summary>
        private int _lastPlayerCount = -1;

        private void Update()
        {
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + PollIntervalSeconds;

            CoopGate.Guard("AmbushJoinRelay.Update", Poll);
        }

        private void Poll()
        {
            int count = PhotonNetwork.playerList != null ? PhotonNetwork.playerList.Length : 0;

            if (_lastPlayerCount < 0)
            {
                _lastPlayerCount = count;
                return;
            }

            if (count == _lastPlayerCount) return;

            bool arrived = count > _lastPlayerCount;
            int before = _lastPlayerCount;
            _lastPlayerCount = count;

            // A player leaving only updates the count.
            if (!arrived) return;

            if (!CoopGate.HasHostAuthority()) return;
            if (AmbushNetwork.PlacedCount == 0) return;

            Plugin.Log?.LogMessage("[Ambush] A player joined (" + before + " -> " + count + ") with the ambush " +
                "already standing - it will be replayed to them in " + ReplayDelaySeconds + "s.");

            // Each arrival starts its own replay, so two joins in a row give two replays.
            StartCoroutine(ReplayWhenSettled());
        }

        private IEnumerator ReplayWhenSettled()
        {
            yield return new WaitForSeconds(ReplayDelaySeconds);
            yield return CoopGate.WaitForLoadComplete(30f);

            // Checked again after the wait, since host authority can change during it.
            if (!CoopGate.HasHostAuthority()) yield break;

            // Every remote player gets the placements again, not just the newcomer.
            foreach (PhotonPlayer player in PhotonNetwork.playerList)
            {
                if (player == null || player.IsLocal) continue;
                AmbushNetwork.ResendTo(player);
            }
        }
    }
}
