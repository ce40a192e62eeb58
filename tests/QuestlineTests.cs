/*
 * Drives Caber's own dialogue through the questline's beats with the shared booted game: the intro
 * send-off, the station, the Gavel hand-in, the leyline wait, the lost battle and the
 * player's-rite farewell. Each test resets quest state, discards the items it counts, visits a
 * scene, picks choices with game.Talk and then checks the quest stage, flags, item counts and
 * journal lines. Line reads a journal entry by its exact text and returns null, false or true, so
 * a test can tell apart a line not shown, shown, and ticked. Cleanup undoes the restoration, quest
 * and item state and returns the player to Antique Field; tests call it from finally because state
 * persists across the collection. The last test hooks subtitle requests to sample the merchant's
 * pose mid-talk.
 */
using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Quests;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.World;

namespace Tests
{
    // The Relic Hunter questline's beats as Caber's own dialogue reaches them (the intro, the
    // station, the leyline), the lost battle's failure and closing, the player's-rite farewell,
    // and a settler's chatter pose.
    [Collection("game")]
    public class QuestlineTests
    {
        private readonly Booted game;

        public QuestlineTests(Booted game)
        {
            this.game = game;
        }

        private const int GavelID = -1960;
        /// <summary>
        /// The four record items; every record is checked one by one through Count.
        /// </summary>
        private static readonly int[] RecordIDs = { -1942, -1945, -1943, -1944 };
        private const int ReclaimedJournalID = -1890;
        private const int RelicHuntJournalID = -1891;
        private const int ExaltedBladeJournalID = -1892;

        /// <summary>
        /// Every intro question, asked in this order before a send-off or hand-in choice is
        /// appended.
        /// </summary>
        private static readonly string[] AllQuestions =
        {
            "Who are you?", "What did you find?", "Why are you here?", "What was this knowledge?",
            "How did you make these weapons?", "What happened to your Order?", "What now?",
        };

        /// <summary>
        /// Caber's template, the source of choice labels and expected lines.
        /// </summary>
        private SL_QuestGiver Caber => (SL_QuestGiver)SideLoader.CustomCharacters.Templates[CandleKnightNpc.UID];
        // The Gavel the player found before this talk (its herald already spoke when it was first held).
        private void GiveFoundGavel()
        {
            // The Gavel is marked restored through its key, then given to the player.
            RelicRestoration.SetRestored(RelicRestoration.ByKey("gavel"), true);
            game.Player.Inventory.ReceiveItemReward(GavelID, 1, false);
        }

        private int Count(int itemID) => game.Player.Inventory.ItemCount(itemID);

        // A journal line by its text: null when not shown, else whether it is ticked.
        private bool? Line(int journalID, string text)
        {
            // The as-cast gives null if the journal is not known or is not a Quest, and ?. carries
            // that null through to the result.
            var quest = game.Player.Inventory.QuestKnowledge.GetItemFromItemID(journalID) as Quest;
            // SingleOrDefault gives null when no entry has this text and throws if two do; an
            // unticked shown line returns false.
            QuestLogEntry entry = quest?.GetComponent<QuestProgress>().LogEntries.SingleOrDefault(e => e.Signature.Text == text);
            return entry?.IsCompleted;
        }

        private void Cleanup(Vector3 playerAt)
        {
            // Five IDs are discarded together: the four records plus the Gavel.
            game.Discard(RecordIDs.Append(GavelID).ToArray());
            RelicRestoration.ResetAll();
            RelicHunterQuest.ResetForTesting();
            game.Player.Teleport(playerAt, Quaternion.identity);
            game.Visit("AntiqueField");
        }

