/*
 * Watches the player count of the Photon room on a half-second poll. When the count rises and this
 * instance has host authority, it despawns the mod's NPCs and raises the static SpawningSuppressed
 * flag. A coroutine then waits in turn for the load to complete (at most 120 s), a fixed 12 s and
 * NpcPacing calm. After that it respawns the NPCs staggered, settles them and restarts the
 * candle-knight escort if one was active. When the coroutine ends, the finally block clears both
 * _restoring and SpawningSuppressed.
 */
namespace Champions_of_Elatt.NPCs;

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NpcCoopJoinGuard : MonoBehaviour
{
    /// <summary>
    /// -1 means no count has been seen yet, so the first poll only records a baseline and the
    /// players already present at startup never count as a join.
    /// </summary>
    private int _lastPlayerCount = -1;
    private const float PollIntervalSeconds = 0.5f;
    private const float JoinTimeoutSeconds = 120f;
    private float _nextPoll;
    private bool _restoring;
    public static bool SpawningSuppressed { get; private set; }

    private void Update()
    {
        if (Time.time < _nextPoll) return;
        _nextPoll = Time.time + PollIntervalSeconds;
        CoopGate.Guard("NpcCoopJoinGuard.Update", Poll);
    }

    private void Poll()
    {
        int count = CurrentPlayerCount();
        // Takes the baseline and returns.
        if (_lastPlayerCount < 0) { _lastPlayerCount = count; return; }
        if (count == _lastPlayerCount) return;

        bool playerJoined = count > _lastPlayerCount;
        // The count is stored before the authority check, so a non-host keeps it current and
        // compares against a fresh value if it later gains authority.
        _lastPlayerCount = count;
        if (!CoopGate.HasHostAuthority()) return;
        if (!playerJoined) return;
        // A second join while a restore is pending is recorded but does nothing, because the
        // running coroutine already covers it.
        if (_restoring) return;
        Plugin.Log?.LogMessage($"[NpcJoinGuard] A player is joining ({count} in room) - despawning the mod's NPCs so the guest has no custom characters or items to sync during its load.");
        SpawningSuppressed = true;
        // Read before DespawnAll so that the escort state from before the despawn is the one
        // restored later.
        bool caberWasEscorting = Quests.QuestEscort.IsEscorting("ChampionsOfElatt_CandleKnight");
        NpcSpawnManager.DespawnAll();
        StartCoroutine(RestoreWhenJoinComplete(caberWasEscorting));
    }

    private IEnumerator RestoreWhenJoinComplete(bool caberWasEscorting)
    {
        _restoring = true;
        try
        {
            yield return CoopGate.WaitForLoadComplete(JoinTimeoutSeconds);
            yield return new WaitForSeconds(12f);
            yield return NpcPacing.WaitForCalm("respawning NPCs after a join");

            // Authority is checked again because it can change during the long wait.
            if (CoopGate.HasHostAuthority())
            {
                if (!NpcSpawnManager.AnyNpcBelongsInActiveScene())
                {
                    Plugin.Log?.LogMessage($"[NpcJoinGuard] Join finished, and none of the mod's NPCs belong in {SceneManagerHelper.ActiveSceneName} - nothing to restore.");
                }
                else
                {
                    Plugin.Log?.LogMessage($"[NpcJoinGuard] Join complete - respawning the mod's NPCs in {SceneManagerHelper.ActiveSceneName}.");
                    yield return StartCoroutine(NpcSpawnManager.SpawnAllStaggeredRoutine());
                    yield return StartCoroutine(NpcSpawnManager.SettleAllRoutine());
                    RestoreEscort(caberWasEscorting);
                }
            }
        }
        finally
        {
            _restoring = false;
            SpawningSuppressed = false;
        }
    }

    private static void RestoreEscort(bool caberWasEscorting)
    {
        if (!caberWasEscorting) return;
        // Uses the first local character as leader; with no CharacterManager or no local
        // character, the escort is not restored.
        Character leader = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        if (leader == null) return;
        if (Quests.QuestEscort.Begin("ChampionsOfElatt_CandleKnight", leader))
        {
            Plugin.Log?.LogMessage("[NpcJoinGuard] Caber was following before the join - he is again.");
            return;
        }
        Plugin.Log?.LogWarning("[NpcJoinGuard] Caber was following before the join but could not be put back to it - the player will have to ask him again.");
    }

    private static int CurrentPlayerCount()
    {
        try
        {
            // Outside a room the count is 1, so solo play stays at a constant count and never
            // triggers a despawn.
            if (PhotonNetwork.room == null) return 1;
            PhotonPlayer[] players = PhotonNetwork.playerList;
            return players != null ? players.Length : 1;
        }
        catch { return 1; }
    }
}
