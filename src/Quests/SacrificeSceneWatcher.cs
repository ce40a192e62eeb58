/*
 * Polls four times a second while a built scene has not yet been spoken, and on the host starts
 * SacrificeScene.SpeakRoutine once the local player comes within TriggerRadius of TriggerPoint.
 */
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    public class SacrificeSceneWatcher : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 0.25f;

        private float _nextCheck;

        private void Update()
        {
            if (!SacrificeScene.Standing || SacrificeScene.Spoken) return;
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            CoopGate.Guard("SacrificeSceneWatcher", Check);
        }

        private void Check()
        {
            if (!CoopGate.HasHostAuthority()) return;

            Character player = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter()
                : null;
            if (player == null) return;

            // Comparing squared lengths avoids a square root; with a radius of 3 the player must
            // be within 9 squared units.
            if ((player.transform.position - SacrificeScene.TriggerPoint).sqrMagnitude
                > SacrificeScene.TriggerRadius * SacrificeScene.TriggerRadius) return;

            QuestDirector.Run(SacrificeScene.SpeakRoutine());
        }
    }
}