        [Theory]
        [InlineData("I want to help", true)]
        [InlineData("Good luck", false)]
        public void The_intro_asks_every_question_then_the_send_off_takes_the_quest_and_decides_pledge_and_records(string sendOff, bool pledges)
        {
            Vector3 start = game.Player.transform.position;
            RelicHunterQuest.ResetForTesting();
            // Records and the Gavel are discarded first so every count starts at zero.
            game.Discard(RecordIDs.Append(GavelID).ToArray());
            game.Visit("AntiqueField");
            try
            {
                List<string> lines = game.Talk(Npc(CandleKnightNpc.UID), 10f, AllQuestions.Append(sendOff).ToArray());
                // Three seconds for Caber to leave the shrine after the send-off.
                Engine.Tick(3f);

                // The last line heard must be the chosen send-off's own response from the
                // template.
                Assert.Equal(Caber.SendOffs.Single(s => s.Prompt == sendOff).Response, lines.Last());
                Assert.Equal(1, RelicHunterQuest.Stage);
                Assert.Equal(pledges, RelicHunterQuest.HasPledged);
                // The pledge holds the records back for the hand-in; the farewell gives them now.
                Assert.All(RecordIDs, id => Assert.Equal(pledges ? 0 : 1, Count(id)));
                // Only the pledged player was asked to meet him at the station.
                Assert.Equal(pledges ? false : (bool?)null, Line(ReclaimedJournalID,
                    "Take the mana train and meet Paladin Caber at the Compromised Mana Transfer Station."));
                // The Gavel line is shown unticked whichever send-off was chosen.
                Assert.False(Line(ReclaimedJournalID, "Find the Mighty Gavel and bring it to Paladin Caber."));
                // He left the shrine for the station.
                Assert.Null(Npc(CandleKnightNpc.UID));
            }
            finally
            {
                Cleanup(start);
            }
        }

