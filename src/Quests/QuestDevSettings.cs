/*
 * Gives the host in-game config controls for testing the questline. Init binds two value entries
 * (quest stage and rite performer) and a set of tick boxes, then hooks every SettingChanged event.
 * A changed stage or performer is pushed into the game, and each tick box runs its action through
 * OnAction and then unticks itself. Every handler first checks host authority through MayDrive,
 * and an edit that is refused is put back. The shared _applyingInternally flag marks writes made
 * by the code itself so handlers ignore them, and SyncFromGame copies the game's live stage and
 * performer back into the entries.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Hand-testing controls for the questline, bound as config entries. Only the host may
    /// drive them; every action entry unticks itself once it has run.
    /// </summary>
    public static class QuestDevSettings
    {
        /// <summary>
        /// BepInEx stores values by section and key, so renaming either section string moves its
        /// entries under a new heading, and values saved under the old heading are no longer read.
        /// </summary>
        private const string Section = "Relic Hunter Quest (testing)";
        private const string AmbushSection = "Conflux Ambush (testing)";

        /// <summary>
        /// Stage works both ways: the user sets it to jump the quest, and SyncFromGame writes the
        /// game's current stage back into it.
        /// </summary>
        public static ConfigEntry<QuestStage> Stage;
        /// <summary>
        /// Every bool entry below is a one-shot trigger; only a change to true does anything, and
        /// OnAction sets it back to false afterwards.
        /// </summary>
        public static ConfigEntry<bool> GiveGavel;
        public static ConfigEntry<bool> ResetQuest;
        public static ConfigEntry<bool> LogState;
        public static ConfigEntry<bool> ResetRelics;
        public static ConfigEntry<bool> GiveRites;
        /// <summary>
        /// Converted by a plain cast to and from RitualPerformer.Who and RitualPerformer.Performer,
        /// so the numeric values of both enums must line up.
        /// </summary>
        public static ConfigEntry<RitualPerformerChoice> Performer;
        public static ConfigEntry<bool> SpawnAmbush;
        public static ConfigEntry<bool> WakeAmbush;
        public static ConfigEntry<bool> KillAmbush;
        public static ConfigEntry<bool> DespawnAmbush;
        public static ConfigEntry<bool> LogCharacters;
        public static ConfigEntry<bool> WinAmbush;
        public static ConfigEntry<bool> BuildSacrifice;

        /// <summary>
        /// True only while this class writes an entry's Value itself. That write raises
        /// SettingChanged at once, and the handlers return early when they see the flag, so the
        /// write is not taken as user input.
        /// </summary>
        private static bool _applyingInternally;

        public static void Init(ConfigFile config)
        {
            // Stage0_AntiqueField is only the default for a fresh config file; a saved value
            // replaces it when the entry is bound.
            Stage = config.Bind(Section, "Quest stage", QuestStage.Stage0_AntiqueField,
                new ConfigDescription(
                    "Jumps the questline straight to this stage - forwards OR backwards - and moves the journal entry to match. Takes effect the moment you change it.\n\n" +
                    "0 Antique Field: the Relic Hunter offers the quest.\n" +
                    "1 Mana Station: quest is live; bring him the Mighty Gavel.\n" +
                    "2 Conflux Relic Hunt: he waits at the leyline for all four restored weapons.\n" +
                    "3 Conflux Exalted Blade: he wants the petrified sword from the peak.\n" +
                    "4 Conflux Ritual: the rite is done - the ambush is placed and Caber is brought to you, so the fight can be tested without performing it.\n" +
                    "5 Quest Failed: the battle was lost; Caber's body is laid out on your next visit.\n" +
                    "6 Sacrifice: builds the aftermath of the battle. WHICH one depends on 'Who performed the rite' - set that first.\n" +
                    "7 and beyond: not written yet - these only move the counter.\n\n" +
                    "This also shows where the quest currently IS - it updates itself as you play."));

            GiveGavel = config.Bind(Section, "Give test Mighty Gavel", false,
                new ConfigDescription("Tick to put a Mighty Gavel in your pouch, so the hand-in step can be tested without going and finding one. Unticks itself."));

            ResetQuest = config.Bind(Section, "Reset the whole questline", false,
                new ConfigDescription("Tick to wipe all progress - quest event and journal entry - so the questline can be played again from scratch. Unticks itself."));

            LogState = config.Bind(Section, "Log current state", false,
                new ConfigDescription("Tick to print the full quest state to the BepInEx log and to an on-screen notification. Read-only - changes nothing. Unticks itself."));

            ResetRelics = config.Bind(Section, "Reset herald records (all 4 relics)", false,
                new ConfigDescription("Tick to forget that any of the four relic weapons has ever been restored. " +
                    "The next time you pick one up, its herald walks up and speaks to you again. " +
                    "Also removes any herald still standing about. Unticks itself."));

            GiveRites = config.Bind(Section, "Give Rites of Ascension", false,
                new ConfigDescription("Tick to learn the Rites of Ascension skill, so the ritual can be watched and retimed without playing to the end of the questline. Unticks itself."));

            Performer = config.Bind(Section, "Who performed the rite",
                RitualPerformerChoice.NotDecidedYet,
                new ConfigDescription(
                    "Who put the Exalted Blade together. Every scene after the battle branches on this, so it can be set here rather than replaying the choice.\n\n" +
                    "Not decided yet: the choice has not been made. The journal cannot branch and the log will say so.\n" +
                    "The player performed it: you kept the blade. Victory reads 'Caber's order avenged'.\n" +
                    "Paladin Caber performed it: the blade was in his hands. Victory reads 'but at what cost?', and losing the fight loses the blade with him.\n\n" +
                    "This also shows what the save currently holds - it updates itself as you play."));

            SpawnAmbush = config.Bind(AmbushSection, "Spawn the ambush now", false,
                new ConfigDescription("Tick to fetch the enemies and place them at the Conflux Chamber, dormant, without performing the rite. Loading a donor scene can take a few seconds the first time. Unticks itself."));

            WakeAmbush = config.Bind(AmbushSection, "Wake the ambush", false,
                new ConfigDescription("Tick to let every spawned enemy move and fight. This is the cue the encounter starts on. Unticks itself."));

            KillAmbush = config.Bind(AmbushSection, "Kill the ambush", false,
                new ConfigDescription("Tick to kill every spawned enemy where it stands, leaving corpses and loot. Unticks itself."));

            DespawnAmbush = config.Bind(AmbushSection, "Despawn the ambush", false,
                new ConfigDescription("Tick to remove every spawned enemy with no trace - no corpses, no loot. Unticks itself."));

            WinAmbush = config.Bind(AmbushSection, "Win the battle now", false,
                new ConfigDescription("Tick to declare the battle won without fighting it: the journal updates for whoever performed the rite, then after ten seconds the screen fades and Caber and the heralds are removed. Killing the enemies with F10 does the same thing, but only once the fight has actually been unleashed. Unticks itself."));

            // Bound under the quest section, not the ambush section, even though it sits among the
            // ambush entries here.
            BuildSacrifice = config.Bind(Section, "Build the sacrifice scene", false,
                new ConfigDescription("Tick to lay out the aftermath of the battle where you stand: Caber dead, the four heralds keeping vigil, and you moved into place. WHICH outcome is built depends on 'Who performed the rite' above - set that first. Walk to Caber's body to trigger the conversation. Unticks itself."));

            LogCharacters = config.Bind(AmbushSection, "Log characters and scenes", false,
                new ConfigDescription("Tick to write every character in this region, and every scene in the game, to the BepInEx log. Read-only - use it to find what an enemy is really called and which scene it lives in. Unticks itself."));

            // Handlers are attached only after every entry is bound, so no handler runs during
            // Init, and a stage loaded from the file is not pushed into the game until it is
            // changed.
            Stage.SettingChanged += delegate { OnStageChanged(); };
            Performer.SettingChanged += delegate { OnPerformerChanged(); };
            // Spawning goes through SpawnTheAmbush, which starts a coroutine instead of calling
            // the spawner directly.
            SpawnAmbush.SettingChanged += delegate { OnAction(SpawnAmbush, SpawnTheAmbush); };
            WakeAmbush.SettingChanged += delegate { OnAction(WakeAmbush, Champions_of_Elatt.NPCs.RitualEnemySpawner.Wake); };
            KillAmbush.SettingChanged += delegate { OnAction(KillAmbush, Champions_of_Elatt.NPCs.RitualEnemySpawner.KillAll); };
            DespawnAmbush.SettingChanged += delegate { OnAction(DespawnAmbush, Champions_of_Elatt.NPCs.RitualEnemySpawner.DespawnAll); };
            WinAmbush.SettingChanged += delegate { OnAction(WinAmbush, ConfluxBattle.DebugMarkWon); };
            BuildSacrifice.SettingChanged += delegate { OnAction(BuildSacrifice, SacrificeScene.DebugBuild); };
            LogCharacters.SettingChanged += delegate { OnAction(LogCharacters, LogCharactersAndScenes); };
            GiveRites.SettingChanged += delegate { OnAction(GiveRites, GiveRitesSkill); };
            ResetRelics.SettingChanged += delegate { OnAction(ResetRelics, ResetRelicRecords); };
            GiveGavel.SettingChanged += delegate { OnAction(GiveGavel, RelicHunterQuest.GiveTestGavel); };
            ResetQuest.SettingChanged += delegate { OnAction(ResetQuest, RelicHunterQuest.ResetForTesting); };
            LogState.SettingChanged += delegate { OnAction(LogState, DumpState); };
        }

        /// <summary>
        /// Returns true only with host authority. Otherwise it logs that the change was ignored and
        /// returns false, and each caller then puts the entry back.
        /// </summary>
        private static bool MayDrive()
        {
            if (CoopGate.HasHostAuthority()) return true;
            Plugin.Log?.LogMessage("[Quest] DEV: ignored - only the host may drive the questline.");
            return false;
        }

        private static void OnPerformerChanged()
        {
            // Skips writes made by SyncFromGame; otherwise syncing the entry would record the
            // performer into the save a second time.
            if (_applyingInternally) return;
            // A guest's edit is not applied; SyncFromGame puts the entry back to whatever the save
            // holds.
            if (!MayDrive()) { SyncFromGame(); return; }
            RitualPerformer.Record((RitualPerformer.Who)Performer.Value);
            // Reads the save back so the entry shows what was actually stored, and so the stage
            // entry also catches up if recording changed it.
            SyncFromGame();
        }

        private static void OnStageChanged()
        {
            if (_applyingInternally) return;
            if (!MayDrive()) { SyncFromGame(); return; }
            // After DebugSetStage, SyncFromGame writes back the stage the game now reports, so if
            // the game ends on a different stage the entry moves to match.
            RelicHunterQuest.DebugSetStage((int)Stage.Value);
            SyncFromGame();
        }

        // Every action entry is one-way: it tells the quest system to do something, then puts
        // itself back to the unticked position WITHOUT firing the same handler again.
        private static void OnAction(ConfigEntry<bool> entry, Action action)
        {
            if (_applyingInternally) return;
            // SettingChanged also fires when an entry is unticked; only a tick (true) runs the
            // action, so unticking by hand does nothing.
            if (!entry.Value) return;

            if (!MayDrive())
            {
                _applyingInternally = true;
                // A guest's tick is undone without running the action; the flag stops this write
                // from coming back into OnAction.
                try { entry.Value = false; } finally { _applyingInternally = false; }
                return;
            }

            // A failing action is logged and not rethrown, so the entry still unticks and the
            // config stays usable.
            try { action(); }
            catch (Exception ex) { Plugin.Log?.LogError("[Quest] Dev action failed: " + ex); }

            _applyingInternally = true;
            // The finally makes sure the flag is cleared even if a SettingChanged subscriber
            // throws during the write.
            try { entry.Value = false; } finally { _applyingInternally = false; }

            // The action may have moved the stage or the performer (a reset, a win), so the two
            // value entries are refreshed.
            SyncFromGame();
        }

        private static void GiveRitesSkill()
        {
            // Uses the first local character; it does nothing when the manager, the character or
            // its inventory is missing.
            var c = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (c == null || c.Inventory == null) { Plugin.Log?.LogWarning("[Quest] GiveRitesSkill: no local player."); return; }
            // Grants one of item id RitesOfAscensionID to the first local character without a notification.
            c.Inventory.ReceiveItemReward(Paladin.RitesOfAscensionSkill.RitesOfAscensionID, 1, false);
            Plugin.Log?.LogMessage("[Quest] DEV: granted Rites of Ascension.");
        }

        private static void SpawnTheAmbush()
        {
            // Only starts the coroutine, so the entry unticks before spawning ends. If
            // QuestDirector was never set up, Run logs a warning and drops the routine.
            QuestDirector.Run(Champions_of_Elatt.NPCs.RitualEnemySpawner.SpawnAllRoutine());
        }

        private static void LogCharactersAndScenes()
        {
            // Rebuild the catalogue for the current scene before reading it.
            Champions_of_Elatt.NPCs.EnemyTemplates.ForgetCatalogue();
            // The order matters: the catalogue is cleared, rebuilt for the active scene, and only
            // then harvested.
            Champions_of_Elatt.NPCs.EnemyTemplates.Catalogue(SceneManagerHelper.ActiveSceneName);
            Champions_of_Elatt.NPCs.EnemyTemplates.Harvest();

            // Then every scene in the game.
            Champions_of_Elatt.NPCs.EnemyDonorHarvest.LogAllScenes();
        }

        private static void DumpState()
        {
            // Writes the quest and relic descriptions as two separate log lines.
            Plugin.Log?.LogMessage("[Quest] STATE: " + RelicHunterQuest.DescribeState());
            Plugin.Log?.LogMessage("[Relics] STATE: " + RelicRestoration.Describe());
        }

        private static void ResetRelicRecords()
        {
            // Records are cleared first, then any heralds still standing are removed, and the
            // journal is refreshed last so it reflects the reset.
            RelicRestoration.ResetAll();
            Champions_of_Elatt.NPCs.RelicHeralds.DismissAllImmediately();
            RelicHunterQuest.RefreshJournal();
        }

        public static void SyncFromGame()
        {
            // Stage is null until Init has run, so callers may invoke this at any time without a
            // check.
            if (Stage == null) return;

            // The stage is clamped to 0..9 before the cast, so a stage of 12 is shown as 9 and a
            // negative stage is shown as 0.
            var shown = (QuestStage)Mathf.Clamp(RelicHunterQuest.Stage, 0, 9);
            var performer = (RitualPerformerChoice)RitualPerformer.Performer;

            bool stageChanged = Stage.Value != shown;
            // Performer is null-checked on its own, separately from Stage.
            bool performerChanged = Performer != null && Performer.Value != performer;
            // Returns without writing when both entries already match, so no SettingChanged event
            // fires.
            if (!stageChanged && !performerChanged) return;

            // Set so that OnStageChanged and OnPerformerChanged return early on these writes
            // instead of pushing the values straight back into the game.
            _applyingInternally = true;
            try
            {
                if (stageChanged) Stage.Value = shown;
                if (performerChanged) Performer.Value = performer;
            }
            finally { _applyingInternally = false; }
        }
    }
}
