/*
 * Checks these NPC systems in the shared booted game by visiting scenes, acting through static
 * entry points and letting time pass with Engine.Tick, then reading stats, statuses, RPCs or the
 * save file. The co-op tests join a test room through PhotonNetwork's test hooks, read the calls
 * recorded in SentRpcs and leave in finally through LeaveRoom. The ambush tests build the Conflux
 * Chamber ambush with StageAmbush and tear it down with EndAmbush, which resets the quest and
 * returns to AntiqueField. Talk drives a conversation by answering the dialogue events and then
 * stops any tree still running.
 */
using System.Linq;
using Champions_of_Elatt.NPCs;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.World;

namespace Tests
{
    // The NPC systems besides placement and the quest: lurkers, the wandering NPCs, the co-op
    // relays and join guard, the merchant's saved pouch and the Immaculates' wards.
    [Collection("game")]
    public class NpcSystemTests
    {
        /// <summary>
        /// The booted game shared across the collection; scene visits and the player persist from
        /// test to test.
        /// </summary>
        private readonly Booted game;
        public NpcSystemTests(Booted game)
        {
            this.game = game;
        }

        [Fact]
        public void The_wandering_cleric_spawns_with_her_settings_equips_her_off_hand_and_keeps_Discipline()
        {
            game.Visit("AntiqueField");

            Character cleric = Npc(WanderingClericNpc.UID);
            // A 0.01 tolerance: she spawns exactly at her configured spot.
            Assert.True(Vector3.Distance(new Vector3(1566.000f, 27.195f, 720.616f), cleric.transform.position) < 0.01f);
            Assert.Equal(Character.Factions.Player, cleric.Faction);
            Assert.Equal(200f, cleric.Stats.MaxHealth);
            Assert.Equal(100f, cleric.Stats.MaxStamina);
            Assert.Equal(5, cleric.Stats.ManaPoint);
            Assert.Equal(5f, cleric.GetComponentInChildren<AISWander>(true).Range);
            Assert.Equal(-1968, cleric.Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Chest).ItemID);
            // Her skills are taught on her first frames.
            Assert.True(cleric.Inventory.SkillKnowledge.IsItemLearned(-1989));
            Assert.True(cleric.Inventory.SkillKnowledge.IsItemLearned(-1985));
            // The off-hand goes in a second after she appears.
            Assert.Equal(5110040, cleric.LeftHandEquipment.ItemID);
            Assert.True(cleric.StatusEffectMngr.HasStatusEffect("Discipline"));

            // Discipline wears off; the next check puts it back.
            cleric.StatusEffectMngr.RemoveStatusWithIdentifierName("Discipline");
            Assert.False(cleric.StatusEffectMngr.HasStatusEffect("Discipline"));
            // 5.1 seconds of play is enough for a status check to run, and that check puts
            // Discipline back.
            Engine.Tick(5.1f);
            Assert.True(cleric.StatusEffectMngr.HasStatusEffect("Discipline"));

            // The paladin has his own numbers and no status keeper.
            Character paladin = Npc(WanderingPaladinNpc.UID);
            Assert.Equal(300f, paladin.Stats.MaxHealth);
            Assert.Equal(120f, paladin.Stats.MaxStamina);
            Assert.Equal(-1962, paladin.LeftHandEquipment.ItemID);
            // No WanderingNpcStatus on him, so nothing reapplies a status on the paladin.
            Assert.Null(paladin.GetComponent<WanderingNpcStatus>());
        }

