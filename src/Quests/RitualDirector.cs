using System;
using System.Collections;
using System.Linq;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// What happens on the night of the rite.
    ///
    /// In one case the player is taught the rite and performs it. In the other, Paladin Caber
    /// takes the catalyst, walks to the leyline and performs it himself. In both cases the
    /// completed rite leads into the aftermath.
    /// </summary>
    public static class RitualDirector
    {
        // ---------- movement ----------

        /// <summary>Caber's walking pace while he goes to the leyline - 50%.</summary>
        public const float WalkSpeed = 0.5f;

        /// <summary>Close enough to "at the leyline".</summary>
        public const float ArriveRadius = 1.5f;

        /// <summary>How far he must have come since his closest approach to call it progress.</summary>
        private const float ProgressEpsilon = 0.15f;

        /// <summary>How long he may make no progress before he is treated as arrived where the walk ended.</summary>
        private const float StuckSeconds = 4f;

        /// <summary>A ceiling on the whole walk.</summary>
        public const float WalkTimeoutSeconds = 45f;

        /// <summary>Beat between arrival and the performance.</summary>
        public const float PauseBeforeRitual = 1.5f;

        /// <summary>The offset reported with his arrival facing.</summary>
        public const float ArrivalFacingOffsetDegrees = 0f;
        /// <summary>
        /// Yaw in degrees used for his arrival facing. This constant is not read anywhere:
        /// FaceOutward levels his current facing instead.
        /// </summary>
        public const float ArrivalFacingAbsoluteDegrees = -1f;

        /// <summary>
        /// How often Walk re-sends the destination to the AI. With 0.5 and a 45 second ceiling, the
        /// order is re-issued at most about 90 times.
        /// </summary>
        private const float DestinationRefreshSeconds = 0.5f;

        /// <summary>How close Caber must be to the player before the aftermath conversation is opened.</summary>
        public const float AftermathTalkRadius = 3f;

        /// <summary>Beat between the rite completing and the aftermath starting.</summary>
        public const float AftermathStartDelay = 2.5f;

        /// <summary>If he never gets close, the conversation is opened anyway after this long.</summary>
        public const float AftermathTimeoutSeconds = 90f;

        /// <summary>How long to wait for Caber's Character to be found after the rite.</summary>
        public const float CaberWaitSeconds = 45f;

        /// <summary>
        /// Not read anywhere: ForceDialogue is given no timeout here.
        /// </summary>
        private const float DialogueTimeoutSeconds = 8f;

        /// <summary>
        /// Hook may be called more than once. This flag keeps OnRiteComplete from being subscribed
        /// twice, which would spawn the enemies twice and start two aftermaths.
        /// </summary>
        private static bool _hooked;

        /// <summary>Music held from the moment the rite is assigned.</summary>
        public const string ApproachMusic = "BGM_CombatMinibossDLC1";

        /// <summary>A toast shown a short while after AnnounceDescent is called.</summary>
        public const string DescentAnnouncement = "Descend and confront the Shape of Nightmares";
        /// <summary>
        /// Seconds from AnnounceDescent to the toast.
        /// </summary>
        public const float DescentAnnouncementDelay = 2f;

        /// <summary>Keeps the aftermath from running twice at once.</summary>
        private static bool _aftermathRunning;

        /// <summary>Close enough to his mark for WalkToMark.</summary>
        public const float MarkArriveRadius = 2.5f;

        /// <summary>Where the ritual happens.</summary>
        public static Vector3 RitualSpot => RitesOfAscensionRequirements.RitualPosition;

        /// <summary>The Catalyst the rite consumes.</summary>
        public static int CatalystItemID => RitesOfAscensionRequirements.RequiredWeaponID;

        /// <summary>
        /// Returns null when there is no CharacterManager. Every caller checks for that before
        /// using the player.
        /// </summary>
        private static Character LocalPlayer
        {
            get
            {
                if (CharacterManager.Instance != null)
                    return CharacterManager.Instance.GetFirstLocalCharacter();
                return null;
            }
        }

        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            RitesOfAscensionRitual.Completed += OnRiteComplete;
        }

        /// <summary>
        /// Returns at once. The toast appears DescentAnnouncementDelay seconds later, from a
        /// routine run by QuestDirector.
        /// </summary>
        public static void AnnounceDescent()
        {
            QuestDirector.Run(AnnounceDescentRoutine());
        }

        private static IEnumerator AnnounceDescentRoutine()
        {
            yield return new WaitForSeconds(DescentAnnouncementDelay);
            CoopVFX.Notify(DescentAnnouncement);
        }

        /// <summary>The player performs the rite: teach it to them and record that it is theirs.</summary>
        public static void TeachPlayer()
        {
            Character player = LocalPlayer;
            // Without a player or inventory there is nothing to teach, and nothing is recorded
            // either: the performer record, the held music and the quest notice are all skipped.
            if (player == null || player.Inventory == null)
            {
                Plugin.Log?.LogWarning("[Ritual] No local player to teach.");
                return;
            }

            CharacterSkillKnowledge knowledge = player.Inventory.SkillKnowledge;
            // If the skill knowledge is missing, the rite is granted anyway rather than skipped.
            if (knowledge == null || !knowledge.IsItemLearned(RitesOfAscensionSkill.RitesOfAscensionID))
            {
                player.Inventory.ReceiveSkillReward(RitesOfAscensionSkill.RitesOfAscensionID);
                Plugin.Log?.LogMessage("[Ritual] Player taught Rites of Ascension.");
                // The toast is cosmetic, so a failing UI must not stop the choice from being
                // recorded below.
                try { player.CharacterUI?.ShowInfoNotification("Learned: Rites of Ascension"); } catch { }
            }
            else
            {
                Plugin.Log?.LogMessage("[Ritual] Player already knows the rite - recording the choice anyway.");
            }

            // The music, the performer and the quest notice are set even when the rite was already
            // known, so picking this route again still overwrites an earlier Caber record.
            ConfluxBossMusic.HoldUntilReleased(ApproachMusic);
            RitualPerformer.NotePlayer();
            RelicHunterQuest.NoticeRiteAssigned(true);
        }

        /// <summary>Caber performs the rite: he takes the catalyst, learns the rite, walks to the
        /// leyline and performs it there.</summary>
        public static void CaberPerforms()
        {
            // Caber is looked up by his character UID. If he is absent, nothing is recorded or
            // taken, and the catalyst stays with the player.
            Character caber = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter("ChampionsOfElatt_CandleKnight") : null;
            if (caber == null)
            {
                Plugin.Log?.LogWarning("[Ritual] Paladin Caber is not in the scene - cannot hand over.");
                return;
            }

            // The choice is recorded before the handover and the walk, so it stands even if
            // equipping, teaching or the walk later fails.
            RitualPerformer.NoteCaber();
            RelicHunterQuest.NoticeRiteAssigned(false);
            HandOverCatalyst(caber);
            TeachCaber(caber);
            QuestDirector.Run(WalkThenPerform(caber));
        }

        /// <summary>Takes every catalyst from the player and equips a fresh one on Caber.</summary>
        private static void HandOverCatalyst(Character caber)
        {
            Character player = LocalPlayer;
            // The player's catalysts are destroyed before the prefab is checked. If the prefab is
            // missing or equipping throws, they are gone and Caber gets none.
            int taken = player != null ? RitesOfAscensionRitual.DestroyEveryCatalyst(player) : 0;
            Equipment catalyst = (ResourcesPrefabManager.Instance != null ? ResourcesPrefabManager.Instance.GetItemPrefab(CatalystItemID) : null) as Equipment;

            if (catalyst != null && caber.Inventory != null)
            {
                try
                {
                    caber.Inventory.EquipInstantiate(catalyst);
                    Plugin.Log?.LogMessage("[Ritual] Catalyst handed over (" + taken + " taken from the player, Brand equipped on Caber).");
                    // Success returns here, so the summary line below logs only on the failure
                    // paths.
                    return;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage("[Ritual] Could not equip the catalyst on Caber: " + ex.Message);
                }
            }
            else
            {
                Plugin.Log?.LogWarning("[Ritual] Catalyst " + CatalystItemID + " is missing or not Equipment.");
            }

            Plugin.Log?.LogMessage("[Ritual] " + taken + " catalyst(s) taken from the player.");
        }

        private static void TeachCaber(Character caber)
        {
            if (caber.Inventory == null) return;

            try
            {
                caber.Inventory.ReceiveSkillReward(RitesOfAscensionSkill.RitesOfAscensionID);
                Plugin.Log?.LogMessage("[Ritual] Caber taught Rites of Ascension.");
            }
            catch (Exception ex)
            {
                // A failure to teach is only logged. WalkThenPerform still calls Perform directly,
                // so the rite does not depend on his knowing it.
                Plugin.Log?.LogMessage("[Ritual] Could not teach Caber the rite (" + ex.Message + ") - performing it directly anyway.");
            }
        }

        /// <summary>Walk Caber to the leyline, face him, and have him perform the rite.</summary>
        private static IEnumerator WalkThenPerform(Character caber)
        {
            ConfluxBossMusic.HoldUntilReleased(ApproachMusic);
            // Escorting is suspended so that following the player does not fight the walk to the
            // leyline.
            QuestEscort.Suspend("ChampionsOfElatt_CandleKnight");

            SilenceAIStates(caber);
            CharacterAI ai = caber.GetComponent<CharacterAI>();
            // Without an AI he cannot be walked, so he is placed directly. Both branches then
            // continue to the pause and the rite.
            if (ai == null) { Plugin.Log?.LogMessage("[Ritual] Caber has no CharacterAI - placing him at the leyline."); Place(caber, RitualSpot); }
            else yield return Walk(caber, ai, RitualSpot, ArriveRadius, true);

            yield return new WaitForSeconds(PauseBeforeRitual);
            // Unity's overloaded == makes this true once his object has been destroyed during the
            // walk or the pause.
            if (caber == null) yield break;

            FaceOutward(caber);
            Plugin.Log?.LogMessage("[Ritual] Caber begins the rite at " + caber.transform.position + " (alive=" + !caber.IsDead + ", active=" + caber.gameObject.activeInHierarchy + ").");
            // Completion is reported through RitesOfAscensionRitual.Completed, which leads to
            // OnRiteComplete and the aftermath.
            RitesOfAscensionRitual.Perform(caber);
        }

        /// <summary>
        /// Walk a Character to a point by driving their CharacterAI.
        /// </summary>
        private static IEnumerator Walk(Character caber, CharacterAI ai, Vector3 target, float arriveRadius, bool placeOnArrival)
        {
            // Real time is used throughout, so the stall and timeout limits keep running even when
            // the game's time scale is slowed or paused.
            float start = Time.realtimeSinceStartup;
            // Starting at 0 makes the first loop pass issue the destination at once.
            float refreshAt = 0;

            // His walking pace while he goes to the mark.
            try { ai.SpeedModif = WalkSpeed; } catch { }

            Plugin.Log?.LogMessage("[Ritual] Caber setting off for the leyline (" + Vector3.Distance(caber.transform.position, target).ToString("0.0") + "m).");

            // Progress counts only when he beats his best distance by ProgressEpsilon. Going 4s
            // without that ends the walk. For example, a best of 10.0m needs under 9.85m to reset
            // the timer.
            float closest = float.MaxValue;
            float lastProgress = Time.realtimeSinceStartup;
            // Reports are throttled to one every 2s.
            float lastReport = 0;
            bool stalled = false;

            while (caber != null && Time.realtimeSinceStartup - start < WalkTimeoutSeconds)
            {
                float remaining = Vector3.Distance(caber.transform.position, target);
                // Arrival is checked first, so a walk that starts inside the radius never issues a
                // destination.
                if (remaining <= arriveRadius) break;

                if (remaining < closest - ProgressEpsilon)
                {
                    closest = remaining;
                    lastProgress = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - lastProgress > StuckSeconds)
                {
                    stalled = true;
                    if (Plugin.Log != null) Plugin.Log.LogMessage("[Ritual] Caber has stopped closing (" + remaining.ToString("0.0") + "m out, no progress for " + StuckSeconds + "s) - treating that as arrived. He got as far as " + caber.transform.position + " - if this repeats, THAT is the reachable spot.");
                    break;
                }

                if (Time.realtimeSinceStartup >= lastReport) { lastReport = Time.realtimeSinceStartup + 2f; if (Plugin.Log != null) Plugin.Log.LogMessage("[Ritual] Caber walking - " + remaining.ToString("0.0") + "m to go."); }

                // Re-issue the destination every half second until he arrives.
                float now = Time.realtimeSinceStartup;
                if (now >= refreshAt)
                {
                    refreshAt = now + DestinationRefreshSeconds;
                    // The look target is re-sent together with the destination, so he keeps facing
                    // the spot while he walks.
                    try { ai.SetDestination(target, true); ai.CurrentLookTarget = target; } catch { }
                }

                yield return null;
            }

            // These run on every exit path (arrival, stall or timeout), so the AI never keeps the
            // reduced walking pace.
            try { ai.StopMovement(); } catch { }
            try { ai.SpeedModif = 1f; } catch { }

            if (caber == null) yield break;

            float shortfall = Vector3.Distance(caber.transform.position, target);
            // The ritual walk snaps him onto the spot whenever he is more than 5cm off. WalkToMark
            // passes false and settles him with its own Teleport instead.
            if (placeOnArrival && shortfall > 0.05f)
            {
                if (Plugin.Log != null) Plugin.Log.LogMessage("[Ritual] Caber " + (stalled ? "stalled" : "finished") + " " + shortfall.ToString("0.0") + "m from his destination - placing him on it.");
                Place(caber, target);
            }
            else
            {
                // He arrived on his destination.
                if (Plugin.Log != null) Plugin.Log.LogMessage("[Ritual] Caber is on his destination.");
            }
        }

        /// <summary>Switch off Caber's AI states and his wandering while he is taken out of his
        /// role, without taking his walk away from him.</summary>
        private static void SilenceAIStates(Character caber)
        {
            // Inactive children are included too, so that no state can come back on later.
            // RestoreForCombat re-enables them the same way.
            foreach (AIState state in caber.GetComponentsInChildren<AIState>(true))
            {
                if (state != null && state.enabled)
                    state.enabled = false;
            }

            foreach (AISWander wander in caber.GetComponentsInChildren<AISWander>(true))
            {
                if (wander == null) continue;
                wander.FollowTransform = null;
                wander.AutoFollowPlayer = false;
                // A wander range of zero keeps his wandering from pulling him off his destination.
                // Movement through CharacterAI is left alone.
                wander.Range = 0f;
            }
        }

        /// <summary>Put him on a position and stop any movement.</summary>
        private static void Place(Character caber, Vector3 destination)
        {
            // Setting the transform directly does not turn him and does not go through
            // Character.Teleport.
            caber.transform.position = destination;

            CharacterAI ai = caber.GetComponent<CharacterAI>();
            if (ai != null) { try { ai.StopMovement(); } catch { } }
        }

        /// <summary>DEV ONLY - spawns the ritual enemies and brings Caber to the player.</summary>
        public static void DebugSetUpPostRitual()
        {
            QuestDirector.Run(RitualEnemySpawner.SpawnAllRoutine());
            try { QuestDirector.Run(BringCaberToPlayer()); }
            catch (Exception ex) { Plugin.Log?.LogError("[Ritual] DEV: could not bring Caber over: " + ex); }
        }

        /// <summary>DEV ONLY - Caber appears behind the player and follows them, docile.</summary>
        private static IEnumerator BringCaberToPlayer()
        {
            Character player = LocalPlayer;
            Character caber = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter("ChampionsOfElatt_CandleKnight") : null;
            if (player == null || caber == null)
            {
                Plugin.Log?.LogWarning("[Ritual] DEV: no Caber or no player to bring him to.");
                yield break;
            }

            QuestEscort.Resume("ChampionsOfElatt_CandleKnight");

            Vector3 spot = player.transform.position - player.transform.forward * 1.5f;
            try { caber.Teleport(spot, player.transform.rotation); }
            catch (Exception ex) { Plugin.Log?.LogMessage("[Ritual] DEV: could not teleport Caber: " + ex.Message); }

            yield return null;

            QuestEscort.BeginDocile("ChampionsOfElatt_CandleKnight", player);
            Plugin.Log?.LogMessage("[Ritual] DEV: Caber brought to the player, docile.");
        }

        private static void OnRiteComplete(Character performer)
        {
            // Only the host spawns enemies and advances the quest, so the world is not changed
            // once per client.
            if (!CoopGate.HasHostAuthority())
            {
                Plugin.Log?.LogMessage("[Ritual] A co-op guest finished the rite - the world is not theirs to change. Nothing spawned, nothing advanced.");
                return;
            }

            RelicHunterQuest.NoticeBladeForged();
            QuestDirector.Run(RitualEnemySpawner.SpawnAllRoutine());
            QuestDirector.Run(AftermathRoutine());
        }

        /// <summary>After the rite Caber follows the player, and once he is close the aftermath
        /// conversation is opened.</summary>
        private static IEnumerator AftermathRoutine()
        {
            // A second completion while this routine is still running is ignored. The flag is
            // cleared only at the very end, so any early yield break leaves it set, and every
            // later aftermath is skipped.
            if (_aftermathRunning) yield break;
            _aftermathRunning = true;

            // Tolerates Caber being missing for a while after the rite, for up to
            // CaberWaitSeconds.
            yield return new WaitForSeconds(AftermathStartDelay);

            Character caber = null;
            float waitStartedAt = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - waitStartedAt < CaberWaitSeconds)
            {
                caber = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter("ChampionsOfElatt_CandleKnight") : null;
                if (caber != null) break;
                yield return null;
            }

            Character player = LocalPlayer;
            if (caber == null || player == null)
            {
                Plugin.Log?.LogWarning("[Ritual] Cannot run the aftermath - " + (caber == null ? "Caber never came back" : "the player is missing") + ".");
                yield break;
            }

            QuestEscort.Resume("ChampionsOfElatt_CandleKnight");
            QuestEscort.BeginDocile("ChampionsOfElatt_CandleKnight", player);
            Plugin.Log?.LogMessage("[Ritual] Caber is now following the player, docile.");

            // Once the conversation has played, he still follows the player, but it is not opened
            // again.
            if (RelicHunterQuest.HasAftermathPlayed)
            {
                Plugin.Log?.LogMessage("[Ritual] Aftermath already spoken - following without it.");
                yield break;
            }

            float started = Time.realtimeSinceStartup;
            // After 90s the conversation is opened at whatever distance he is at, rather than
            // being lost.
            while (Time.realtimeSinceStartup - started < AftermathTimeoutSeconds)
            {
                if (caber == null || player == null) yield break;
                if (Vector3.Distance(caber.transform.position, player.transform.position) <= AftermathTalkRadius) break;
                yield return null;
            }

            if (caber == null || player == null) yield break;

            float distance = Vector3.Distance(caber.transform.position, player.transform.position);
            if (distance > AftermathTalkRadius)
                Plugin.Log?.LogMessage("[Ritual] Caber never closed to " + AftermathTalkRadius.ToString() + "m (" + distance.ToString("0.0") + "m) - speaking anyway rather than losing the scene.");

            yield return OpenAftermathDialogue(caber, player);
            _aftermathRunning = false;
        }

        private static IEnumerator OpenAftermathDialogue(Character caber, Character player)
        {
            Plugin.Log?.LogMessage("[Ritual] Opening the aftermath conversation.");
            yield return NpcDialogue.ForceDialogue(caber, player, null);
        }

        /// <summary>The yaw Caber was turned to when he began the rite.</summary>
        public static float? LastRiteFacingY { get; private set; }

        /// <summary>Walk Caber to a mark, settle him on it facing facingY, and optionally hold him there.</summary>
        /// <param name="facingY">The yaw, in degrees, he is given on the mark.</param>
        public static IEnumerator WalkToMark(Character caber, Vector3 destination, float facingY, bool holdOnArrival = false)
        {
            if (caber == null) yield break;
            QuestEscort.Suspend("ChampionsOfElatt_CandleKnight");
            SilenceAIStates(caber);

            CharacterAI ai = caber.GetComponent<CharacterAI>();
            if (ai == null)
            {
                try { caber.Teleport(destination, Quaternion.Euler(0f, facingY, 0f)); } catch { }
                Plugin.Log?.LogMessage("[Ritual] Caber has no CharacterAI - placed at his mark."); yield break;
            }

            yield return Walk(caber, ai, destination, MarkArriveRadius, false);
            if (caber == null) yield break;

            // The walk stops within MarkArriveRadius. The teleport then puts him exactly on the
            // mark with the facing he was given.
            try { caber.Teleport(destination, Quaternion.Euler(0f, facingY, 0f)); }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ritual] Could not settle Caber on his mark (" + ex.Message + ") - leaving him where the walk ended."); caber.transform.rotation = Quaternion.Euler(0f, facingY, 0f);
            }
            // Re-anchors the AI's start position to the mark, so that the AI does not pull him
            // back to where he was before.
            try { ai.InitStartPos(); } catch { }

            // He stays held in ConfluxStasis until something outside this method releases him.
            if (holdOnArrival) ConfluxStasis.Add(caber);

            Plugin.Log?.LogMessage("[Ritual] Caber is on his mark " + caber.transform.position + ", facing " + facingY.ToString("0") + " degrees" + (holdOnArrival ? " - held until the unleash." : "."));
        }

        /// <summary>Give Caber his AI states and full speed back so he can fight.</summary>
        public static void RestoreForCombat(Character caber)
        {
            if (caber == null) return;
            try
            {
                foreach (AIState s in caber.GetComponentsInChildren<AIState>(true))
                    if (s != null && !s.enabled) s.enabled = true;
                CharacterAI ai = caber.GetComponent<CharacterAI>();
                if (ai != null) { ai.SpeedModif = 1f; try { ai.InitStartPos(); } catch { } }
                Plugin.Log?.LogMessage("[Ritual] Caber's AI states are back on - he can fight.");
            }
            catch (Exception ex) { Plugin.Log?.LogMessage("[Ritual] Could not restore Caber for combat: " + ex.Message); }
        }

        /// <summary>Level Caber's facing to the way he is already looking and remember the yaw.</summary>
        private static void FaceOutward(Character caber)
        {
            Vector3 fwd = caber.transform.forward;
            fwd.y = 0f;
            // A forward vector that is almost vertical has no usable yaw. LastRiteFacingY then
            // keeps its previous value, or stays null.
            if (fwd.sqrMagnitude < 0.01f) return;   // no usable reading - leave his rotation alone

            Quaternion q = Quaternion.LookRotation(fwd.normalized);
            caber.transform.rotation = q;

            LastRiteFacingY = q.eulerAngles.y;
            // No offset is actually added; the constant is only included in the log.
            Plugin.Log?.LogMessage("[Ritual] Caber facing set to " + q.eulerAngles.y.ToString("0") + " degrees (" + ArrivalFacingOffsetDegrees.ToString() + " offset applied).");
        }
    }
}
