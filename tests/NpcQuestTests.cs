/*
 * Drives the plug-in's NPCs and its questline through the shared booted game. Most tests visit
 * AntiqueField, act through static entry points such as RelicHunterQuest, QuestDevSettings and
 * NpcSpawnManager, and then let seconds pass with Engine.Tick so placements and quest logic catch
 * up before the asserts. Quest state is static and outlives a single test, so the quest tests call
 * ResetForTesting both before they start and in finally. The ambush test ends by returning to
 * AntiqueField, so later tests start in that scene. Npc, from World, finds a character by UID and
 * gives null when that character is not placed.
 */
using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Quests;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.World;

namespace Tests
{
    // The plug-in's NPCs and the Relic Hunter questline: placements on arrival, a trainer's
    // dialogue, the merchant's shelf, the quest stages kept in quest events and the dev settings.
    [Collection("game")]
    public class NpcQuestTests
    {
        /// <summary>
        /// The booted game shared across the collection; its Visit and Player carry state from test
        /// to test.
        /// </summary>
        private readonly Booted game;

        public NpcQuestTests(Booted game)
        {
            this.game = game;
        }

        [Fact]
        public void A_despawned_NPC_stays_away_for_the_visit_and_RespawnAll_puts_it_back_on_its_mark()
        {
            game.Visit("AntiqueField");
            Vector3 mark = new Vector3(1575.091f, 26.769f, 725.41f); // LeftPriestNpc's placement
            // A 0.01 tolerance means the priest stands exactly on his mark, not merely near it.
            Assert.True(Vector3.Distance(mark, Npc(LeftPriestNpc.UID).transform.position) < 0.01f);
            Assert.NotNull(Npc(MerchantNpc.UID));

            NpcSpawnManager.Despawn(LeftPriestNpc.UID);
            // Placements are refreshed and three seconds pass, and the priest must still be
            // absent, so a refresh does not undo the despawn within the visit.
            QuestDirector.RefreshPlacements();
            Engine.Tick(3f);
            Assert.Null(Npc(LeftPriestNpc.UID));

            // RespawnAll clears the despawn, and the priest returns to the same mark within 0.01.
            NpcSpawnManager.RespawnAll();
            Engine.Tick(3f);
            Assert.True(Vector3.Distance(mark, Npc(LeftPriestNpc.UID).transform.position) < 0.01f);
        }

        [Fact]
        public void A_placement_in_no_real_scene_keeps_Caber_away_even_on_a_fresh_arrival()
        {
            // Reset first so Caber stands at the shrine on arrival, whatever an earlier test left
            // in the quest.
            RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            Assert.True(Vector3.Distance(CandleKnightNpc.ShrinePosition, Npc(CandleKnightNpc.UID).transform.position) < 0.01f);

            try
            {
                // The battle lost: Caber is dead, his placement names no scene.
                ConfluxBattle.DebugMarkLost();
                // A new visit is a fresh arrival, and even so Caber is not placed.
                game.Visit("AntiqueField");
                Assert.Null(Npc(CandleKnightNpc.UID));
                // Neither does a full respawn bring him back while his placement names no scene.
                NpcSpawnManager.RespawnAll();
                Engine.Tick(3f);
                Assert.Null(Npc(CandleKnightNpc.UID));
            }
            finally
            {
                RelicHunterQuest.ResetForTesting();
                Engine.Tick(3f);
            }
            // Checked after the reset and three seconds of play: the same visit brings Caber back
            // without another arrival.
            Assert.NotNull(Npc(CandleKnightNpc.UID));
        }

