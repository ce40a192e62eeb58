/*
 * Tests that run the mod's systems inside a booted game fixture shared through the "game"
 * collection. Each test builds its characters with Make at a far-off origin and records every
 * object it creates in made. Dispose destroys those objects and then advances one frame. Converse
 * chains dialogue action tasks into a tree and starts it, so the music and sound actions run as
 * they would in play. Log assertions record the log's length first and then search only the text
 * written after that point.
 */
using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Quests;
using Champions_of_Elatt.Spellblade;
using Champions_of_Elatt.Weapons;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.World;

namespace Tests
{
    // Character creation guard, combat targeting, the VFX repeater, the dialogue's music and sound
    // actions with the boss-music hold, the weapon charges' co-op relay and the preloaders.
    [Collection("game")]
    public class RemainingJobTests : System.IDisposable
    {
        /// <summary>
        /// The origin for Make. The tests place their characters at different offsets from it
        /// (right 20, 40 and 60) so they stay apart from one another.
        /// </summary>
        private static readonly Vector3 Here = new Vector3(-14000f, 0f, 0f);
        private readonly Booted game;
        /// <summary>
        /// Everything a test creates. It holds Characters, controllers and panels, and Dispose
        /// destroys all of them.
        /// </summary>
        private readonly List<Object> made = new List<Object>();

        public RemainingJobTests(Booted game)
        {
            this.game = game;
        }

        public void Dispose()
        {
            foreach (Object o in made)
            {
                // Unity's overloaded == reports destroyed objects as null, so any object a test
                // already destroyed, such as the boss, is skipped here.
                if (o == null) continue;
                // For a component, the whole GameObject is destroyed, so a character or controller
                // leaves no empty object behind.
                Object.Destroy(o is Component c ? c.gameObject : o);
            }
            // Destroy only takes effect at the end of a frame, so one frame here clears the scene
            // before the next test starts.
            Engine.Frame();
        }

        private Character Make(string name, Vector3 offset, Character.Factions faction = Character.Factions.Player, bool local = false)
        {
            // The new character may be locally controlled or not, and may take any faction. The
            // default is a non-local Player.
            Character c = Character.Create(name, Here + offset, local, faction);
            c.Stats.GetStat("MaxMana").BaseValue = 100f;
            // UpdateStats comes before FullMana, so the refill uses the raised maximum of 100 and
            // not the old one.
            c.Stats.UpdateStats();
            c.Stats.FullMana();
            made.Add(c);
            return c;
        }

        // A dialogue tree running the given action nodes one after another, as NodeCanvas does.
        private void Converse(params ActionTask[] actions)
        {
            // The first action becomes primeNode. Each later action is linked from the node before
            // it, so three actions run in the order they were given.
            DialogueTreeExt tree = ScriptableObject.CreateInstance<DialogueTreeExt>();
            ActionNode previous = null;
            foreach (ActionTask action in actions)
            {
                ActionNode node = tree.AddNode<ActionNode>();
                node.action = action;
                if (previous == null) tree.primeNode = node;
                else tree.ConnectNodes(previous, node, -1, -1);
                previous = node;
            }
            // The controller goes into made so Dispose removes it. The tree is assigned before
            // StartDialogue runs.
            DialogueTreeController owner = new GameObject("Dialogue").AddComponent<DialogueTreeController>();
            made.Add(owner);
            owner.graph = tree;
            owner.StartDialogue(null, null);
        }

        /// <summary>
        /// Reads the audio manager's private event-music field by reflection, showing which track
        /// it currently holds.
        /// </summary>
        private static GlobalAudioManager.Sounds EventMusic =>
            (GlobalAudioManager.Sounds)At.GetField<GlobalAudioManager>(Global.AudioManager, "m_eventMusic");

        // ---------------------------------------------------------------------------------------
        // CharacterCreationGuard
        // ---------------------------------------------------------------------------------------

        // One appearance control of the creation panel.
        private static CharacterCreationDisplay Control(CharacterCreationPanel panel, string field) =>
            (CharacterCreationDisplay)At.GetField(panel, field);