        [Fact]
        public void The_wandering_paladin_uses_his_skills_only_on_a_hostile_in_melee_reach()
        {
            game.Visit("AntiqueField");
            Character paladin = Npc(WanderingPaladinNpc.UID);
            // His skills with a cooldown show when they were used (a pick every 5 s, at random
            // among the ready ones, half of them these two).
            Skill[] timed = { Known(paladin, -1992), Known(paladin, -1996) };
            // Whether one of them is used within the given seconds of play.
            bool UsedWithin(float seconds)
            {
                for (float t = 0f; t < seconds; t += 1f)
                {
                    Engine.Tick(1f);
                    if (timed.Any(s => s.InCooldown())) return true;
                }
                return false;
            }
            // Placed 20 m along x from the paladin, as a Bandit, so it is hostile but out of
            // reach.
            Character hostile = Character.Create("Bandit", paladin.transform.position + new Vector3(20f, 0f, 0f), false, Character.Factions.Bandits);
            try
            {
                // With no target, six picks in 30 seconds use neither skill.
                Assert.False(UsedWithin(30f));

                // Locked on, but 20 m away: beyond the 6 m melee reach.
                paladin.TargetingSystem.LockedCharacter = hostile;
                Assert.False(UsedWithin(30f));

                // Moved to 3 m from the paladin, inside the 6 m reach, while he stays locked on.
                hostile.transform.position = paladin.transform.position + new Vector3(3f, 0f, 0f);
                // The picks are random among ready skills, so a longer window gives them room to
                // land on one of the two.
                Assert.True(UsedWithin(60f));
            }
            finally
            {
                // The lock is cleared before the bandit is destroyed, so the shared paladin leaves
                // the test with no target.
                paladin.TargetingSystem.LockedCharacter = null;
                Object.Destroy(hostile.gameObject);
            }
        }

        [Fact]
        public void A_lurker_stands_in_its_scene_once_its_body_is_harvested_and_stays_dead_once_killed()
        {
            // Looked up by its key; the record tracks the live shape and whether it was killed.
            LurkerEncounters.Lurker lurker = LurkerEncounters.Find("antiquefield8.shellhorror");
            Vector3 mark = new Vector3(-7.606f, -4.843f, 48.348f);
            try
            {
                // The Shell Horror the game keeps in Emercar_Dungeon3, known by its UID: the
                // arrival there harvests its body.
                Object.DontDestroyOnLoad(game.Player.gameObject);
                // The loader's flag is raised for the load frame and lowered afterward, then five
                // seconds let the arrival run its harvest.
                NetworkLevelLoader.Instance.SetLoading(true);
                SceneManager.LoadScene(LurkerEncounters.EmercarShellHorrorScene);
                Engine.Frame();
                NetworkLevelLoader.Instance.SetLoading(false);
                Engine.Tick(5f);
                // The body is now cached as a template, which the later visit needs in order to
                // place the lurker.
                Assert.True(EnemyTemplates.Has(LurkerEncounters.EmercarShellHorror));

                game.Visit("AntiqueField_Dungeon8");
                Character shape = lurker.Live;
                Assert.NotNull(shape);
                // Exactly one character carries the spawn prefix, and it is the lurker's live
                // shape, so it was placed once.
                Assert.Same(shape, CharacterManager.Instance.Characters.Values.Single(c => c.name.StartsWith(LurkerEncounters.SpawnPrefix)));
                Assert.True(Vector3.Distance(mark, shape.transform.position) < 0.5f);
                // The placed shape gets its own UID, not the UID of the body it was built from.
                Assert.NotEqual(LurkerEncounters.EmercarShellHorrorUID, shape.UID.ToString());

                // Killed: recorded, and the next visit places nothing.
                shape.ReceiveDamage(100000f, Vector3.down, true);
                Engine.Tick(1f);
                Assert.True(LurkerEncounters.HasBeenKilled(lurker));
                game.Visit("AntiqueField_Dungeon8");
                Assert.Null(lurker.Live);
                Assert.DoesNotContain(CharacterManager.Instance.Characters.Values, c => c.name.StartsWith(LurkerEncounters.SpawnPrefix));
            }
            finally
            {
                // ResetAll clears the kill record, as the assert after finally confirms.
                LurkerEncounters.ResetAll();
                game.Visit("AntiqueField");
            }
            Assert.False(LurkerEncounters.HasBeenKilled(lurker));
        }