        [Fact]
        public void Talking_to_the_Paladin_trainer_asks_a_question_then_reaches_the_training_that_sells_skills_for_silver_in_order()
        {
            game.Visit("AntiqueField");
            Character trainer = Npc(PaladinTrainer.UID);
            var lines = new List<string>();
            var menus = new List<string[]>();
            // Records each line's text and continues straight away, so the tree never waits for
            // input.
            System.Action<SubtitlesRequestInfo> onLine = info => { lines.Add(info.statement.text); info.Continue(); };
            System.Action<MultipleChoiceRequestInfo> onMenu = info =>
            {
                // The options are sorted by their index value, so the labels come in the tree's
                // own order rather than the dictionary's.
                string[] labels = info.options.OrderBy(o => o.Value).Select(o => o.Key.text).ToArray();
                // Added before the choice is made, so menus.Count is 1 during the first menu;
                // option 1 of the sorted labels ("What is a Paladin?") is taken there, and option
                // 0 on every later menu.
                menus.Add(labels);
                // First the question, then the training.
                info.SelectOption(menus.Count == 1 ? 1 : 0);
            };
            // These are static events, so the handlers are removed in finally to keep them out of
            // later tests' dialogues.
            DialogueTree.OnSubtitlesRequest += onLine;
            DialogueTree.OnMultipleChoiceRequest += onMenu;
            try
            {
                trainer.GetComponentInChildren<NPCInteraction>().Activate(game.Player);
                // Both handlers answer synchronously, so a single frame carries the talk from the
                // greeting to the training, as the asserts on lines and menus show.
                Engine.Frame();
            }
            finally
            {
                DialogueTree.OnSubtitlesRequest -= onLine;
                DialogueTree.OnMultipleChoiceRequest -= onMenu;
            }

            Assert.Equal(new[] { "Elatt's light guides the oathbound. Will you take up the oath?",
                "One who swears to Elatt and keeps the oath with steel. We smite the wicked and shelter the faithful." }, lines);
            Assert.Equal(new[] { "Teach me the ways of the Paladin.", "What is a Paladin?" }, menus[0]);
            // The follow-up menu leaves out the question just asked.
            Assert.Equal(new[] { "Teach me the ways of the Paladin." }, menus[1]);
            Trainer training = trainer.GetComponentInChildren<Trainer>();
            Assert.Same(game.Player, training.LastStudent);

            // At the training: Divine Smite costs 50 silver; Searing Smite needs Divine Smite first.
            var knowledge = game.Player.Inventory.SkillKnowledge;
            // Both skills are unlearned first, so the purchases start from a known state whatever
            // earlier tests taught the shared player.
            foreach (int id in new[] { DivineSmiteSkill.DivineSmiteID, SearingSmitePassive.SearingSmiteID })
                if (knowledge.GetItemFromItemID(id) is Item known) knowledge.RemoveItem(known);
            ItemContainer pouch = game.Player.Inventory.Pouch;
            // 49 is one short of the 50-silver cost: the purchase is refused and no silver is
            // taken.
            pouch.ContainedSilver = 49;
            Assert.False(training.Buy(DivineSmiteSkill.DivineSmiteID));
            Assert.Equal(49, pouch.ContainedSilver);
            // Plenty of silver but the prerequisite missing: refused, and the 1000 stays
            // untouched.
            pouch.ContainedSilver = 1000;
            Assert.False(training.Buy(SearingSmitePassive.SearingSmiteID));
            Assert.Equal(1000, pouch.ContainedSilver);
            Assert.False(knowledge.IsItemLearned(SearingSmitePassive.SearingSmiteID));
            Assert.False(knowledge.IsItemLearned(DivineSmiteSkill.DivineSmiteID));

            Assert.True(training.Buy(DivineSmiteSkill.DivineSmiteID));
            // 1000 − 50 = 950: exactly the skill's price was taken.
            Assert.Equal(950, pouch.ContainedSilver);
            Assert.True(knowledge.IsItemLearned(DivineSmiteSkill.DivineSmiteID));
            // Leaves the shared player's purse at 0 rather than 950 for the tests that follow.
            pouch.ContainedSilver = 0;
        }

        /// <summary>
        /// The questline's two journal entries: the first is present from stage 1, the second
        /// appears only from stage 2, as the tests below check.
        /// </summary>
        private const int ReclaimedJournalID = -1890;
        private const int RelicHuntJournalID = -1891;

        /// <summary>
        /// The as-cast yields null when the player lacks the entry, which the asserts use as "not
        /// in the journal".
        /// </summary>
        private Quest Journal(int id) => game.Player.Inventory.QuestKnowledge.GetItemFromItemID(id) as Quest;

