/*
 * Debug hotkeys. F9 tears down ritual enemies, heralds, NPCs and world items and then rebuilds
 * them; F10 kills the ritual ambush enemies.
 */
using System.Collections;
using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt
{
    public class TrainerDebug : MonoBehaviour
    {
        public const KeyCode RespawnKey = KeyCode.F9;
        public const KeyCode KillAmbushKey = KeyCode.F10;

        void Update()
        {
            if (Input.GetKeyDown(RespawnKey))
            {
                StartCoroutine(ResetWorldRoutine());
            }

            if (Input.GetKeyDown(KillAmbushKey))
            {
                RitualEnemySpawner.KillAll();
            }
        }

        /// <summary>
        /// The order matters here: NPCs are respawned and settled before world items are reset and
        /// spawned, and each yield waits for the previous routine to finish.
        /// </summary>
        IEnumerator ResetWorldRoutine()
        {
            RitualEnemySpawner.DespawnAll();
            RelicHeralds.DismissAllImmediately();
            NpcSpawnManager.RespawnAll();
            yield return NpcSpawnManager.SettleAllRoutine();
            WorldItemSpawner.ResetAll();
            yield return WorldItemSpawner.SpawnAllRoutine();
        }
    }
}