        [Fact]
        public void Opening_character_creation_repairs_stuck_ranges_switches_controls_on_and_drives_a_dead_arrow_once()
        {
            // Keeps the presets in use before Show, so the test can later check that they were
            // replaced.
            CharacterVisualsPresets presets = CharacterManager.CharacterVisualsPresets;
            var panel = new GameObject("CharacterCreationPanel").AddComponent<CharacterCreationPanel>();
            made.Add(panel);
            CharacterCreationDisplay face = Control(panel, "m_faceSelector");
            CharacterCreationDisplay hair = Control(panel, "m_hairStyleSelector");
            CharacterCreationDisplay colour = Control(panel, "m_hairColorSelector");
            (face.MinLimit, face.MaxLimit) = (1, 1); // cannot move
            (hair.MinLimit, hair.MaxLimit) = (1, 3); // fine as it is
            (colour.MinLimit, colour.MaxLimit, colour.UseMaxLimit) = (0, 0, false); // no max at all
            // Switches off the face control, its selector, its increase button and its decrease
            // button's EventTrigger. The guard must switch each one back on.
            face.interactable = false;
            var faceSelector = (IntSelector)At.GetField(face, "m_intSelector");
            faceSelector.interactable = false;
            faceSelector.IncreaseButton.interactable = false;
            faceSelector.DecreaseButton.GetComponent<EventTrigger>().enabled = false;
            // The increase arrow's game handler works; the decrease arrow's points at nothing.
            faceSelector.IncreaseButton.onClick.AddListener(() => faceSelector.ChangeValue(1));
            // Log length before Show, so Substring(seen) covers only what opening the panel wrote.
            int seen = game.Log.Length;
            try
            {
                panel.Show();

                // Every selector is read off the panel and checked against the presets.
                Assert.Contains("[Ambush] m_faceSelector: Min=1 Max=1", game.Log.Substring(seen));
                Assert.DoesNotContain("could not be read off the creation panel", game.Log.Substring(seen));
                // Face keeps its minimum of 1, and its maximum is raised from 1 to the number of
                // white male heads, with both limits in use. Hair's valid 1..3 stays as it was.
                // Colour's minimum goes from 0 to 1, and its maximum is set to the hair material
                // count.
                Assert.Equal((1, presets.MHeadsWhite.Length, true, true), (face.MinLimit, face.MaxLimit, face.UseMinLimit, face.UseMaxLimit));
                Assert.Equal((1, 3), (hair.MinLimit, hair.MaxLimit));
                Assert.Equal((1, presets.HairMaterials.Length, true), (colour.MinLimit, colour.MaxLimit, colour.UseMaxLimit));
                Assert.True(face.interactable);
                Assert.True(faceSelector.interactable);
                Assert.True(faceSelector.IncreaseButton.interactable);
                Assert.True(faceSelector.DecreaseButton.GetComponent<EventTrigger>().enabled);
                Assert.True(CharacterCreationGuard.Open);

                // The working arrow moves the face once and the panel hears it.
                faceSelector.IncreaseButton.onClick.Invoke();
                // Two frames pass before the panel's head variation and the selector's last value
                // are read.
                Engine.Frame();
                Engine.Frame();
                Assert.Equal(1, (int)At.GetField(panel, "m_headVariation"));
                Assert.Equal(1, (int)At.GetField(faceSelector, "m_lastValue"));

                // The dead arrow: a frame later the guard drives the selector itself.
                faceSelector.DecreaseButton.onClick.Invoke();
                // Straight after the dead click nothing has moved yet. The last value is still 1.
                Assert.Equal(1, (int)At.GetField(faceSelector, "m_lastValue"));
                // After the guard's frame the face drops from 1 to 0, and the preview-wanted flag
                // has been cleared.
                Engine.Frame();
                Engine.Frame();
                Assert.Equal(0, (int)At.GetField(panel, "m_headVariation"));
                Assert.False((bool)At.GetField(panel, "m_refreshPreviewWanted")); // the preview was refreshed

                // A preset asset with a dead reference is reloaded before the screen builds.
                Object.Destroy(presets.Hairs[3]);
                // The destroyed hair asset is gone after this frame, so the second panel's Show
                // finds the dead reference.
                Engine.Frame();
                var again = new GameObject("CharacterCreationPanel 2").AddComponent<CharacterCreationPanel>();
                made.Add(again);
                again.Show();
                // A different presets instance means the asset was loaded again, not reused.
                Assert.NotSame(presets, CharacterManager.CharacterVisualsPresets);
            }
            finally
            {
                // Clears the static presets field so no later test reads the presets this test
                // altered.
                At.SetField<CharacterManager>("m_characterVisualsPresets", null);
            }
        }