        [Fact]
        public void Accepting_the_quest_holds_stage_1_in_quest_events_through_a_reload_and_rebuilds_the_journal()
        {
            RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            try
            {
                RelicHunterQuest.Accept();
                // Three seconds of play let the acceptance, the fade and the new placements
                // finish.
                Engine.Tick(3f);
                Assert.Equal(1, RelicHunterQuest.Stage);
                // The dev setting mirrors the stage that was reached, so it moves along with
                // acceptance.
                Assert.Equal(QuestStage.Stage1_ManaStation, QuestDevSettings.Stage.Value);
                // Caber leaves the shrine behind the fade.
                Assert.Null(Npc(CandleKnightNpc.UID));
                Assert.NotNull(Journal(ReclaimedJournalID));

                // A reload: the character comes back without the entry; the stage is read again
                // from the saved quest events and the journal is put back in step with it.
                var knowledge = game.Player.Inventory.QuestKnowledge;
                Quest entry = Journal(ReclaimedJournalID);
                // Removing the entry and destroying it makes the player look like a character
                // loaded without it before the next visit.
                knowledge.RemoveItem(entry);
                Object.Destroy(entry.gameObject);
                game.Visit("AntiqueField");

                Assert.Equal(1, RelicHunterQuest.Stage);
                Assert.Null(Npc(CandleKnightNpc.UID));
                // Single requires exactly one log entry with this signature, and it must still be
                // open at stage 1.
                QuestLogEntry gavel = Journal(ReclaimedJournalID).GetComponent<QuestProgress>().LogEntries
                    .Single(e => e.Signature.Text == "Find the Mighty Gavel and bring it to Paladin Caber.");
                Assert.False(gavel.IsCompleted);
                // The rebuild matches stage 1 only; the stage-2 entry stays absent.
                Assert.Null(Journal(RelicHuntJournalID));
            }
            finally
            {
                RelicHunterQuest.ResetForTesting();
                Engine.Tick(3f);
            }
        }

        [Fact]
        public void The_dev_settings_jump_the_stage_and_reset_the_questline_when_changed_at_runtime()
        {
            RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            try
            {
                // Changing the setting at runtime is enough; three seconds of play let the jump to
                // stage 2 apply.
                QuestDevSettings.Stage.Value = QuestStage.Stage2_Conflux_RelicHunt;
                Engine.Tick(3f);
                Assert.Equal(2, RelicHunterQuest.Stage);
                // Jumping past stage 1 marks its journal complete and adds the stage-2 entry.
                Assert.True(Journal(ReclaimedJournalID).GetComponent<QuestProgress>().IsCompleted);
                Assert.NotNull(Journal(RelicHuntJournalID));
                // Stage 2 puts Caber at the Conflux, so he leaves the shrine.
                Assert.Null(Npc(CandleKnightNpc.UID));

                // ResetQuest acts as a one-shot trigger: after it acts it is set back to false, as
                // the next assert shows.
                QuestDevSettings.ResetQuest.Value = true;
                Engine.Tick(3f);
                Assert.False(QuestDevSettings.ResetQuest.Value);
                Assert.Equal(0, RelicHunterQuest.Stage);
                // The stage setting falls back to stage 0 together with the quest.
                Assert.Equal(QuestStage.Stage0_AntiqueField, QuestDevSettings.Stage.Value);
                Assert.Null(Journal(ReclaimedJournalID));
                Assert.Null(Journal(RelicHuntJournalID));
                Assert.NotNull(Npc(CandleKnightNpc.UID));
            }
            finally
            {
                RelicHunterQuest.ResetForTesting();
                Engine.Tick(3f);
            }
        }