        [Fact]
        public void The_first_talk_at_the_station_gets_the_full_speech_and_records_the_meeting_later_talks_the_short_greeting_and_Lets_go_has_him_follow()
        {
            Vector3 start = game.Player.transform.position;
            RelicHunterQuest.ResetForTesting();
            game.Discard(GavelID);
            try
            {
                // The pledge taken at the shrine; Caber leaves for the station.
                game.Visit("AntiqueField");
                // By the call in the Gavel test, the second argument is the pledge, so this is the
                // pledged intro.
                RelicHunterQuest.CompleteIntroConversation(false, true);
                Engine.Tick(3f);
                game.Visit(CandleKnightNpc.DepartedScene);
                Character caber = Npc(CandleKnightNpc.UID);
                Assert.True(Vector3.Distance(CandleKnightNpc.DepartedPosition, caber.transform.position) < 0.01f);

                // The first talk opens with the full station speech, records the meeting and ticks
                // the station line.
                List<string> first = game.Talk(caber, 3f, Caber.WaitHereLabel);
                Assert.Equal(Caber.DungeonGreeting, first[0]);
                Assert.True(RelicHunterQuest.HasMetAtDungeon);
                Assert.True(Line(ReclaimedJournalID,
                    "Take the mana train and meet Paladin Caber at the Compromised Mana Transfer Station."));

                // A later talk opens with the short greeting, and the stage stays 1.
                List<string> again = game.Talk(caber, 3f, Caber.LetsGoLabel);
                Assert.Equal(Caber.DungeonGreetingAgain, again[0]);
                Assert.Equal(1, RelicHunterQuest.Stage);

                // Told "Let's go", he walks after the player to his place at the player's flank.
                game.Player.Teleport(caber.transform.position + Vector3.forward * 10f, Quaternion.identity);
                Engine.Tick(1f);
                Vector3 flank = game.Player.transform.position + QuestEscort.FollowOffset;
                // He started about 10 m off; between 1 and 9 m from the flank after one second
                // shows him moving but not yet arrived.
                Assert.InRange(Vector3.Distance(flank, caber.transform.position), 1f, 9f);
                Engine.Tick(3f);
                // Three more seconds put him exactly on the flank spot.
                Assert.True(Vector3.Distance(flank, caber.transform.position) < 0.01f);
            }
            finally
            {
                Cleanup(start);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Showing_the_Gavel_at_the_station_moves_to_the_relic_hunt_and_hands_over_the_records_once(bool pledged)
        {
            Vector3 start = game.Player.transform.position;
            RelicHunterQuest.ResetForTesting();
            game.Discard(RecordIDs.Append(GavelID).ToArray());
            try
            {
                // The pledge held the records back; the farewell gave them at the intro.
                game.Visit("AntiqueField");
                // The theory's flag decides the pledge, so both intro outcomes reach the station.
                RelicHunterQuest.CompleteIntroConversation(!pledged, pledged);
                Engine.Tick(3f);
                game.Visit(CandleKnightNpc.DepartedScene);
                GiveFoundGavel();
                List<string> lines = game.Talk(Npc(CandleKnightNpc.UID), 6f, Caber.FoundItLabel);
                Engine.Tick(3f);

                // Skip(1) drops the greeting; the rest is the found-it lines plus the closing that
                // matches the pledge.
                Assert.Equal(Caber.FoundItLines.Append(pledged ? Caber.ClosingPledged : Caber.ClosingUnpledged), lines.Skip(1));
                Assert.Equal(2, RelicHunterQuest.Stage);
                // One of each record either way: a pledged player gets them now, an unpledged
                // player already had one and gets no second.
                Assert.All(RecordIDs, id => Assert.Equal(1, Count(id)));
                // The player keeps the Gavel.
                Assert.Equal(1, Count(GavelID));
                Assert.True(Line(ReclaimedJournalID, "Find the Mighty Gavel and bring it to Paladin Caber."));
                // The relic-hunt journal line is shown but not yet ticked.
                Assert.False(Line(RelicHuntJournalID, "Bring the four restored weapons to Paladin Caber at the leyline beneath Conflux Mountain."));
                Assert.Null(Npc(CandleKnightNpc.UID));
            }
            finally
            {
                Cleanup(start);
            }
        }

        [Fact]
        public void Carrying_the_Gavel_at_the_intro_replaces_the_send_off_and_goes_straight_to_the_relic_hunt()
        {
            Vector3 start = game.Player.transform.position;
            RelicHunterQuest.ResetForTesting();
            game.Discard(RecordIDs.Append(GavelID).ToArray());
            game.Visit("AntiqueField");
            GiveFoundGavel();
            try
            {
                // AlreadyFoundLabel takes the place of the send-off after every question.
                List<string> lines = game.Talk(Npc(CandleKnightNpc.UID), 10f, AllQuestions.Append(Caber.AlreadyFoundLabel).ToArray());
                Engine.Tick(3f);

                // Comparing with the last three lines requires the found-it lines to be two,
                // followed by the pledged closing.
                Assert.Equal(Caber.FoundItLines.Append(Caber.ClosingPledged), lines.TakeLast(3));
                Assert.Equal(2, RelicHunterQuest.Stage);
                Assert.All(RecordIDs, id => Assert.Equal(1, Count(id)));
                Assert.True(Line(ReclaimedJournalID, "Find the Mighty Gavel and bring it to Paladin Caber."));
                // Only that the line is shown is checked, not whether it is ticked.
                Assert.NotNull(Line(RelicHuntJournalID, "Bring the four restored weapons to Paladin Caber at the leyline beneath Conflux Mountain."));
                Assert.Null(Npc(CandleKnightNpc.UID));
            }
            finally
            {
                Cleanup(start);
            }
        }

        [Fact]
        public void At_the_leyline_Caber_only_waits_until_all_four_relics_are_restored_then_the_yes_moves_to_the_blade()
        {
            Vector3 start = game.Player.transform.position;
            RelicHunterQuest.ResetForTesting();
            RelicRestoration.ResetAll();
            RelicHunterQuest.SetStage(2);
            try
            {
                // Only the first three relics are restored, leaving one missing.
                foreach (var relic in RelicRestoration.Relics.Take(3)) RelicRestoration.SetRestored(relic, true);
                game.Visit(CandleKnightNpc.ConfluxScene);
                Character caber = Npc(CandleKnightNpc.UID);

                // With a relic missing, the refusal is the only outcome: greeting, then his no
                // line, and the stage stays 2.
                List<string> lines = game.Talk(caber, 3f, Caber.ConfluxNoLabel);
                Assert.Equal(new[] { Caber.ConfluxGreeting, Caber.ConfluxNoLine }, lines);
                Assert.Equal(2, RelicHunterQuest.Stage);

                // Restoring the fourth relic lets the yes choice move the quest to stage 3.
                RelicRestoration.SetRestored(RelicRestoration.Relics[3], true);
                lines = game.Talk(caber, 6f, Caber.ConfluxYesLabel);
                Assert.Equal(Caber.ConfluxYesLines, lines.Skip(1));
                Assert.Equal(3, RelicHunterQuest.Stage);
                Assert.True(Line(RelicHuntJournalID, "Bring the four restored weapons to Paladin Caber at the leyline beneath Conflux Mountain."));
                Assert.False(Line(ExaltedBladeJournalID, "Restore the petrified sword from the mountain's peak and bring it to Paladin Caber at the leyline."));
            }
            finally
            {
                Cleanup(start);
            }
        }

        [Fact]
        public void Dying_in_the_unleashed_fight_after_Caber_performed_fails_the_blade_then_finding_his_body_closes_the_questline()
        {
            const string overwhelmed = "Overwhelmed in the Conflux Chamber. Paladin Caber has fallen.";
            const string bladeLost = "The Exalted Blade fell with Paladin Caber.";
            const string bodyFound = "You found Paladin Caber's body in the Conflux Chamber.";
            Character player = game.Player;
            Vector3 start = player.transform.position;
            RelicHunterQuest.ResetForTesting();
            RelicHunterQuest.SetStage(4);
            RitualPerformer.Record(RitualPerformer.Who.Caber);
            try
            {
                game.Visit(RitualEnemySpawner.Scene);
                // The unleash coroutine runs through QuestDirector, and the ticks wait out its
                // delay plus a second.
                QuestDirector.Run(ConfluxBattle.UnleashAfterDelay());
                Engine.Tick(ConfluxBattle.UnleashDelay + 1f);
                Assert.True(ConfluxBattle.Fighting);

                // Damage this large kills the player and loses the battle.
                player.ReceiveDamage(100000f, Vector3.down, true);
                Engine.Tick(1f);
                Assert.True(ConfluxBattle.WasLost);
                Assert.Equal(5, RelicHunterQuest.Stage);
                // Both failure lines are shown unticked, while the body line is not shown yet.
                Assert.False(Line(ExaltedBladeJournalID, overwhelmed));
                Assert.False(Line(ExaltedBladeJournalID, bladeLost));
                Assert.Null(Line(ExaltedBladeJournalID, bodyFound));

                // Back on his feet, the player walks up to the body laid out in the chamber.
                player.Resurrect(null, false);
                Engine.Tick(3f);
                player.Teleport(ConfluxAftermath.BodyPosition + Vector3.right * (ConfluxAftermath.ApproachRadius - 0.5f), Quaternion.identity);
                List<string> lines = Listen(() => Engine.Tick(2f));
                Assert.Equal(ConfluxAftermath.CaberPerformedPages, lines);
                Assert.True(Line(ExaltedBladeJournalID, bodyFound));
                var journal = (Quest)player.Inventory.QuestKnowledge.GetItemFromItemID(ExaltedBladeJournalID);
                // The journal as a whole is completed, and the questline's closed event has a
                // stack.
                Assert.True(journal.GetComponent<QuestProgress>().IsCompleted);
                Assert.True(QuestEventManager.Instance.GetEventCurrentStack("championsofelatt.relichunter.closed") > 0);
            }
            finally
            {
                // A failure before the resurrect could leave the player dead, so the player is
                // raised here before cleanup.
                if (player.IsDead) player.Resurrect(null, false);
                ConfluxBattle.DestroyCombatBarrier();
                game.Discard(ConfluxBattle.ExaltedBladeID);
                Cleanup(start);
            }
        }

        [Fact]
        public void After_the_player_performed_the_rite_Caber_waits_alive_says_farewell_gives_his_gifts_and_goes_to_Monsoon()
        {
            Character player = game.Player;
            Vector3 start = player.transform.position;
            RelicHunterQuest.ResetForTesting();
            RelicHunterQuest.SetStage(6);
            RitualPerformer.Record(RitualPerformer.Who.Player);
            // Gift items are discarded first so each count starts at zero.
            game.Discard(SacrificeScene.EverlightID, SacrificeScene.BackpackID);
            try
            {
                game.Visit(RitualEnemySpawner.Scene);
                // The player's-rite outcome builds with Caber alive at his own position.
                SacrificeScene.BuildInBackground();
                Engine.Tick(5f);
                Assert.True(SacrificeScene.BuildFinished);
                Assert.True(Vector3.Distance(SacrificeScene.PlayerOutcomePlayerPosition, player.transform.position) < 0.01f);
                Character caber = Npc(CandleKnightNpc.UID);
                Assert.True(caber.Alive);
                Assert.True(Vector3.Distance(SacrificeScene.LivingCaberPosition, caber.transform.position) < 0.01f);

                player.Teleport(SacrificeScene.LivingCaberPosition + Vector3.right * (SacrificeScene.TriggerRadius - 1f), Quaternion.identity);
                // Twelve seconds covers the whole farewell.
                List<string> lines = Listen(() => Engine.Tick(12f));

                Assert.Equal(SacrificeScene.CaberFarewell, lines);
                Assert.Equal(1, Count(SacrificeScene.EverlightID));
                Assert.Equal(1, Count(SacrificeScene.BackpackID));
                // He is gone from the chamber, the stage is 7 and the Monsoon line is ticked.
                Assert.Null(Npc(CandleKnightNpc.UID));
                Assert.Equal(7, RelicHunterQuest.Stage);
                Assert.True(Line(ExaltedBladeJournalID, "Paladin Caber has returned to Monsoon with word of your triumph."));
                // Talking to him afterwards no longer plays the farewell.
                Assert.False(SacrificeScene.FarewellRunning);
            }
            finally
            {
                // Heralds and gifts are cleared before the shared cleanup.
                RelicHeralds.DismissAllImmediately();
                game.Discard(SacrificeScene.EverlightID, SacrificeScene.BackpackID);
                Cleanup(start);
            }
        }

        [Fact]
        public void Talking_to_the_merchant_strikes_his_chatter_gesture_and_frees_him_once_the_talk_is_over()
        {
            game.Visit("AntiqueField");
            Character kine = Npc(MerchantNpc.UID);
            // Starting at NONE means a handler that never fired leaves the assert comparing
            // against NONE, which fails.
            Character.SpellCastType during = Character.SpellCastType.NONE;
            // Each subtitle samples the merchant's current cast and queues Continue for the next
            // frame, so the talk advances with no input and `during` keeps the last pose seen.
            System.Action<SubtitlesRequestInfo> onLine = info => { during = kine.CurrentSpellCast; Engine.nextFrame.Add(info.Continue); };
            DialogueTree.OnSubtitlesRequest += onLine;
            try
            {
                kine.GetComponentInChildren<NPCInteraction>().Activate(game.Player);
                Engine.Tick(0.5f);
            }
            finally
            {
                // The handler is removed in finally so later tests' dialogue is not
                // auto-continued.
                DialogueTree.OnSubtitlesRequest -= onLine;
            }
            Assert.Equal(NpcChatter.Gesture, during);
            // Two seconds after the talk has run out, the pose must be cleared.
            Engine.Tick(2f);
            // Back to his template's rest: no pose.
            Assert.Equal(Character.SpellCastType.NONE, kine.CurrentSpellCast);
        }
    }
}