        // ---------------------------------------------------------------------------------------
        // CombatTargeting (through Vow of Emnity's pick of the nearest hostile)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void Vow_of_Emnity_passes_over_nearer_summons_mod_npcs_allies_and_untargetable_factions_for_the_real_foe()
        {
            // Targets are lined up in front of the paladin: the summon at 1, the mod NPC at 1.5,
            // the ally at 2, the beast at 2.5 and the foe at 3. Each nearer one is ruled out by a
            // different rule, so only the foe at 3 should be picked.
            Character paladin = Make("Vow Targeter", Vector3.zero);
            // It may aim at players too, so only the ally rule keeps its own side safe.
            paladin.TargetingSystem.TargetableFactions = new[] { Character.Factions.Bandits, Character.Factions.Player };
            Character cleric = Make("Vow Summoner", new Vector3(0f, 0f, -4f));
            Assert.True(Learn(cleric, SpiritualWeaponSkill.SpiritualWeaponID).TryActivate());
            // Waits past the summon delay so the Spiritual Weapon exists. Single() then expects
            // exactly one summon for this cleric.
            Engine.Tick(SpiritualWeaponSummonEffect.SummonDelay + 0.1f);
            Character summon = CharacterManager.Instance.GetCharacter(SpiritualWeaponManager.Summons[cleric.UID].Single());
            made.Add(summon);
            summon.Faction = Character.Factions.Bandits; // whatever side it carries
            summon.Teleport(Here + Vector3.forward * 1f, Quaternion.identity);
            Character npc = Make("Vow Mod Npc", Vector3.forward * 1.5f, Character.Factions.Bandits);
            // The NPC carries the Bandits faction, so only its registration as a mod NPC keeps it
            // from being picked.
            NpcSpawnManager.RegisterExtraModNpc(npc.UID);
            Character ally = Make("Vow Ally", Vector3.forward * 2f);
            // Animals is not in the paladin's TargetableFactions.
            Character beast = Make("Vow Beast", Vector3.forward * 2.5f, Character.Factions.Animals);
            Character foe = Make("Vow Foe", Vector3.forward * 3f, Character.Factions.Bandits);

            Assert.True(Learn(paladin, VowOfEmnitySkill.VowOfEmnityID).TryActivate());

            Assert.True(foe.StatusEffectMngr.HasStatusEffect(CompelDuelStatusEffect.Identifier));
            // The cleric, behind the paladin at -4, is checked too.
            Assert.All(new[] { summon, npc, ally, beast, cleric },
                c => Assert.False(c.StatusEffectMngr.HasStatusEffect(CompelDuelStatusEffect.Identifier)));
        }

        // ---------------------------------------------------------------------------------------
        // VFXRepeater (through EndlessVFX's repeating shape)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_repeating_effect_is_cleared_and_replayed_every_interval_and_one_without_particles_turns_its_repeater_off()
        {
            const float interval = 1f; // EndlessVFX's shape for VFXBoonDecay
            Character bearer = Make("Repeat Bearer", Vector3.right * 20f);
            // The game's effect carries its particles.
            GameObject template = SL_PlayVFX.GetVfxSystem(SL_PlayVFX.VFXPrefabs.VFXBoonDecay);
            var bubbles = new GameObject("Bubbles");
            // The ParticleSystem child is added to the shared template, so the attached copy
            // carries particles. The finally block destroys it so the template goes back to what
            // it was.
            bubbles.AddComponent<ParticleSystem>().transform.SetParent(template.transform);
            try
            {
                GameObject fx = EndlessVFX.AttachTo("VFXBoonDecay", bearer);
                ParticleSystem ps = fx.GetComponentInChildren<ParticleSystem>(true);
                Assert.Equal(interval, fx.GetComponent<VFXRepeater>().Interval);
                // At 0.9 s the count is recorded. At 1.1 s the 1 s replay has cleared and
                // restarted the particles, so the count is lower.
                Engine.Tick(interval - 0.1f);
                int before = ps.particleCount;
                Engine.Tick(0.2f);
                Assert.True(ps.particleCount < before); // cleared and started again
                // Long past the one-shot's own life, it still plays.
                Engine.Tick(ps.main.duration + ps.main.startLifetime.constantMax + 1f);
                Assert.True(ps.isEmitting);

                // A second effect whose repeater is expected to switch itself off after one frame.
                GameObject bare = EndlessVFX.AttachTo("VFXMultiStrikeWind", bearer);
                Engine.Frame();
                Assert.False(bare.GetComponent<VFXRepeater>().enabled);
            }
            finally
            {
                Object.Destroy(bubbles);
            }
        }

