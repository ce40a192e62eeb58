using System.Collections;
using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Coroutine host for quest routines and the screen fades around them.
    /// </summary>
    public class QuestDirector : MonoBehaviour
    {
        public const float FadeSeconds = 0.6f;
        public const float HoldBlackSeconds = 0.5f;

        private static QuestDirector _instance;

        public static void Ensure(GameObject host)
        {
            // Only the first host gets the component; later calls keep using it even when passed a
            // different object.
            if (_instance != null) return;
            _instance = host.AddComponent<QuestDirector>();
        }

        public static void Run(IEnumerator routine)
        {
            // A null routine is ignored silently, unlike a missing director, which logs a warning.
            if (routine == null) return;

            if (_instance == null)
            {
                Plugin.Log?.LogWarning("[QuestDirector] Not initialised - a quest routine was dropped.");
                return;
            }
            _instance.StartCoroutine(routine);
        }

        /// <summary>
        /// The game's own fade, optionally relayed to the other clients.
        /// </summary>
        public static void Fade(bool toBlack, float seconds, string owner, bool relay = true)
        {
            MenuManager mm = MenuManager.Instance;
            if (mm == null) return;
            try
            {
                // The game's call takes a fade-in flag, so toBlack is inverted here and in the
                // relay.
                mm.OnReceiveFade(!toBlack, seconds, owner);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[QuestDirector] Fade failed: " + ex.Message);
            }

            // A local fade that throws is logged, and the relay is still attempted.
            if (relay) RelayFade(toBlack, seconds, owner);
        }

        /// <summary>
        /// Tells every other client to fade to match, through the game's own NodeCanvasFade RPC.
        /// </summary>
        private static void RelayFade(bool toBlack, float seconds, string owner)
        {
            try
            {
                if (PhotonNetwork.room == null) return;                 // single player
                // With fewer than two players there is nobody else to relay to.
                if (PhotonNetwork.playerList == null || PhotonNetwork.playerList.Length < 2) return;

                RPCManager rpc = Global.RPCManager;
                if (rpc == null || rpc.photonView == null) return;
                // The local copy is driven directly above, so it must not be fired twice.
                rpc.photonView.RPC("NodeCanvasFade",
                    PhotonTargets.Others,
                    !toBlack, seconds, owner ?? "");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[QuestDirector] The fade could not be relayed and was contained: " + ex.Message);
            }
        }

        /// <summary>
        /// Fades to black, despawns the NPC while the screen is covered, then fades back in.
        /// </summary>
        public static IEnumerator DepartRoutine(string uid, string fadeOwner)
        {
            Fade(true, FadeSeconds, fadeOwner);
            // The despawn waits until the fade to black has had its full duration, so the NPC
            // vanishes while the screen is covered.
            yield return new WaitForSeconds(FadeSeconds);

            // Guests still run the fades to stay in step; only the host despawns.
            if (CoopGate.HasHostAuthority()) NpcSpawnManager.Despawn(uid);
            yield return new WaitForSeconds(HoldBlackSeconds);
            Fade(false, FadeSeconds, fadeOwner);
        }

        /// <summary>
        /// Re-places every coordinate-spawned NPC. Host only.
        /// </summary>
        public static void RefreshPlacements()
        {
            if (!CoopGate.HasHostAuthority()) return;
            Run(NpcSpawnManager.RefreshPlacementsRoutine());
        }
    }
}
