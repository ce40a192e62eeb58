using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Drives `ConfluxBattle`: while the fight is on, every player dead means a
    /// loss and every spawned enemy dead means a win; once lost, Caber's body is
    /// placed. Only in the chamber's scene.
    /// </summary>
    public class ConfluxBattleWatcher : MonoBehaviour
    {
        /// <summary>Not every frame — just a periodic state check.</summary>
        private const float CheckIntervalSeconds = 0.5f;

        private float _nextCheck;
        /// <summary>
        /// Stops PlaceAftermath from being started on every tick after a loss.
        /// </summary>
        private bool _aftermathPlaced;

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            CoopGate.Guard("ConfluxBattleWatcher", Check);
        }

        private void Check()
        {
            // Host only; clients get the outcome through the shared quest events.
            if (!CoopGate.HasHostAuthority()) return;

            // Outside the chamber the aftermath is forgotten, so it is placed again on return.
            if (SceneManagerHelper.ActiveSceneName != RitualEnemySpawner.Scene)
            {
                _aftermathPlaced = false;
                // Both flags are cleared so the body is placed again on return, unless it has
                // already spoken.
                ConfluxAftermath.Forget();
                return;
            }

            var player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            // Waits until a local player exists, such as while a scene is still loading.
            if (player == null) return;

            // Loss is checked before win, so if both hold in the same tick, the loss counts.
            if (ConfluxBattle.Fighting && ConfluxBattle.EveryPlayerIsDead())
            {
                ConfluxBattle.NoteLost();
                return;
            }

            if (ConfluxBattle.Fighting && RitualEnemySpawner.AllDead)
            {
                ConfluxBattle.NoteWon();
                return;
            }

            // Waits until Fighting is false, which NoteLost sets, so the body is placed from the
            // next tick on.
            if (ConfluxBattle.WasLost && !_aftermathPlaced && !ConfluxBattle.Fighting)
            {
                _aftermathPlaced = true;
                QuestDirector.Run(ConfluxBattle.PlaceAftermath());
            }
        }
    }
}