        [Fact]
        public void A_guest_joining_the_host_takes_the_mod_NPCs_away_keeps_an_arrival_empty_and_brings_them_back()
        {
            game.Visit("AntiqueField");
            Assert.NotNull(Npc(LeftPriestNpc.UID));
            PhotonNetwork.JoinTestRoom(1);
            try
            {
                // One second lets the join guard see the guest and take the mod NPCs away.
                Engine.Tick(1f);
                Assert.True(NpcCoopJoinGuard.SpawningSuppressed);
                Assert.Null(Npc(LeftPriestNpc.UID));
                Assert.Null(Npc(MerchantNpc.UID));

                // A scene arrival while the guest loads places nothing either.
                game.Visit("AntiqueField");
                Assert.Null(Npc(LeftPriestNpc.UID));

                // Twelve seconds after the load settles, they are back.
                Engine.Tick(15f);
                Assert.False(NpcCoopJoinGuard.SpawningSuppressed);
                Assert.NotNull(Npc(LeftPriestNpc.UID));
                Assert.NotNull(Npc(MerchantNpc.UID));
            }
            finally
            {
                LeaveRoom();
            }
        }

        [Fact]
        public void In_a_room_the_host_relays_a_story_NPC_conversation_with_its_voice_and_reply_but_not_a_trainer_one()
        {
            // Reset so Caber is placed and speaks his opening conversation.
            Champions_of_Elatt.Quests.RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            PhotonNetwork.JoinTestRoom(1);
            try
            {
                // The guest's join has settled and the NPCs are back.
                Engine.Tick(15f);
                PhotonNetwork.SentRpcs.Clear();
                Talk(Npc(CandleKnightNpc.UID));
                // Each RPC is flattened to "Name:arg|arg" for comparison; a line by Caber becomes
                // "RPC_DialogueLine:Paladin Caber|Well met Traveller".
                string[] sent = PhotonNetwork.SentRpcs.Select(r => r.MethodName + ":" + string.Join("|", r.Args)).ToArray();
                // Only the first five are compared, in order: the greeting's voice goes out before
                // the dialogue begins, and the reply's voice follows the reply line.
                Assert.Equal(new[]
                {
                    "RPC_DialogueVoice:" + CaberVoice.Greeting + "|1.1",
                    "RPC_DialogueBegin:",
                    "RPC_DialogueLine:Paladin Caber|Well met Traveller",
                    "RPC_DialogueLine:Host|Who are you?",
                    "RPC_DialogueVoice:" + CaberVoice.WhoAreYou + "|1.1",
                }, sent.Take(5));
                // Every relayed call targets the others in the room, never the host itself.
                Assert.All(PhotonNetwork.SentRpcs, r => Assert.Equal(PhotonTargets.Others, r.Target));
                Assert.Equal("RPC_DialogueEnd", PhotonNetwork.SentRpcs.Last().MethodName);

                // The trainer is no story NPC: nothing of it goes out.
                PhotonNetwork.SentRpcs.Clear();
                Talk(Npc(Champions_of_Elatt.Paladin.PaladinTrainer.UID));
                Assert.Empty(PhotonNetwork.SentRpcs);
            }
            finally
            {
                LeaveRoom();
            }
        }

        // Opens the NPC's dialogue, takes the first option of the first menu, then walks away at
        // the next menu.
        private void Talk(Character npc)
        {
            // Captured by the menu handler, so it counts the menus across the whole conversation.
            int menus = 0;
            System.Action<NodeCanvas.DialogueTrees.SubtitlesRequestInfo> onLine = info => info.Continue();
            System.Action<NodeCanvas.DialogueTrees.MultipleChoiceRequestInfo> onMenu = info =>
            {
                // True only for the first menu; later menus get no answer, which leaves the tree
                // waiting until it is stopped below.
                if (menus++ == 0) info.SelectOption(0);
            };
            NodeCanvas.DialogueTrees.DialogueTree.OnSubtitlesRequest += onLine;
            NodeCanvas.DialogueTrees.DialogueTree.OnMultipleChoiceRequest += onMenu;
            try
            {
                npc.GetComponentInChildren<NPCInteraction>().Activate(game.Player);
                Engine.Frame();
            }
            finally
            {
                NodeCanvas.DialogueTrees.DialogueTree.OnSubtitlesRequest -= onLine;
                NodeCanvas.DialogueTrees.DialogueTree.OnMultipleChoiceRequest -= onMenu;
            }
            // A copy is iterated, so the loop does not walk the same collection it is stopping
            // trees from.
            foreach (var tree in NodeCanvas.DialogueTrees.DialogueTree.running.ToArray()) tree.Stop(false);
            // One second lets the stopped conversations finish before the caller reads the
            // results.
            Engine.Tick(1f);
        }

