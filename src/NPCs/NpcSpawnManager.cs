using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.Quests;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Keeps the mod's NPCs where their placements say. SideLoader spawns each template in its
    /// SceneToSpawn on a scene load by itself; this fills the gaps: it moves an NPC whose place
    /// has changed since, brings back one that was taken away, and takes them all away while a
    /// player joins. Host only, like every spawn.
    /// </summary>
    public static class NpcSpawnManager
    {
        /// <summary>
        /// The NPCs placed by coordinates. Others that belong to the mod (the heralds) are added
        /// through <see cref="RegisterExtraModNpc"/>.
        /// </summary>
        private static readonly List<string> _npcs = new List<string>
        {
            LeftPriestNpc.UID,
            RightPriestNpc.UID,
            MerchantNpc.UID,
            CandleKnightNpc.UID,
            WanderingPaladinNpc.UID,
            WanderingClericNpc.UID,
        };

        /// <summary>
        /// Sent away by <see cref="Despawn"/> for the rest of this visit, so a refresh does not
        /// bring them straight back. Forgotten when the next scene is entered.
        /// </summary>
        private static readonly HashSet<string> _departed = new HashSet<string>();

        /// <summary>Pause between two spawns, so their builds do not land in the same frames.</summary>
        private const float StaggerSeconds = 0.5f;

        /// <summary>How long a fresh spawn gets to drop onto the ground before it is settled.</summary>
        private const float SettleDelaySeconds = 1f;

        /// <summary>Longest wait for removed characters to be gone before their UIDs are spawned again.</summary>
        private const float RemovalTimeoutSeconds = 5f;

        /// <summary>Further than this from its mark, an NPC has fallen or been pushed and is put back.</summary>
        private const float OffMarkMetres = 3f;

        public static void RegisterExtraModNpc(string uid)
        {
            if (string.IsNullOrEmpty(uid) || _npcs.Contains(uid)) return;
            _npcs.Add(uid);
        }

        /// <summary>True for any character spawned from one of the mod's NPC templates.</summary>
        public static bool IsModNpc(Character character)
        {
            if (character == null) return false;
            return _npcs.Contains(character.UID.ToString());
        }

        /// <summary>
        /// Takes the NPC out of the world for the rest of this visit.
        /// </summary>
        public static void Despawn(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            _departed.Add(uid);
            if (Remove(uid))
                Plugin.Log?.LogMessage("[NpcSpawn] '" + uid + "' despawned - it stays away until the area is entered again.");
        }

        /// <summary>
        /// Takes every mod NPC out of the world, without marking any as departed, so
        /// <see cref="SpawnAllStaggeredRoutine"/> can bring the same ones back.
        /// </summary>
        public static void DespawnAll()
        {
            int removed = 0;
            foreach (string uid in _npcs.ToArray())
                if (Remove(uid)) removed++;
            Plugin.Log?.LogMessage("[NpcSpawn] Despawned " + removed + " mod NPC(s).");
        }

        /// <summary>
        /// Removes every mod NPC and places those that belong here afresh, departed ones
        /// included. The new ones come once the old are really gone, a frame or so later, since a
        /// character removed and spawned again under the same UID in one frame would be
        /// unregistered by the old one's destruction. Host only.
        /// </summary>
        public static void RespawnAll()
        {
            if (!CoopGate.HasHostAuthority()) return;

            var leaving = new List<Character>();
            foreach (string uid in _npcs.ToArray())
            {
                Character npc = Find(uid);
                if (npc != null) leaving.Add(npc);
            }
            DespawnAll();
            _departed.Clear();
            QuestDirector.Run(SpawnWhenGone(leaving, SceneManagerHelper.ActiveSceneName));
        }

        private static IEnumerator SpawnWhenGone(List<Character> leaving, string scene)
        {
            float start = Time.realtimeSinceStartup;
            // A destroyed character compares equal to null.
            while (leaving.Exists(c => c != null) && Time.realtimeSinceStartup - start < RemovalTimeoutSeconds)
                yield return null;
            if (SceneManagerHelper.ActiveSceneName != scene || !CoopGate.HasHostAuthority()) yield break;

            int spawned = 0;
            foreach (string uid in _npcs.ToArray())
            {
                NpcPlacement.Placement placement = NpcPlacement.For(uid);
                if (placement == null || !placement.IsIn(scene) || IsStanding(uid)) continue;
                if (Spawn(uid, placement) != null) spawned++;
            }
            Plugin.Log?.LogMessage("[NpcSpawn] Respawned " + spawned + " mod NPC(s) in " + scene + ".");
        }

        public static bool AnyNpcBelongsInActiveScene()
        {
            string scene = SceneManagerHelper.ActiveSceneName;
            foreach (string uid in _npcs)
            {
                if (_departed.Contains(uid)) continue;
                NpcPlacement.Placement placement = NpcPlacement.For(uid);
                if (placement != null && placement.IsIn(scene)) return true;
            }
            return false;
        }

        /// <summary>
        /// Spawns, one at a time, every mod NPC that belongs in this scene and is not standing.
        /// Stops if the scene changes or the host role is lost during a pause.
        /// </summary>
        public static IEnumerator SpawnAllStaggeredRoutine()
        {
            if (!CoopGate.HasHostAuthority()) yield break;
            string scene = SceneManagerHelper.ActiveSceneName;
            int spawned = 0;

            foreach (string uid in _npcs.ToArray())
            {
                if (_departed.Contains(uid) || IsStanding(uid)) continue;
                NpcPlacement.Placement placement = NpcPlacement.For(uid);
                if (placement == null || !placement.IsIn(scene)) continue;

                // The first spawn waits too, so this never lands in the same frame as whatever
                // started it.
                yield return new WaitForSeconds(StaggerSeconds);
                if (SceneManagerHelper.ActiveSceneName != scene || !CoopGate.HasHostAuthority()) yield break;
                if (IsStanding(uid)) continue;

                if (Spawn(uid, placement) != null) spawned++;
            }

            if (spawned > 0)
                Plugin.Log?.LogMessage("[NpcSpawn] " + spawned + " mod NPC(s) placed in " + scene + ".");
        }

        /// <summary>
        /// Once fresh spawns have dropped in, puts each NPC that is far off its mark back on it
        /// and has it take up its template's pose again. NPCs that follow, wander or are held by
        /// a scripted scene are left where they are.
        /// </summary>
        public static IEnumerator SettleAllRoutine()
        {
            if (!CoopGate.HasHostAuthority()) yield break;
            string scene = SceneManagerHelper.ActiveSceneName;
            yield return new WaitForSeconds(SettleDelaySeconds);
            if (SceneManagerHelper.ActiveSceneName != scene || !CoopGate.HasHostAuthority()) yield break;

            int moved = 0;
            foreach (string uid in _npcs.ToArray())
            {
                Character npc = Find(uid);
                if (npc == null || npc.IsDead) continue;
                NpcPlacement.Placement placement = NpcPlacement.For(uid);
                if (placement == null || !placement.IsIn(scene)) continue;
                if (NpcTurnToSpeaker.ScriptedSceneOwns(uid) || IsDriven(npc)) continue;

                if (Vector3.Distance(npc.transform.position, placement.Position) > OffMarkMetres)
                {
                    Plugin.Log?.LogMessage("[NpcSpawn] '" + npc.Name + "' was " + Vector3.Distance(npc.transform.position, placement.Position).ToString("0.0")
                        + "m off its mark - put back at " + placement.Position + ".");
                    npc.Teleport(placement.Position, Quaternion.Euler(placement.Rotation));
                    moved++;
                }
                // The pose cast at spawn can be lost while the character is still being built,
                // so it is cast again once it stands.
                if (NpcPoseRelease.RestPoseOf(npc) != Character.SpellCastType.NONE) NpcPoseRelease.Free(npc);
            }

            if (moved > 0)
                Plugin.Log?.LogMessage("[NpcSpawn] Settled - " + moved + " NPC(s) had to be put back on their marks.");
        }

        /// <summary>
        /// Re-places every coordinate-spawned NPC against its current placement: those that no
        /// longer belong here go, those that now do come, and the new arrivals are settled.
        /// </summary>
        public static IEnumerator RefreshPlacementsRoutine()
        {
            if (!CoopGate.HasHostAuthority()) yield break;
            string scene = SceneManagerHelper.ActiveSceneName;

            foreach (string uid in _npcs.ToArray())
            {
                Character npc = Find(uid);
                if (npc == null) continue;
                NpcPlacement.Placement placement = NpcPlacement.For(uid);
                // Summoned NPCs have no placement and are never moved from here.
                if (placement == null || placement.IsIn(scene)) continue;
                // Someone the player has with him, or that a scene is using, is not pulled away.
                if (NpcTurnToSpeaker.ScriptedSceneOwns(uid) || QuestEscort.IsEscorting(uid)) continue;

                // A stage often changes from inside the NPC's own conversation; it leaves once
                // that is over, not mid-sentence.
                yield return WaitUntilNotTalking(npc);
                if (SceneManagerHelper.ActiveSceneName != scene || !CoopGate.HasHostAuthority()) yield break;
                placement = NpcPlacement.For(uid);
                if (placement == null || placement.IsIn(scene) || npc == null) continue;

                Remove(uid);
                Plugin.Log?.LogMessage("[NpcSpawn] '" + npc.Name + "' belongs in " + placement.Scene + " now, not " + scene + " - despawned.");
            }

            yield return SpawnAllStaggeredRoutine();
            yield return SettleAllRoutine();
        }

        /// <summary>
        /// A new area forgets the departures of the last one, and the templates are brought up to
        /// date before SideLoader spawns from them.
        /// </summary>
        internal static void NoticeSceneEntered()
        {
            _departed.Clear();
            foreach (string uid in _npcs.ToArray())
                NpcPlacement.For(uid);
        }

        private static Character Spawn(string uid, NpcPlacement.Placement placement)
        {
            if (!CustomCharacters.Templates.TryGetValue(uid, out SL_Character template) || template == null)
            {
                Plugin.Log?.LogWarning("[NpcSpawn] '" + uid + "' has no template - it cannot be placed.");
                return null;
            }
            Character npc = template.Spawn(placement.Position, placement.Rotation);
            if (npc == null)
                Plugin.Log?.LogWarning("[NpcSpawn] '" + uid + "' was not spawned at " + placement + ".");
            else
                Plugin.Log?.LogMessage("[NpcSpawn] '" + npc.Name + "' placed at " + placement + ".");
            return npc;
        }

        private static IEnumerator WaitUntilNotTalking(Character npc)
        {
            DialogueStarter starter = npc.GetComponentInChildren<DialogueStarter>(true);
            if (starter == null || starter.DialogueController == null) yield break;
            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            // No wait for a conversation to begin: only one already open is waited out.
            yield return NpcDialogue.WaitWhileTalking(player, starter.DialogueController, 0f, -1f);
        }

        private static bool Remove(string uid)
        {
            Character npc = Find(uid);
            if (npc == null) return false;
            CustomCharacters.DestroyCharacterRPC(npc);
            return true;
        }

        private static Character Find(string uid)
        {
            return CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
        }

        private static bool IsStanding(string uid) => Find(uid) != null;

        /// <summary>Following, wandering or handed to something else by QuestEscort.</summary>
        private static bool IsDriven(Character npc)
        {
            QuestEscort escort = npc.GetComponent<QuestEscort>();
            return escort != null && (escort.Escorting || escort.Wandering || escort.Suspended);
        }
    }
}