        [Fact]
        public void The_merchant_shelf_survives_the_shop_opening_and_is_rolled_again_after_seven_days()
        {
            const int witchsSword = -1963; // stocked at 100%
            game.Visit("AntiqueField");
            Character kine = Npc(MerchantNpc.UID);
            Merchant merchant = kine.GetComponentInChildren<Merchant>();
            ItemContainer pouch = merchant.MerchantPouch;
            // Single fails if the sword is missing or listed twice; the reference is kept so its
            // destruction can be seen later.
            Item sword = pouch.GetContainedItems().Single(i => i.ItemID == witchsSword);

            // Talking to him opens the shop; the game's own refresh leaves the mod's shelf alone.
            System.Action<SubtitlesRequestInfo> onLine = info => info.Continue();
            DialogueTree.OnSubtitlesRequest += onLine;
            try
            {
                kine.GetComponentInChildren<NPCInteraction>().Activate(game.Player);
                // A tenth of a second of play lets the conversation open the shop.
                Engine.Tick(0.1f);
            }
            finally
            {
                DialogueTree.OnSubtitlesRequest -= onLine;
            }
            // LastCustomer being the player shows the shop really opened.
            Assert.Same(game.Player, merchant.LastCustomer);
            // Unity's null check: the same sword still lives, so opening the shop did not rebuild
            // the shelf.
            Assert.True(sword != null);

            // The player empties his purse; six days later it is still empty, on the seventh the
            // shelf is rolled again.
            pouch.ContainedSilver = 0;
            // 6 × 24 = 144 hours of game time: six days, one short of the restock.
            EnvironmentConditions.AdvanceGameTime(6 * 24);
            Engine.Tick(1f);
            // Still 0 after six days: no restock before the seventh day.
            Assert.Equal(0, pouch.ContainedSilver);
            Assert.True(sword != null);
            EnvironmentConditions.AdvanceGameTime(24);
            Engine.Tick(1f);
            // The purse was rolled again into the 2200–3000 range.
            Assert.InRange(pouch.ContainedSilver, 2200, 3000);
            // The old sword object was destroyed by the new roll, and exactly one new sword is
            // stocked, as its 100% stock chance requires.
            Assert.True(sword == null);
            Assert.Single(pouch.GetContainedItems(), i => i.ItemID == witchsSword);
        }

        [Fact]
        public void The_ambush_spawned_unleashed_and_killed_through_the_dev_settings_wins_the_battle_and_moves_to_stage_6()
        {
            RelicHunterQuest.ResetForTesting();
            // Stage 4, with the player recorded as the rite's performer, reproduces the state the
            // rite leaves before the chamber is entered.
            RelicHunterQuest.SetStage(4);
            RitualPerformer.Record(RitualPerformer.Who.Player);
            game.Visit(RitualEnemySpawner.Scene);
            try
            {
                // The bodies were cached by the fetch at the main menu.
                QuestDevSettings.SpawnAmbush.Value = true;
                Engine.Tick(5f);
                Character shape = RitualEnemySpawner.Spawned.First(); // the body at the first spot; other bodies held may stand too
                // A 0.5 tolerance: the body stands at the first spot, allowing for small settling.
                Assert.True(Vector3.Distance(RitualEnemySpawner.Spots[0].Position, shape.transform.position) < 0.5f);
                Assert.False(RitualEnemySpawner.AllDead);

                // QuestDirector runs the unleash routine; ticking its delay plus one second lets
                // it finish and start the fight.
                QuestDirector.Run(ConfluxBattle.UnleashAfterDelay());
                Engine.Tick(ConfluxBattle.UnleashDelay + 1f);
                Assert.True(ConfluxBattle.Fighting);

                QuestDevSettings.KillAmbush.Value = true;
                Engine.Tick(1f);
                // The kill setting clears every body, which counts as a win and moves the quest to
                // stage 6.
                Assert.True(RitualEnemySpawner.AllDead);
                Assert.True(ConfluxBattle.WasWon);
                Assert.Equal(6, RelicHunterQuest.Stage);
            }
            finally
            {
                // Bodies are despawned and the quest reset before the pause runs out, so nothing
                // carries into the next test.
                RitualEnemySpawner.DespawnAll();
                RelicHunterQuest.ResetForTesting();
                // The won chamber is cleared after its pause; that ends here, not in a later test.
                Engine.Tick(ConfluxBattle.VictoryPauseSeconds + 2f);
                game.Visit("AntiqueField");
            }
        }
    }
}