        [Fact]
        public void The_Immaculate_shape_of_the_ambush_is_built_with_its_three_permanent_wards()
        {
            Character shape = StageAmbush();
            try
            {
                Assert.True(shape.StatusEffectMngr.HasStatusEffect(ImmaculateWards.ImpactResistanceIdentifier));
                Assert.True(shape.StatusEffectMngr.HasStatusEffect(ImmaculateWards.ImpactBonusIdentifier));
                Assert.True(shape.StatusEffectMngr.HasStatusEffect(ImmaculateWards.ElementalIdentifier));
                // The three wards raise impact resistance to 25, impact to 20, and every element
                // listed in ImmaculateWards.Elements to 20.
                Assert.Equal(25f, shape.Stats.GetStat("ImpactResistance").CurrentValue);
                Assert.Equal(20f, shape.Stats.GetStat("Impact").CurrentValue);
                Assert.All(ImmaculateWards.Elements, e => Assert.Equal(20f, shape.Stats.GetStat(e).CurrentValue));
                // They never run out.
                Engine.Tick(30f);
                Assert.True(shape.StatusEffectMngr.HasStatusEffect(ImmaculateWards.ElementalIdentifier));
            }
            finally
            {
                EndAmbush();
            }
        }

        [Fact]
        public void In_a_room_the_ambush_is_announced_to_the_others_and_replayed_to_each_guest_after_a_late_join()
        {
            PhotonNetwork.JoinTestRoom(1);
            try
            {
                // 1.1 seconds lets the join watchers take the room's head count before the
                // recording is cleared.
                Engine.Tick(1.1f);
                PhotonNetwork.SentRpcs.Clear();
                Character shape = StageAmbush();
                SentRpc announce = PhotonNetwork.SentRpcs.First(r => r.MethodName == "RPC_SpawnAmbushEnemy");
                Assert.Equal(PhotonTargets.Others, announce.Target);
                // The first three arguments are the spot index 0, the "EliteImmaculate" body and
                // the shape's UID as a string; the fourth is an int array with one entry.
                Assert.Equal(new object[] { 0, "EliteImmaculate", shape.UID.ToString() }, announce.Args.Take(3));
                Assert.Single((int[])announce.Args[3]);

                // A second guest arrives: fifteen seconds on, every guest gets the placement again.
                PhotonNetwork.SentRpcs.Clear();
                PhotonNetwork.AddTestPlayer();
                Engine.Tick(10f);
                // Nothing after 10 seconds; by 18 seconds the replay has gone out.
                Assert.DoesNotContain(PhotonNetwork.SentRpcs, r => r.MethodName == "RPC_SpawnAmbushEnemy");
                Engine.Tick(8f);
                // Only spot 0's replays are kept, since other spots are announced with their own
                // calls.
                SentRpc[] replays = PhotonNetwork.SentRpcs.Where(r => r.MethodName == "RPC_SpawnAmbushEnemy" && (int)r.Args[0] == 0).ToArray();
                // Sequence equality: one replay for each non-local player, in the order of
                // playerList.
                Assert.Equal(PhotonNetwork.playerList.Where(p => !p.IsLocal), replays.Select(r => r.TargetPlayer));
                // Each replay carries the same arguments as the first announcement.
                Assert.All(replays, r => Assert.Equal(announce.Args, r.Args));
            }
            finally
            {
                EndAmbush();
                LeaveRoom();
            }
        }

