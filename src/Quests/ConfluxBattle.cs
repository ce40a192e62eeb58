using System;
using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Stage 4's ambush fight at the Conflux Chamber. `Init()` registers its own
    /// two outcome quest events (`.won`/`.lost`); the watcher that drives it is
    /// `ConfluxBattleWatcher`.
    /// </summary>
    public static class ConfluxBattle
    {
        /// <summary>Delay before the fight is unleashed.</summary>
        public const float UnleashDelay = 3f;

        /// <summary>Exalted Blade item id.</summary>
        public const int ExaltedBladeID = -1961;

        /// <summary>How long a Herald takes to revive.</summary>
        public const float HeraldReviveSeconds = 6f;

        /// <summary>Pause on the won chamber before it fades out and is cleared.</summary>
        public const float VictoryPauseSeconds = 10f;

        /// <summary>Set if the scene's player(s) died during the fight.</summary>
        public const string LostEventUID = "championsofelatt.conflux.lost";

        /// <summary>Set once every enemy that spawned during this battle is dead — checked by `ConfluxBattleWatcher`.</summary>
        public const string WonEventUID = "championsofelatt.conflux.won";

        /// <summary>
        /// Null if registration fails in Init; Set then records nothing.
        /// </summary>
        private static QuestEventSignature _lostSignature;
        private static QuestEventSignature _wonSignature;

        /// <summary>The physical barrier, raised when the fight starts.</summary>
        private static GameObject _combatBarrier;

        /// <summary>How many sections make up the barrier wall.</summary>
        public const int BarrierWallCount = 5;

        /// <summary>How wide the sections span, centered on <see cref="BarrierPosition"/>.</summary>
        public const float BarrierWallSpan = 8f;

        /// <summary>Which direction the barrier sections face.</summary>
        public const float BarrierWallFacing = 90f;

        /// <summary>How far above <see cref="BarrierPosition"/> the barrier sections stand.</summary>
        public const float BarrierWallHeight = 0f;

        /// <summary>Every faction a spawned enemy currently uses, de-duplicated.</summary>
        private static Character.Factions[] LiveEnemyFactions()
        {
            var found = new List<Character.Factions>();
            foreach (Character e in RitualEnemySpawner.Spawned)
            {
                // Null or already-dead references are skipped by the null check; each faction is
                // added only once.
                if (e == null || found.Contains(e.Faction)) continue;
                found.Add(e.Faction);
            }
            if (found.Count == 0) Plugin.Log?.LogWarning("[Conflux] No enemies to read factions from - allies will not engage.");
            else Plugin.Log?.LogMessage("[Conflux] Enemy factions in the room: " + string.Join(", ", found.ConvertAll(f => f.ToString()).ToArray()));
            return found.ToArray();
        }

        public static void Init()
        {
            _lostSignature = SideLoader.Managers.CustomQuests.CreateQuestEvent(LostEventUID,
                false, false, true, "ChampionsOfElatt", "Conflux - the battle was lost", "Set if the player died during the battle at the Conflux Chamber.");
            _wonSignature = SideLoader.Managers.CustomQuests.CreateQuestEvent(WonEventUID,
                false, false, true, "ChampionsOfElatt", "Conflux - the battle was won", "Set when every enemy of the Conflux ambush is dead.");
        }

        private static bool Has(string uid)
        {
            var qem = QuestEventManager.Instance;
            return qem != null && qem.GetEventCurrentStack(uid) > 0;
        }

        private static void Set(QuestEventSignature signature, string uid)
        {
            var qem = QuestEventManager.Instance;
            // Added only once, so the stack is never more than one.
            if (qem != null && signature != null && !Has(uid)) qem.AddEvent(signature, 1);
        }

        /// <summary>Whether the player lost stage 4's fight.</summary>
        public static bool WasLost => Has(LostEventUID);
        /// <summary>
        /// Whether the ambush was won; set by NoteWon.
        /// </summary>
        public static bool WasWon => Has(WonEventUID);

        /// <summary>Whether Caber performed the rite.</summary>
        public static bool CaberCarriedBlade => RitualPerformer.CaberPerformed;

        /// <summary>Whether the fight has been unleashed and not yet resolved.</summary>
        public static bool Fighting { get; private set; }

        public static IEnumerator UnleashAfterDelay()
        {
            yield return new WaitForSeconds(UnleashDelay);
            Plugin.Log?.LogMessage("[Conflux] Unleashing - everything can move and fight now.");

            // Enemies wake and the barrier goes up in the same frame, so the player is sealed in
            // as the fight begins.
            RitualEnemySpawner.Wake();
            SpawnCombatBarrier();

            RelicHeralds.ReleaseAllPoses();

            var candleKnight = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter("ChampionsOfElatt_CandleKnight") : null;
            if (candleKnight != null) NpcPoseRelease.Free(candleKnight);
            QuestEscort.EndDocile("ChampionsOfElatt_CandleKnight");

            Fighting = true;
            // Waits one frame after waking, before reading the enemies' factions.
            yield return null;

            // The Heralds and Caber turn on every faction the spawned enemies use.
            var factions = LiveEnemyFactions();
            // Only the armed herald characters are given the enemy factions.
            foreach (var h in RelicHeralds.Heralds) MakeHostileTo(RelicHeralds.ArmedUID(h), factions);
            MakeHostileTo("ChampionsOfElatt_CandleKnight", factions);
            RelicHeralds.ReportFightingState("unleashed");
            QuestDirector.Run(ReportHeraldsShortly());
        }

        private static IEnumerator ReportHeraldsShortly()
        {
            yield return new WaitForSeconds(6f);
            // A second report six seconds in, for comparison with the "unleashed" report.
            RelicHeralds.ReportFightingState("6s into the fight");
        }

        /// <summary>Where the combat barrier stands.</summary>
        public static readonly Vector3 BarrierPosition = new Vector3(-353.611f, -19.926f, -86.013f);

        /// <summary>
        /// The host also tells the other clients to raise the barrier; every
        /// client raises its own.
        /// </summary>
        public static void SpawnCombatBarrier()
        {
            // Only the host sends the barrier to the other clients; every client then raises its
            // own below.
            if (CoopGate.HasHostAuthority()) CoopVFX.SetCombatBarrier(true);
            SpawnCombatBarrierLocal();
        }

        public static void SpawnCombatBarrierLocal()
        {
            // Raising it twice does nothing while a barrier already exists.
            if (_combatBarrier != null) return;
            _combatBarrier = new GameObject("CombatBarrier");
            _combatBarrier.layer = LayerMask.NameToLayer("Default");
            var col = _combatBarrier.AddComponent<BoxCollider>();
            col.isTrigger = false; // a wall, not a zone
            _combatBarrier.transform.position = BarrierPosition;
            // Half a unit thick, six tall, spanning BarrierWallSpan along Z to match the visual
            // sections.
            col.size = new Vector3(0.5f, 6f, BarrierWallSpan);
            RaiseWall();
            Plugin.Log?.LogMessage("[Conflux] Combat barrier spawned at " + BarrierPosition + ".");
        }

        private static void RaiseWall()
        {
            if (_combatBarrier == null) return;
            string prefab = SceneFXLibrary.BarrierProp;
            float step = BarrierWallSpan / BarrierWallCount;
            // The sections straddle BarrierPosition rather than starting at it.
            float start = -BarrierWallSpan * 0.5f + step * 0.5f;
            int raised = 0;
            for (int i = 0; i < BarrierWallCount; i++)
            {
                var pos = BarrierPosition + Vector3.up * BarrierWallHeight
                    + Vector3.forward * (start + step * i);
                var section = EndlessVFX.SpawnAt(prefab, pos, Quaternion.Euler(0f, BarrierWallFacing, 0f));
                // A missing prefab only skips the visuals; the collider already blocks.
                if (section == null) continue;
                SceneFX.MakeDecorative(section);
                // Parented to the barrier, keeping world position, so destroying the barrier
                // removes every section.
                section.transform.SetParent(_combatBarrier.transform, true);
                raised++;
            }
            if (raised == 0)
            {
                Plugin.Log?.LogMessage("[Conflux] The barrier is up but invisible - '" + prefab + "' did not resolve. See SceneFXLibrary.");
                return;
            }
            Plugin.Log?.LogMessage("[Conflux] Barrier wall raised (" + raised + " of " + BarrierWallCount + ").");
        }

        /// <summary>Host-owned, same reasoning as <see cref="SpawnCombatBarrier"/>.</summary>
        public static void DestroyCombatBarrier()
        {
            if (CoopGate.HasHostAuthority()) CoopVFX.SetCombatBarrier(false);
            DestroyCombatBarrierLocal();
        }

        public static void DestroyCombatBarrierLocal()
        {
            if (_combatBarrier != null)
            {
                UnityEngine.Object.Destroy(_combatBarrier);
                _combatBarrier = null;
                Plugin.Log?.LogMessage("[Conflux] Combat barrier destroyed.");
            }
        }

        /// <summary>
        /// Sets the character's targetable factions and switches its AI into its
        /// first state so it picks up the new targets.
        /// </summary>
        private static void MakeHostileTo(string uid, Character.Factions[] factions)
        {
            // With no factions the targets are left alone rather than cleared.
            if (factions == null || factions.Length == 0) return;
            var c = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
            if (c == null || c.TargetingSystem == null) return;
            c.TargetingSystem.TargetableFactions = factions;
            try
            {
                var ai = c.GetComponent<CharacterAI>();
                // State 0 makes the AI re-evaluate with the new targets; any failure is ignored.
                if (ai != null) ai.SwitchAiState(0);
            }
            catch { }
            Plugin.Log?.LogMessage("[Conflux] '" + c.Name + "' will now engage " + factions.Length + " enemy faction(s).");
        }

        /// <summary>
        /// Records the win (unless the battle was already won or lost), advances
        /// the journal, and clears the chamber.
        /// </summary>
        public static void NoteWon()
        {
            if (WasWon) return;
            // A battle already lost can't be turned into a win.
            if (WasLost) return;

            // Fighting is cleared first, so the watcher stops checking for a win or loss straight
            // away.
            Fighting = false;
            Set(_wonSignature, WonEventUID);
            var who = RitualPerformer.Performer;
            if (who == RitualPerformer.Who.Unknown)
                Plugin.Log?.LogError("[Conflux] The battle was won but NOBODY is recorded as having performed the rite - the journal cannot branch correctly. See RitualPerformer.");
            Plugin.Log?.LogMessage("[Conflux] The battle was WON - the rite was performed by " + RitualPerformer.Describe() + ".");
            // Passes true unless Caber performed the rite, Unknown included.
            RelicHunterQuest.NoticeBattleWon(who != RitualPerformer.Who.Caber);

            QuestDirector.Run(ClearTheChamberRoutine());
        }

        private const string VictoryFadeOwner = "ElattConfluxVictory";

        /// <summary>How long the faded-out screen waits for the aftermath to finish building.</summary>
        private const float MaxBuildWaitSeconds = 8f;

        /// <summary>
        /// After a pause, fades out, removes the Heralds and Caber, builds the
        /// aftermath and fades back in.
        /// </summary>
        private static IEnumerator ClearTheChamberRoutine()
        {
            yield return new WaitForSeconds(VictoryPauseSeconds);

            QuestDirector.Fade(true, QuestDirector.FadeSeconds, VictoryFadeOwner, true);
            // Waits for the FadeSeconds fade-out to finish, so the removals happen off-screen.
            yield return new WaitForSeconds(QuestDirector.FadeSeconds);

            // Only the host removes the shared characters.
            if (CoopGate.HasHostAuthority())
            {
                RelicHeralds.DismissAllImmediately();
                QuestEscort.End("ChampionsOfElatt_CandleKnight");
                NpcSpawnManager.Despawn("ChampionsOfElatt_CandleKnight");
            }
            Plugin.Log?.LogMessage("[Conflux] The chamber is clear - Caber and the heralds are gone.");

            SacrificeScene.BuildInBackground();
            float waited = 0f;
            while (!SacrificeScene.BuildFinished && waited < MaxBuildWaitSeconds)
            {
                // deltaTime stops while timeScale is zero, so a pause stretches this wait.
                waited += Time.deltaTime;
                yield return null;
            }
            if (!SacrificeScene.BuildFinished)
                Plugin.Log?.LogWarning("[Conflux] The aftermath was still building after " + MaxBuildWaitSeconds + "s - fading back in anyway rather than holding the screen black. Check the [Sacrifice] lines above for what stalled.");

            // A short hold after the build before fading back in.
            yield return new WaitForSeconds(QuestDirector.HoldBlackSeconds);
            QuestDirector.Fade(false, QuestDirector.FadeSeconds, VictoryFadeOwner, true);
        }

        public static void DebugMarkWon()
        {
            var qem = QuestEventManager.Instance;
            // Clears a loss first, since NoteWon does nothing after one.
            if (qem != null) qem.RemoveEvent(LostEventUID, true);
            NoteWon();
        }

        public static void DebugMarkLost()
        {
            Fighting = false;
            Set(_lostSignature, LostEventUID);
        }

        /// <summary>
        /// True if `CharacterManager.PlayerCharacters` (its values are character
        /// UIDs) holds at least one character found in the scene, and every one
        /// found is dead.
        /// </summary>
        public static bool EveryPlayerIsDead()
        {
            var cm = CharacterManager.Instance;
            if (cm == null) return false;
            var roster = cm.PlayerCharacters;
            // An empty roster is never a loss.
            if (roster == null || roster.Count == 0) return false;

            int found = 0;
            for (int i = 0; i < roster.Count; i++)
            {
                var player = cm.GetCharacter(roster.Values[i]);
                // Players not found in the scene are left out of the count; they neither prove nor
                // disprove the loss.
                if (player == null) continue;
                found++;
                if (!player.IsDead) return false;
            }
            // Zero found means false, so a roster whose characters can't be found is not a loss.
            return found > 0;
        }

        public static void NoteLost()
        {
            if (WasLost) return;
            Fighting = false;
            // Fighting is cleared first, so the same check does not run NoteWon on a later tick.
            Set(_lostSignature, LostEventUID);
            Plugin.Log?.LogMessage("[Conflux] The battle was LOST" + (CaberCarriedBlade ? " - Caber was carrying the blade." : "."));

            RelicHunterQuest.SetStage(5);
            // Fails the blade quest only when Caber carried it, since it dies with him.
            if (CaberCarriedBlade) RelicHunterQuest.FailExaltedBlade();
        }

        /// <summary>Places Caber's body once the battle is lost.</summary>
        public static IEnumerator PlaceAftermath()
        {
            // Only builds after a loss; Build handles repeats and already-spoken saves.
            if (!WasLost) yield break;
            yield return ConfluxAftermath.Build();
        }

        /// <summary>
        /// Unequips and destroys every weapon the body has equipped.
        /// </summary>
        public static void Disarm(Character body)
        {
            CharacterEquipment equipment = body.Inventory != null ? body.Inventory.Equipment : null;
            if (equipment == null) return;
            try
            {
                EquipmentSlot[] slots = equipment.EquipmentSlots;
                if (slots == null) return;
                for (int i = 0; i < slots.Length; i++)
                {
                    EquipmentSlot slot = slots[i];
                    if (slot == null || slot.EquippedItem == null || !(slot.EquippedItem is Weapon)) continue;
                    Equipment item = slot.EquippedItem;
                    // Unequipped before it is destroyed, so the slot does not keep a reference to
                    // a destroyed item.
                    body.Inventory.UnequipItem(item, false);
                    UnityEngine.Object.Destroy(item.gameObject);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Conflux] Could not disarm Caber's body: " + ex.Message);
            }
        }
    }
}
