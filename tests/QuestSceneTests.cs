/*
 * Plays the Relic Hunter questline's scenes end to end against one booted game that every test in
 * the "game" collection shares. Each fact resets quest or relic state, sets what the scene reads
 * (stage, performer, held items), then visits a scene. Time is driven with Engine.Tick, and the
 * test asserts on positions, spoken lines, inventories, quest stage and the game log. Setup such
 * as SetStage or RitualPerformer.Record happens before the Visit that builds the scene. Because
 * state outlives a test, each finally block undoes what the test changed: it dismisses heralds,
 * discards items, resets the quest and returns the player to Antique Field.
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
    // The Relic Hunter questline's scenes: relic restoration and its heralds, Caber's escort and
    // revive, the confrontation and the hold before the Conflux battle, the endings.
    [Collection("game")]
    public class QuestSceneTests
    {
        /// <summary>
        /// The shared booted game, injected by the collection fixture; anything a test leaves in it
        /// is seen by the next test.
        /// </summary>
        private readonly Booted game;

        public QuestSceneTests(Booted game)
        {
            this.game = game;
        }

        /// <summary>
        /// Item ID of the mace relic; RelicHeralds.ForRelic("mace") gives the herald tied to it.
        /// </summary>
        private const int MaceID = -1951;

        // The questline's saved "closed" record.
        private static bool Closed => QuestEventManager.Instance.GetEventCurrentStack("championsofelatt.relichunter.closed") > 0;

        [Fact]
        public void A_relic_first_held_after_arrival_is_recorded_and_its_herald_rises_in_front_and_thanks_the_player()
        {
            // Restoration is reset and the mace discarded so that receiving it below counts as the
            // first hold after arrival, not the silent held-on-arrival case.
            RelicRestoration.ResetAll();
            game.Discard(MaceID);
            game.Visit("AntiqueField");
            RelicHeralds.Herald velia = RelicHeralds.ForRelic("mace");
            try
            {
                Character player = game.Player;
                // The spot SpawnDistanceMetres along the player's facing, taken before the item
                // arrives, so it is where the herald should speak from.
                Vector3 mark = player.transform.position + player.transform.forward * RelicHeralds.SpawnDistanceMetres;
                Vector3? spokeFrom = null;
                // Because of ??=, only the first subtitle's position is kept, so later lines
                // cannot overwrite where the herald stood when it began speaking.
                System.Action<SubtitlesRequestInfo> where = _ => spokeFrom ??= Npc(velia.UID).transform.position;
                List<string> lines = Listen(() =>
                {
                    // Receiving the mace after arrival is what records the restoration and starts
                    // the herald.
                    player.Inventory.ReceiveItemReward(MaceID, 1, false);
                    Engine.Tick(1f);
                    Assert.True(RelicRestoration.IsRestored(MaceID));
                    Assert.Equal(1, RelicRestoration.RestoredCount);
                    // Staged underground first.
                    Assert.True(Npc(velia.UID).transform.position.y < mark.y - 50f);
                    // The handler is attached only after the underground check, so the position it
                    // captures is the one at speech time.
                    DialogueTree.OnSubtitlesRequest += where;
                    Engine.Tick(3f);
                    DialogueTree.OnSubtitlesRequest -= where;
                });
                // Lifted onto the mark before it spoke its thanks; then it left.
                Assert.Equal(new[] { velia.Line }, lines);
                // A 0.01 m tolerance means the herald was placed on the mark, not merely walked
                // near it.
                Assert.True(Vector3.Distance(mark, spokeFrom.Value) < 0.01f);
                // A null lookup shows the herald is gone within the three seconds after it spoke.
                Assert.Null(Npc(velia.UID));
            }
            finally
            {
                // Clears a herald left standing if an assert failed mid-scene, before the mace and
                // restoration are reset.
                RelicHeralds.DismissAllImmediately();
                game.Discard(MaceID);
                RelicRestoration.ResetAll();
            }
        }

        [Fact]
        public void A_relic_already_held_on_arrival_is_recorded_silently_without_a_herald()
        {
            RelicRestoration.ResetAll();
            // The mace is in the inventory before the Visit, so it is already held on arrival.
            game.Player.Inventory.ReceiveItemReward(MaceID, 1, false);
            try
            {
                // Listen wraps the Visit itself, so a line spoken during arrival would be caught
                // and fail Assert.Empty.
                List<string> lines = Listen(() => game.Visit("AntiqueField"));
                Assert.True(RelicRestoration.IsRestored(MaceID));
                Assert.Empty(lines);
                Assert.Null(Npc(RelicHeralds.ForRelic("mace").UID));
            }
            finally
            {
                RelicHeralds.DismissAllImmediately();
                game.Discard(MaceID);
                RelicRestoration.ResetAll();
            }
        }

        [Fact]
        public void An_escorting_Caber_drops_a_fight_beyond_the_leash_to_follow_and_is_brought_up_when_left_far_behind()
        {
            RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            Character player = game.Player;
            Character caber = Npc(CandleKnightNpc.UID);
            AISWander wander = caber.GetComponentInChildren<AISWander>(true);
            // A Bandits foe at Caber's own position gives him something to be locked onto while
            // the player moves off.
            Character foe = Character.Create("EscortFoe", caber.transform.position, false, Character.Factions.Bandits);
            // Position and facing are kept so the finally block can put the player back for later
            // tests.
            Vector3 start = player.transform.position;
            Quaternion facing = player.transform.rotation;
            try
            {
                // Starting the escort points Caber's AISWander at the player's transform with
                // FollowOffset and enables it, as the next asserts check.
                RelicHunterQuest.BeginEscort();
                Assert.True(QuestEscort.IsEscorting(CandleKnightNpc.UID));
                Assert.Same(player.transform, wander.FollowTransform);
                Assert.Equal(QuestEscort.FollowOffset, wander.FollowOffset);
                Assert.True(wander.enabled);

                // The player runs 25 m off while Caber fights: he drops the fight and sets off after him.
                caber.TargetingSystem.LockedCharacter = foe;
                Vector3 caberAt = caber.transform.position;
                // 25 m ahead of Caber is beyond the leash that drops the fight, yet short of the
                // 60 m case that brings him up.
                player.Teleport(caberAt + Vector3.forward * 25f, Quaternion.identity);
                Engine.Tick(1.1f);
                Assert.Null(caber.TargetingSystem.LockedCharacter);
                // From 25 m, a gap under 24 m after 1.1 s shows he moved toward the player and did
                // more than just clear his target.
                Assert.True(Vector3.Distance(player.transform.position, caber.transform.position) < 24f);

                // 60 m away he is brought up to just behind the player.
                player.Teleport(caberAt + Vector3.forward * 60f, Quaternion.identity);
                Engine.Tick(1.1f);
                Assert.True(Vector3.Distance(player.transform.position, caber.transform.position) < 2f);

                // He walks faster the further he falls behind: from 9 m he closes on his flank
                // spot more than from 3 m.
                float Closing(float behind)
                {
                    // Each call places the player relative to Caber's current position, so the
                    // earlier call leaving him elsewhere does not skew the next.
                    player.Teleport(caber.transform.position + Vector3.forward * behind, Quaternion.identity);
                    Vector3 flank = player.transform.position + QuestEscort.FollowOffset;
                    // Waiting FollowRefreshTime first lets him pick up the new target, so the 0.25
                    // s window measures walking only.
                    Engine.Tick(QuestEscort.FollowRefreshTime); // he has set off
                    float from = Vector3.Distance(flank, caber.transform.position);
                    Engine.Tick(0.25f);
                    // The metres closed on the flank spot in 0.25 s of walking.
                    return from - Vector3.Distance(flank, caber.transform.position);
                }
                // A 0.2 m margin over 0.25 s means he must close at least 0.8 m/s faster from 9 m
                // than from 3 m.
                Assert.True(Closing(9f) > Closing(3f) + 0.2f);

                // Ending the escort undoes the setup: follow target cleared and wandering switched
                // off.
                RelicHunterQuest.EndEscort();
                Assert.False(QuestEscort.IsEscorting(CandleKnightNpc.UID));
                Assert.Null(wander.FollowTransform);
                Assert.False(wander.enabled);
            }
            finally
            {
                // Object resolves to UnityEngine.Object because System is not imported, so this is
                // Unity's Destroy on the foe's game object.
                Object.Destroy(foe.gameObject);
                player.Teleport(start, facing);
                RelicHunterQuest.ResetForTesting();
                // One second of game time after the reset before the next test runs.
                Engine.Tick(1f);
            }
        }

        [Fact]
        public void A_downed_Caber_gets_up_at_half_health_after_three_seconds_but_stays_down_on_a_sixth_fall_within_a_minute()
        {
            RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            // The loop guard's minute is counted from the first revive after a minute of play.
            if (Time.time < 61f) Engine.Tick(61f - Time.time);
            Character caber = Npc(CandleKnightNpc.UID);
            // The log length marks where this test's output begins; Substring(seen) later searches
            // only what was logged after it.
            int seen = game.Log.Length;
            try
            {
                // The companion's max health is the value the revives are measured against.
                Assert.Equal(CandleKnightNpc.CompanionHealth, caber.Stats.ActiveMaxHealth);
                for (int fall = 1; fall <= 5; fall++)
                {
                    // Every fall uses a hit big enough to kill him, which the IsDead check
                    // confirms.
                    caber.ReceiveDamage(10000f, Vector3.down, true);
                    // 2.9 s still down and 3.1 s up brackets the three-second delay within 0.2 s.
                    Engine.Tick(2.9f);
                    Assert.True(caber.IsDead);
                    Engine.Tick(0.2f);
                    Assert.True(caber.Alive);
                    // Revived at CompanionHealth / 2 within 0.01; if CompanionHealth were 400 he
                    // must stand at 200 each time.
                    Assert.Equal(CandleKnightNpc.CompanionHealth / 2f, caber.Stats.CurrentHealth, 0.01f);
                }
                // Raised through the game's resurrect call, not the fallback.
                Assert.DoesNotContain("SendResurrect RPC failed", game.Log.Substring(seen));
                // The five falls took 5 × (2.9 + 0.2) = 15.5 s, so this sixth fall lands well
                // inside the minute that counts falls.
                caber.ReceiveDamage(10000f, Vector3.down, true);
                // Ten seconds is far past the three-second revive, so still being dead shows the
                // guard held.
                Engine.Tick(10f);
                Assert.True(caber.IsDead);
            }
            finally
            {
                // A fresh Caber for the tests that follow.
                NpcSpawnManager.Despawn(CandleKnightNpc.UID);
                // A second passes between the despawn and RespawnAll so the respawn starts from no
                // Caber at all.
                Engine.Tick(1f);
                NpcSpawnManager.RespawnAll();
                // Three seconds for the respawned Caber to be in place before the next test looks
                // him up.
                Engine.Tick(3f);
            }
        }

        [Fact]
        public void The_stasis_roots_a_held_character_renews_its_status_past_the_lifespan_and_lets_go_on_release()
        {
            RelicHunterQuest.ResetForTesting();
            game.Visit("AntiqueField");
            Character caber = Npc(CandleKnightNpc.UID);
            CharacterAI ai = caber.GetComponent<CharacterAI>();
            Stat attackSpeed = caber.Stats.GetStat("AttackSpeed");
            // Caber's attack speed before the stasis, the value it must return to after release.
            float freeAttackSpeed = attackSpeed.CurrentValue;
            Vector3 spot = caber.transform.position;
            try
            {
                // Adding him applies the stasis status, zeroes his AI speed and adds
                // ConfluxStasis.AttackSpeed on top of his free value.
                ConfluxStasis.Add(caber);
                Assert.True(caber.StatusEffectMngr.HasStatusEffect(ConfluxStasisStatusEffect.Identifier));
                Assert.Equal(0f, ai.SpeedModif);
                Assert.Equal(freeAttackSpeed + ConfluxStasis.AttackSpeed, attackSpeed.CurrentValue, 0.001f);

                // Well past the status's two seconds it is still on, and a shove is undone.
                Engine.Tick(ConfluxStasis.Lifespan * 3f);
                Assert.True(caber.StatusEffectMngr.HasStatusEffect(ConfluxStasisStatusEffect.Identifier));
                // A 1 m shove to the right tests the pin.
                caber.transform.position = spot + Vector3.right;
                // Being back exactly at the spot after one refresh interval plus 0.05 s shows each
                // refresh puts him back.
                Engine.Tick(ConfluxStasis.RefreshSeconds + 0.05f);
                Assert.Equal(spot, caber.transform.position);

                ConfluxStasis.Release();
                // Release restores the AI speed at once, while the status may linger until its
                // lifespan runs out.
                Assert.Equal(1f, ai.SpeedModif);
                // Lifespan plus half a second gives the last applied status time to expire and
                // take its attack-speed change with it.
                Engine.Tick(ConfluxStasis.Lifespan + 0.5f);
                Assert.False(caber.StatusEffectMngr.HasStatusEffect(ConfluxStasisStatusEffect.Identifier));
                Assert.Equal(freeAttackSpeed, attackSpeed.CurrentValue, 0.001f);
                caber.transform.position = spot + Vector3.right;
                Engine.Tick(1f);
                // After release the same shove stays, so nothing pins him any more.
                Assert.Equal(spot + Vector3.right, caber.transform.position);
            }
            finally
            {
                // Release runs again here so a failure before the release above still frees Caber,
                // and he is put back on his spot.
                ConfluxStasis.Release();
                caber.Teleport(spot, caber.transform.rotation);
            }
        }

        [Fact]
        public void Walking_into_the_chamber_after_the_rite_opens_the_confrontation_calls_the_heralds_and_blesses_the_player()
        {
            RelicHunterQuest.ResetForTesting();
            // Stage 4 with the blade forged and the player recorded as performer are the
            // conditions this confrontation is set up under; all are in place before the chamber
            // is visited.
            RelicHunterQuest.SetStage(4);
            RelicHunterQuest.NoticeBladeForged();
            RitualPerformer.Record(RitualPerformer.Who.Player);
            Character player = game.Player;
            Vector3 start = player.transform.position;
            try
            {
                game.Visit(RitualEnemySpawner.Scene);
                Character caber = Npc(CandleKnightNpc.UID);
                // Just outside the trigger radius nothing happens.
                player.Teleport(ConfluxConfrontation.TriggerPoint + Vector3.right * (ConfluxConfrontation.TriggerRadius + 1f), Quaternion.identity);
                // A full second just outside the radius must produce no lines and leave the scene
                // unplayed.
                List<string> outside = Listen(() => Engine.Tick(1f));
                Assert.Empty(outside);
                Assert.False(ConfluxConfrontation.HasPlayed);

                // Just inside, on the altar's side, within the blessing's reach.
                player.Teleport(ConfluxConfrontation.TriggerPoint + Vector3.left * (ConfluxConfrontation.TriggerRadius - 1f), Quaternion.identity);
                // Twelve seconds covers the whole seven-line exchange collected below.
                List<string> lines = Listen(() => Engine.Tick(12f));
                Assert.True(ConfluxConfrontation.HasPlayed);
                // Assert.Equal on the arrays checks the order of the lines as well as their
                // content.
                Assert.Equal(new[]
                {
                    ConfluxConfrontation.ImmaculateOpening, ConfluxConfrontation.CaberReply, ConfluxConfrontation.ImmaculateThreat,
                    ConfluxConfrontation.Narration, ConfluxConfrontation.NarrationSecond, ConfluxConfrontation.ElattBlessing,
                    ConfluxConfrontation.CaberClosing,
                }, lines);
                // Caber walks on to his mark at the altar and takes it, the four heralds theirs; the
                // blessing fell on the player.
                Engine.Tick(10f);
                // 0.01 m means Caber ends standing on his mark, not just near the altar.
                Assert.True(Vector3.Distance(ConfluxConfrontation.CaberMark, caber.transform.position) < 0.01f);
                foreach (ConfluxConfrontation.HeraldSpot spot in ConfluxConfrontation.HeraldSpots)
                {
                    // Single matches each spot to exactly one herald by name fragment and throws
                    // if none or several match.
                    RelicHeralds.Herald herald = RelicHeralds.Heralds.Single(h => h.Name.Contains(spot.NameContains));
                    Character summoned = Npc(RelicHeralds.ArmedUID(herald));
                    Assert.True(Vector3.Distance(spot.Position, summoned.transform.position) < 0.01f);
                }
                // "Impact Resistance Up" is found by its display name: the plug-in's own ward.
                Assert.True(player.StatusEffectMngr.HasStatusEffect("ElattImmaculateImpactWard"));
                // The battle is running once the confrontation has ended.
                Assert.True(ConfluxBattle.Fighting);
            }
            finally
            {
                // The shared teardown also stops the battle this test started.
                EndTheConfrontation(start);
            }
        }

        // The unleashed fight ends here (the reset clears the loss with the rest), and the player
        // goes back to Antique Field.
        private void EndTheConfrontation(Vector3 start)
        {
            // Heralds are dismissed and the ward removed first, so nothing from the scene stays on
            // the player or in the world.
            RelicHeralds.DismissAllImmediately();
            game.Player.StatusEffectMngr.RemoveStatusWithIdentifierName("ElattImmaculateImpactWard");
            // The combat barrier is removed before the loss is marked and the ritual enemies
            // despawned.
            ConfluxBattle.DestroyCombatBarrier();
            ConfluxBattle.DebugMarkLost();
            RitualEnemySpawner.DespawnAll();
            // The reset follows the loss mark, so the marked loss does not carry into later tests.
            RelicHunterQuest.ResetForTesting();
            game.Player.Teleport(start, Quaternion.identity);
            // Revisiting Antique Field leaves every test that uses this teardown in the same
            // scene.
            game.Visit("AntiqueField");
        }

        // RitesOfAscensionRitual, RitualDirector, RitualEnemySpawner, SceneFX: in a room, the
        // player's own rite turns the catalyst into the Exalted Blade in their hands; the ambush
        // placed after it raises the Conflux scenery here and for the guest, and the blessing
        // fades it.
        [Fact]
        public void The_players_rite_forges_the_blade_in_their_hands_and_the_Conflux_scenery_stands_until_the_blessing()
        {
            RelicHunterQuest.ResetForTesting();
            RelicHunterQuest.SetStage(3);
            Character player = game.Player;
            Vector3 start = player.transform.position;
            // A test room with one guest, so the scenery show can be checked as an RPC sent to
            // others.
            PhotonNetwork.JoinTestRoom(1);
            try
            {
                Engine.Tick(15f); // the guest's join settles and the NPCs are back
                game.Visit(RitualEnemySpawner.Scene);
                // A Player-faction character stands at the ritual position, with the rite learnt
                // and the required weapon given, so the rite can start from him.
                Character seeker = Character.Create("Rite Seeker", Champions_of_Elatt.Paladin.RitesOfAscensionRequirements.RitualPosition, true, Character.Factions.Player);
                Skill rites = Learn(seeker, Champions_of_Elatt.Paladin.RitesOfAscensionSkill.RitesOfAscensionID);
                seeker.Inventory.ReceiveItemReward(Champions_of_Elatt.Paladin.RitesOfAscensionRequirements.RequiredWeaponID, 1, true);
                int seen = game.Log.Length;
                // The RPC list is emptied just before the rite, so Assert.Single below sees only
                // what the rite sent.
                PhotonNetwork.SentRpcs.Clear();
                Assert.True(rites.TryActivate());
                // The rite's full duration plus 20 s gives time for the ambush placed after it,
                // which raises the scenery.
                Engine.Tick(Champions_of_Elatt.Paladin.RitesOfAscensionRitual.TotalDuration + 20f);

                Assert.Equal(ConfluxBattle.ExaltedBladeID, seeker.CurrentWeapon.ItemID);
                Assert.Equal(4, RelicHunterQuest.Stage);
                // The expected log line embeds the scenery's entry count; with five entries it
                // reads "[SceneFX] 'Conflux' shown: 5 effect(s).".
                string shown = "[SceneFX] 'Conflux' shown: " + ConfluxScenery.Entries().Length + " effect(s).";
                Assert.Contains(shown, game.Log.Substring(seen));
                // Exactly one show RPC may be sent; a second one would fail Assert.Single.
                SentRpc show = Assert.Single(PhotonNetwork.SentRpcs, r => r.MethodName == "RPC_SceneFXShow");
                // It goes to the other clients only, carrying the scenery name as its single
                // argument.
                Assert.Equal(PhotonTargets.Others, show.Target);
                Assert.Equal(new object[] { "Conflux" }, show.Args);
                Gone(seeker);

                // Walking into the chamber: Elatt's blessing fades the scenery out.
                player.Teleport(ConfluxConfrontation.TriggerPoint + Vector3.left * (ConfluxConfrontation.TriggerRadius - 1f), Quaternion.identity);
                seen = game.Log.Length;
                Listen(() => Engine.Tick(12f));
                Assert.True(ConfluxConfrontation.HasPlayed);
                Assert.Contains("[SceneFX] 'Conflux' hidden", game.Log.Substring(seen));

                // The guest's machine builds the scenery from the show it received.
                seen = game.Log.Length;
                // Replaying the captured RPC on its view ID stands in for the guest receiving it,
                // after the local scenery was already hidden, and must log the same shown line.
                PhotonView.Find(show.ViewID).ExecuteLocally(show.MethodName, show.Args);
                Assert.Contains(shown, game.Log.Substring(seen));
            }
            finally
            {
                // The room is left before the confrontation teardown so that teardown runs
                // offline.
                PhotonNetwork.LeaveTestRoom();
                EndTheConfrontation(start);
            }
        }

        [Fact]
        public void After_Caber_performed_the_rite_the_vigil_over_his_body_passes_the_blade_to_the_player_and_closes_the_questline()
        {
            RelicHunterQuest.ResetForTesting();
            // Stage 6 with Caber as performer selects the vigil over his body.
            RelicHunterQuest.SetStage(6);
            RitualPerformer.Record(RitualPerformer.Who.Caber);
            Character player = game.Player;
            Vector3 start = player.transform.position;
            try
            {
                game.Visit(RitualEnemySpawner.Scene);
                // The scene builds in the background; five seconds are allowed before
                // BuildFinished is checked.
                SacrificeScene.BuildInBackground();
                Engine.Tick(5f);
                Assert.True(SacrificeScene.BuildFinished);
                // The build also moves the player to the outcome position for this ending.
                Assert.True(Vector3.Distance(SacrificeScene.CaberOutcomePlayerPosition, player.transform.position) < 0.01f);
                Character body = Npc(CandleKnightNpc.UID);
                Assert.True(body.IsDead);
                Assert.Equal(SacrificeScene.BodyBladeID, body.CurrentWeapon.ItemID);

                // Nothing is said until the player walks up to the body.
                Assert.Empty(Listen(() => Engine.Tick(2f)));
                player.Teleport(SacrificeScene.CaberBodyPosition + Vector3.right * (SacrificeScene.TriggerRadius - 1f), Quaternion.identity);
                List<string> lines = Listen(() => Engine.Tick(3f));

                // The collected lines must equal the scene's pages in order.
                Assert.Equal(SacrificeScene.Pages, lines);
                // The blade moves from the body's hand to the player's inventory, and the
                // questline reaches stage 7 and is recorded as closed.
                Assert.Equal(1, player.Inventory.ItemCount(SacrificeScene.BodyBladeID));
                Assert.Null(body.CurrentWeapon);
                Assert.Equal(7, RelicHunterQuest.Stage);
                Assert.True(Closed);
            }
            finally
            {
                RelicHeralds.DismissAllImmediately();
                // The handed-over blade is discarded so later tests start without it.
                game.Discard(SacrificeScene.BodyBladeID);
                RelicHunterQuest.ResetForTesting();
                player.Teleport(start, Quaternion.identity);
                game.Visit("AntiqueField");
            }
        }

        [Fact]
        public void Past_the_sacrifice_Caber_waits_in_Monsoon_only_if_the_player_performed_the_rite_wanders_there_and_answers_how_he_is()
        {
            RelicHunterQuest.ResetForTesting();
            RelicHunterQuest.SetStage(7);
            try
            {
                RitualPerformer.Record(RitualPerformer.Who.Caber);
                game.Visit(MonsoonScene.Scene);
                // With Caber recorded as performer, Monsoon has no Caber in it.
                Assert.Null(Npc(CandleKnightNpc.UID));

                RitualPerformer.Record(RitualPerformer.Who.Player);
                // Revisiting after the performer changes shows the scene reads the performer each
                // time it is visited.
                game.Visit(MonsoonScene.Scene);
                Character caber = Npc(CandleKnightNpc.UID);
                Assert.True(Vector3.Distance(MonsoonScene.CaberPosition, caber.transform.position) < 0.01f);
                AISWander wander = caber.GetComponentInChildren<AISWander>(true);
                Assert.True(wander.enabled);
                // Wandering uses the scene's own radius and speed values.
                Assert.Equal(MonsoonScene.WanderRadius, wander.Range);
                Assert.Equal(MonsoonScene.WanderSpeed, wander.SpeedModif);

                // Talk picks the player's question; the reply must be the greeting followed by
                // each answer line.
                List<string> lines = game.Talk(caber, 1f, MonsoonScene.PlayerQuestion);
                Assert.Equal(new[] { MonsoonScene.Greeting }.Concat(MonsoonScene.Answer), lines);
            }
            finally
            {
                RelicHunterQuest.ResetForTesting();
                game.Visit("AntiqueField");
            }
        }

        [Fact]
        public void After_a_lost_battle_Caber_lies_in_the_chamber_and_walking_up_to_him_speaks_once_passes_his_blade_and_closes_the_questline()
        {
            RelicHunterQuest.ResetForTesting();
            RelicHunterQuest.SetStage(5);
            RitualPerformer.Record(RitualPerformer.Who.Caber);
            // Marking the loss before the visit is what lays Caber out in the chamber when it
            // loads.
            ConfluxBattle.DebugMarkLost();
            Character player = game.Player;
            Vector3 start = player.transform.position;
            try
            {
                game.Visit(RitualEnemySpawner.Scene);
                Character body = Npc(CandleKnightNpc.UID);
                Assert.True(body.IsDead);
                Assert.True(Vector3.Distance(ConfluxAftermath.BodyPosition, body.transform.position) < 0.01f);
                // His body holds the Exalted Blade until the player walks up.
                Assert.Equal(ConfluxBattle.ExaltedBladeID, body.CurrentWeapon.ItemID);

                // Half a metre inside ApproachRadius is enough to set off the aftermath.
                player.Teleport(ConfluxAftermath.BodyPosition + Vector3.right * (ConfluxAftermath.ApproachRadius - 0.5f), Quaternion.identity);
                List<string> lines = Listen(() => Engine.Tick(2f));
                Assert.Equal(ConfluxAftermath.CaberPerformedPages, lines);
                Assert.Equal(1, player.Inventory.ItemCount(ConfluxBattle.ExaltedBladeID));
                Assert.Null(body.CurrentWeapon);
                Assert.True(Closed);

                // Back in the chamber later: he is not laid out again and says nothing more.
                game.Visit("AntiqueField");
                // Listen wraps the revisit itself, so any line spoken as the chamber loads would
                // be caught.
                lines = Listen(() => game.Visit(RitualEnemySpawner.Scene));
                Assert.Null(Npc(CandleKnightNpc.UID));
                Assert.Empty(lines);
            }
            finally
            {
                game.Discard(ConfluxBattle.ExaltedBladeID);
                RelicHunterQuest.ResetForTesting();
                player.Teleport(start, Quaternion.identity);
                game.Visit("AntiqueField");
            }
        }

        [Fact]
        public void Handing_Caber_the_restored_catalyst_and_standing_guard_has_him_perform_the_rite_at_the_leyline_forge_the_blade_and_speak_after()
        {
            // Item ID of the restored catalyst handed to Caber.
            const int catalyst = 2000150;
            RelicHunterQuest.ResetForTesting();
            RelicHunterQuest.SetStage(3);
            Character player = game.Player;
            Vector3 start = player.transform.position;
            try
            {
                game.Visit(RitualEnemySpawner.Scene);
                Character caber = Npc(CandleKnightNpc.UID);
                player.Inventory.ReceiveItemReward(catalyst, 1, true);
                // Caber's template supplies the choice labels and expected aftermath lines.
                var giver = (SL_QuestGiver)SideLoader.CustomCharacters.Templates[CandleKnightNpc.UID];

                // The two choices are taken in order: handing over the catalyst, then standing
                // guard.
                game.Talk(caber, 2f, giver.RestoredCatalystLabel, giver.StandWithYouLabel);
                Assert.Equal(RitualPerformer.Who.Caber, RitualPerformer.Performer);
                Assert.Equal(0, player.Inventory.ItemCount(catalyst));
                // The catalyst moves from the player to Caber, and he learns the rite's skill.
                Assert.Equal(1, caber.Inventory.ItemCount(catalyst));
                Assert.True(caber.Inventory.SkillKnowledge.IsItemLearned(Champions_of_Elatt.Paladin.RitesOfAscensionSkill.RitesOfAscensionID));

                // He walks to the leyline at his walking pace and performs the rite; the player
                // waits beside the spot.
                player.Teleport(RitualDirector.RitualSpot + Vector3.right * 2f, Quaternion.identity);
                // Distance to the spot before and after one second gives how far he walked in that
                // second.
                float away = Vector3.Distance(RitualDirector.RitualSpot, caber.transform.position);
                Engine.Tick(1f);
                float nearer = Vector3.Distance(RitualDirector.RitualSpot, caber.transform.position);
                // The 1 is decimal places: with an agent speed of 4 and a WalkSpeed of 0.5, a
                // measured 1.96 m rounds to 2.0 and passes.
                Assert.Equal(caber.GetComponent<UnityEngine.AI.NavMeshAgent>().speed * RitualDirector.WalkSpeed, away - nearer, 1);
                // Still outside ArriveRadius after that second, so the whole second was spent
                // walking.
                Assert.True(nearer > RitualDirector.ArriveRadius);
                Engine.Tick(10f);
                Assert.True(Vector3.Distance(RitualDirector.RitualSpot, caber.transform.position) < 0.01f);
                // He is on the spot but the stage stays 3 until the rite itself has run.
                Assert.Equal(3, RelicHunterQuest.Stage);
                // Lines are collected across the rite and the aftermath delay, which covers his
                // speech after it.
                List<string> lines = Listen(() => Engine.Tick(Champions_of_Elatt.Paladin.RitesOfAscensionRitual.TotalDuration + RitualDirector.AftermathStartDelay));
                Assert.Equal(4, RelicHunterQuest.Stage);
                Assert.True(RelicHunterQuest.HasRiteDone);
                Assert.Equal(0, caber.Inventory.ItemCount(catalyst));
                // The catalyst is used up, and the forged blade is in his hand.
                Assert.Equal(ConfluxBattle.ExaltedBladeID, caber.CurrentWeapon.ItemID);
                // Then, beside the player, he speaks the aftermath once.
                Assert.Equal(giver.AftermathLines, lines);
                Assert.True(RelicHunterQuest.HasAftermathPlayed);
            }
            finally
            {
                game.Discard(catalyst);
                // The ambush enemies from the rite are despawned before the quest reset.
                RitualEnemySpawner.DespawnAll();
                RelicHunterQuest.ResetForTesting();
                player.Teleport(start, Quaternion.identity);
                game.Visit("AntiqueField");
            }
        }
    }
}