        // The ambush at the Conflux Chamber, placed as the rite leaves it, from the bodies the
        // menu fetch cached; its first spot is the Immaculate's shape.
        private Character StageAmbush()
        {
            Champions_of_Elatt.Quests.RelicHunterQuest.ResetForTesting();
            Champions_of_Elatt.Quests.RelicHunterQuest.SetStage(4);
            Champions_of_Elatt.Quests.RitualPerformer.Record(Champions_of_Elatt.Quests.RitualPerformer.Who.Player);
            game.Visit(RitualEnemySpawner.Scene);
            Champions_of_Elatt.Quests.QuestDevSettings.SpawnAmbush.Value = true;
            // Up to 30 one-second ticks, stopping once every spot holds a body; if all bodies
            // stand by the fourth second, the loop stops after four ticks.
            for (int i = 0; i < 30 && RitualEnemySpawner.Spawned.Count < RitualEnemySpawner.Spots.Length; i++) Engine.Tick(1f);
            Assert.Equal(RitualEnemySpawner.Spots.Length, RitualEnemySpawner.Spawned.Count);
            // The first spot is the Immaculate's shape.
            return RitualEnemySpawner.Spawned[0];
        }

        /// <summary>
        /// Despawns the bodies, resets the quest and returns to AntiqueField, so later tests start
        /// clean.
        /// </summary>
        private void EndAmbush()
        {
            RitualEnemySpawner.DespawnAll();
            Champions_of_Elatt.Quests.RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
        }

        [Fact]
        public void The_merchant_pouch_is_saved_under_the_character_and_merchant_and_restored_after_a_reload()
        {
            game.Visit("AntiqueField");
            Character kine = Npc(MerchantNpc.UID);
            ItemContainer pouch = kine.GetComponentInChildren<Merchant>().MerchantPouch;
            // The player buys the first stack and the merchant's purse changes.
            Item bought = pouch.GetContainedItems().First();
            // Destroying the first stack, plus the purse change below, takes the place of a
            // purchase.
            Object.Destroy(bought.gameObject);
            pouch.ContainedSilver = 1234;
            // 1.5 seconds of play lets the pouch be written to the save file.
            Engine.Tick(1.5f);
            // The IDs are sorted, so the comparison after the reload ignores shelf order.
            int[] shelf = pouch.GetContainedItems().Select(i => i.ItemID).OrderBy(i => i).ToArray();

            // Records are keyed by the player's UID and the merchant's UID joined with "|", so
            // each character and merchant pair gets its own shelf.
            string key = game.Player.UID + "|" + kine.GetComponentInChildren<MerchantStock>().MerchantUID;
            // Single requires exactly one tab-separated MERCHANT record for the key; field 3 holds
            // the silver.
            string[] record = System.IO.File.ReadAllLines(MerchantPersistence.DebugFilePath)
                .Single(l => l.StartsWith("MERCHANT\t" + key + "\t")).Split('\t');
            Assert.Equal("1234", record[3]);

            // Back in the area: a new merchant, the same shelf and purse.
            game.Visit("AntiqueField");
            ItemContainer restored = Npc(MerchantNpc.UID).GetComponentInChildren<Merchant>().MerchantPouch;
            // A different pouch object shows the merchant was built anew, yet its purse and shelf
            // match the saved ones.
            Assert.NotSame(pouch, restored);
            Assert.Equal(1234, restored.ContainedSilver);
            Assert.Equal(shelf, restored.GetContainedItems().Select(i => i.ItemID).OrderBy(i => i).ToArray());
        }

        private static void LeaveRoom()
        {
            PhotonNetwork.LeaveTestRoom();
            // The join watchers take the room's new head count as their baseline.
            Engine.Tick(1.1f);
        }

        /// <summary>
        /// A direct cast: an item of another type throws, and a missing one gives null.
        /// </summary>
        private static Skill Known(Character c, int id) => (Skill)c.Inventory.SkillKnowledge.GetItemFromItemID(id);
    }
}