        // ---------------------------------------------------------------------------------------
        // PlayGameSoundAction, PlayMusicAction, ConfluxBossMusic
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_dialogue_sound_node_plays_the_game_cue_at_the_local_player()
        {
            // The local player's position, where the cue must play.
            Vector3 at = game.Player.transform.position;
            // The second node names no game sound. It should only log an error and not stop the
            // first node's cue.
            Converse(new PlayGameSoundAction { SoundName = ConfluxConfrontation.ImmaculateOpeningSound },
                new PlayGameSoundAction { SoundName = "NotAGameSound" });

            // Exactly one playing source whose name begins with the cue name must exist.
            SplitableSoundSource cue = Object.FindObjectsOfType<SplitableSoundSource>()
                .Single(s => s.name.StartsWith(ConfluxConfrontation.ImmaculateOpeningSound) && s.IsPlaying);
            Assert.Equal(at, cue.transform.position);
            Assert.Contains("'NotAGameSound' is not a GlobalAudioManager.Sounds name", game.Log);
        }

        [Fact]
        public void The_boss_track_a_dialogue_starts_is_played_again_when_replaced_and_released_when_the_boss_dies()
        {
            // Clears any hold left from earlier so Running reflects only this dialogue.
            ConfluxBossMusic.End();
            Character boss = Make("EliteImmaculate Test Boss", Vector3.right * 40f, Character.Factions.Bandits);
            Converse(new PlayMusicAction { TrackName = ConfluxConfrontation.ClosingMusic });
            try
            {
                Assert.True(ConfluxBossMusic.Running);
                Assert.Equal(GlobalAudioManager.Sounds.BGM_CombatBoss, EventMusic);

                // The game puts its own event music on; within a second the boss track is back.
                Global.AudioManager.PlayEventMusic(GlobalAudioManager.Sounds.BGM_OutwardTheme);
                Engine.Tick(1.1f);
                Assert.Equal(GlobalAudioManager.Sounds.BGM_CombatBoss, EventMusic);

                // 10000 physical damage kills the boss outright, which the next line confirms.
                boss.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 10000f), Vector3.forward, boss.CenterPosition, 0f, 0f, null, 0f);
                Assert.True(boss.IsDead);
                // After another second the hold is released, and the event music is NONE.
                Engine.Tick(1.1f);
                Assert.False(ConfluxBossMusic.Running);
                Assert.Equal(GlobalAudioManager.Sounds.NONE, EventMusic);

                // A track that is not one of the game's sounds is dropped at the first check.
                Object.Destroy(boss.gameObject);
                Engine.Frame();
                // A name that is not a sound. After the first one-second check the hold is not
                // running.
                Converse(new PlayMusicAction { TrackName = "NotATrack" });
                Engine.Tick(1.1f);
                Assert.False(ConfluxBossMusic.Running);
            }
            finally
            {
                // Ends the hold even if an assertion failed, so later tests start without it.
                ConfluxBossMusic.End();
            }
        }

        // ---------------------------------------------------------------------------------------
        // WeaponChargeNetwork
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void In_a_room_a_fired_Lightshot_relays_its_burst_sound_and_hits_to_the_others()
        {
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(WeaponCharges.ExaltedBladeID);
            // The wielder is local, so this machine is the one that fires and relays.
            Character wielder = Make("Relay Wielder", Vector3.right * 60f, local: true);
            Character foe = Make("Relay Foe", Vector3.right * 60f + Vector3.forward * 3f, Character.Factions.Bandits);
            var blade = (Weapon)ItemManager.Instance.GenerateItem(WeaponCharges.ExaltedBladeID);
            wielder.Inventory.EquipItem(blade);
            // Joins a test room before any charge is built, so the firing happens in a room.
            PhotonNetwork.JoinTestRoom(1);
            try
            {
                // One hit per frame, MaxStacks times, fills the blade's charge.
                for (int i = 0; i < cfg.MaxStacks; i++)
                {
                    blade.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
                    Engine.Frame();
                }
                // Waits past the opening window before the heavy attack.
                Engine.Tick(cfg.OpeningWindow + 0.1f);
                // Clears earlier traffic so only what the firing sends is examined.
                PhotonNetwork.SentRpcs.Clear();
                wielder.StartAttack(1, 0); // the opening heavy
                // FireDelay plus 0.2 s lets the shot go off.
                Engine.Tick(cfg.FireDelay + 0.2f);

                // Only calls on the weapon-charge view. All of them go to Others, in the order
                // burst, audio, hit VFX.
                SentRpc[] sent = PhotonNetwork.SentRpcs.Where(r => r.ViewID == WeaponChargeNetwork.ViewID).ToArray();
                Assert.All(sent, r => Assert.Equal(PhotonTargets.Others, r.Target));
                Assert.Equal(new[] { "RPC_Burst", "RPC_Audio", "RPC_HitVFX" }, sent.Select(r => r.MethodName));
                Assert.Equal(new object[] { cfg.BaseId, wielder.UID.ToString() }, sent[0].Args);
                Assert.Equal(new object[] { cfg.BaseId, wielder.UID.ToString() }, sent[1].Args);
                Assert.Equal(cfg.BaseId, sent[2].Args[0]);
                // The hit list carries the foe's UID as a string.
                Assert.Equal(new[] { foe.UID.ToString() }, (string[])sent[2].Args[1]);

                // On the partner's machine each one plays, without re-running the damage or
                // sending anything back.
                float health = foe.Stats.CurrentHealth;
                int seen = game.Log.Length;
                PhotonNetwork.SentRpcs.Clear();
                // Replays each recorded call on this machine as if it had arrived from the
                // partner.
                foreach (SentRpc rpc in sent) PhotonView.Find(rpc.ViewID).ExecuteLocally(rpc.MethodName, rpc.Args);
                Engine.Tick(cfg.FireDelay + 0.2f);
                // Health is unchanged and nothing was sent, so the replay draws effects only.
                Assert.Equal(health, foe.Stats.CurrentHealth);
                Assert.Empty(PhotonNetwork.SentRpcs);
                Assert.DoesNotContain("[Error  :PUN]", game.Log.Substring(seen));
            }
            finally
            {
                // Leaves the room, then waits up to sixty one-second ticks while NPC spawning is
                // still suppressed, so later tests can spawn.
                PhotonNetwork.LeaveTestRoom();
                for (int i = 0; i < 60 && NpcCoopJoinGuard.SpawningSuppressed; i++) Engine.Tick(1f);
            }
        }

        // ---------------------------------------------------------------------------------------
        // SkillVFXPreloader, NpcEquipmentPreloader, RelicHeraldPreloader, SpiritualWeaponPreloader
        // ---------------------------------------------------------------------------------------

        private int Count(string text) => game.Log.Split(text).Length - 1;

        [Fact]
        public void The_preloaders_warm_once_after_the_first_load_what_their_lists_name_and_leave_no_copies()
        {
            // Waits past the preloaders' start delay after the first load.
            Engine.Tick(SkillVFXPreloader.StartDelaySeconds + 1f);
            var rpm = ResourcesPrefabManager.Instance;

            // Each summon item counts once for each visual it has, in either form. Two items with
            // both visuals give 4.
            int summonVisuals = SpiritualWeaponPreloader.SummonEquipmentIDs.Select(rpm.GetItemPrefab)
                .Sum(i => (i.GetItemVisual(false) != null ? 1 : 0) + (i.GetItemVisual(true) != null ? 1 : 0));
            Assert.Contains("[SpiritualWeapon] Preload complete - " + summonVisuals + " summon visual(s) warmed", game.Log);
            // Distinct equipment IDs that have a prefab give the item count the log must name.
            int gear = NpcEquipment.AllIDs().Distinct().Count(id => rpm.GetItemPrefab(id) != null);
            Assert.Matches(@"\[Preload\] NpcGear: \d+ visual\(s\) of " + gear + " item", game.Log);
            int heraldGear = RelicHeralds.AllEquipmentIDs().Distinct().Count(id => rpm.GetItemPrefab(id) != null);
            Assert.Matches(@"\[Preload\] Heralds: \d+ visual\(s\) of " + heraldGear + " item", game.Log);
            int effects = DivineSmiteVFXEffect.AllNames().Count() + DivineSmiteEnemyVFXEffect.AllNames().Count();
            Assert.Contains("[SkillVFX] Preload complete - " + effects + " effect name(s)", game.Log);
            // The warm-up copies under the map are gone (the status auras parked there stay).
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemVisual>(), v => v.transform.parent == null && v.transform.position.y <= -9999f);

            // Another return to play, after the next scene load, warms nothing again.
            Object.DontDestroyOnLoad(game.Player.gameObject);
            // Raises the loading flag around the scene load and lowers it after, so the load looks
            // like a real return to play.
            NetworkLevelLoader.Instance.SetLoading(true);
            UnityEngine.SceneManagement.SceneManager.LoadScene("AntiqueField");
            Engine.Frame();
            NetworkLevelLoader.Instance.SetLoading(false);
            Engine.Tick(SkillVFXPreloader.StartDelaySeconds + 1f);
            // Each preloader's line still appears only once.
            Assert.Equal(1, Count("[SpiritualWeapon] Preload complete"));
            Assert.Equal(1, Count("[Preload] NpcGear:"));
            Assert.Equal(1, Count("[Preload] Heralds:"));
            Assert.Equal(1, Count("[SkillVFX] Preload complete"));
        }
    }
}
