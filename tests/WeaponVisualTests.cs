/*
 * Tests the mod's weapon charges, grafted and rescaled item visuals, debug keys, profiling output,
 * enchantment pairings and the Watcher talisman in the booted game. Charge facts share one path:
 * Arm looks up a config by base id, creates a local player wielder and a Bandits foe three units
 * ahead, and EquipCharged equips the config's weapon. LandHits then builds the stack one
 * synchronized hit per frame, and Primed checks for the top-stack status. Swings go through
 * StartAttack with Light or Heavy, with waits given as Engine.Tick. The class has no Dispose, so
 * every fact that creates characters passes them to Gone in its own finally block.
 */
using System.IO;
using System.Linq;
using Champions_of_Elatt;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Weapons;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    /// <summary>
    /// Same collection as the other game facts, so none of them runs in parallel against the shared
    /// game.
    /// </summary>
    [Collection("game")]
    public class WeaponVisualTests
    {
        /// <summary>
        /// The first argument to StartAttack: 0 for a light swing, 1 for a heavy one.
        /// </summary>
        private const int Light = 0, Heavy = 1;
        private readonly Booted game;

        public WeaponVisualTests(Booted game)
        {
            this.game = game;
        }

        // The weapon of a registered charge from the pack (its on-hit stack builder attached at
        // pack load), generated and equipped in the wielder's right hand.
        private static Weapon EquipCharged(Character wielder, WeaponChargeConfig cfg)
        {
            // The cast fails the fact if the config names an item that is not a weapon.
            var weapon = (Weapon)ItemManager.Instance.GenerateItem(cfg.WeaponItemID);
            wielder.Inventory.EquipItem(weapon);
            return weapon;
        }

        // A local player wielding the charge's weapon, with a foe to hit, away from everyone else.
        private static (Character wielder, Character foe, Weapon weapon) Arm(string baseId, Vector3 at)
        {
            WeaponChargeConfig cfg = WeaponCharge.ByBaseId(baseId);
            // The wielder is local and the foe is not, so the charge's effects run for the
            // player's own character.
            Character wielder = Character.Create(baseId + " Wielder", at, true, Character.Factions.Player);
            // The foe stands three units along z from the wielder.
            Character foe = Character.Create(baseId + " Foe", at + new Vector3(0f, 0f, 3f), false, Character.Factions.Bandits);
            Weapon weapon = EquipCharged(wielder, cfg);
            return (wielder, foe, weapon);
        }

        // Each landed hit runs the weapon's hit effects on the target, as the game does.
        private static void LandHits(Weapon weapon, Character target, int hits)
        {
            for (int i = 0; i < hits; i++)
            {
                // The hit category runs the weapon's on-hit effects on the target, the path the
                // stack builder is attached to.
                weapon.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, target);
                // A frame after each hit keeps the hits one frame apart instead of all landing in
                // the same frame.
                Engine.Frame();
            }
        }

        /// <summary>
        /// The top-stack status is named base id, underscore, MaxStacks; for a base id "X" with 5
        /// stacks it is "X_5".
        /// </summary>
        private static bool Primed(Character c, WeaponChargeConfig cfg) => c.StatusEffectMngr.HasStatusEffect(cfg.BaseId + "_" + cfg.MaxStacks);

        private static Equipment Wear(Character c, int id)
        {
            // Generated fresh for each wearer, so no two facts share an item.
            var item = (Equipment)ItemManager.Instance.GenerateItem(id);
            c.Inventory.EquipItem(item);
            return item;
        }

        /// <summary>
        /// The helm and the bevor whose visual is grafted onto it.
        /// </summary>
        private const int HelmID = -1917, BevorID = -1920;
        /// <summary>
        /// The name the grafted bevor copy carries under the helm's visual, which Grafts searches
        /// for.
        /// </summary>
        private const string BevorName = "-1920_Resplendent Bevor";

        // A wearer of the Resplendent Helm, its bevor graft template built at pack load.
        private static (Character wearer, Equipment helm) WearHelm(string name, Vector3 at)
        {
            // A non-local wearer, since grafting is checked on the worn visual only.
            Character wearer = Character.Create(name, at, false, Character.Factions.Player);
            Equipment helm = Wear(wearer, HelmID);
            Engine.Tick(0.3f); // one graft sync
            return (wearer, helm);
        }

        /// <summary>
        /// Every graft copy under the item's current visual, inactive ones included, so duplicates
        /// would show up as more than one entry.
        /// </summary>
        private static Transform[] Grafts(Equipment item) =>
            item.CurrentVisual.GetComponentsInChildren<Transform>(true).Where(t => t.name == BevorName).ToArray();

        // Presses a key for one frame, as the player does.
        private static void Press(KeyCode key)
        {
            // The release and the second frame let the key-down and key-up be seen in separate
            // frames.
            Engine.Press(key);
            Engine.Frame();
            Engine.Release(key);
            Engine.Frame();
        }

        [Fact]
        public void Exalted_Blade_primed_by_five_hits_bursts_on_an_opening_heavy_and_damages_only_enemies_around()
        {
            // The host's own player, as the game made it, wields the blade.
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(WeaponCharges.ExaltedBladeID);
            // The host's player is borrowed, so its position is saved and it is moved out to x
            // 2000, then moved back in finally.
            Character wielder = game.Player;
            Vector3 home = wielder.transform.position;
            wielder.Teleport(new Vector3(2000f, 0f, 0f), Quaternion.identity);
            // Two foes and one Player-faction friend placed within a few units, all inside the
            // burst's reach.
            Character foe = Character.Create("Lightshot Foe", new Vector3(2000f, 0f, 3f), false, Character.Factions.Bandits);
            Character second = Character.Create("Lightshot Second Foe", new Vector3(2001f, 0f, 4f), false, Character.Factions.Bandits);
            Weapon weapon = EquipCharged(wielder, cfg);
            Character friend = Character.Create("Lightshot Friend", new Vector3(2002f, 0f, 0f), false, Character.Factions.Player);
            float wielderBefore = wielder.Stats.CurrentHealth;
            try
            {
                // One hit short of MaxStacks leaves the wielder unprimed; the next hit primes.
                LandHits(weapon, foe, WeaponCharges.Lightshot.MaxStacks - 1);
                Assert.False(Primed(wielder, cfg));
                LandHits(weapon, foe, 1);
                Assert.True(Primed(wielder, cfg));

                float foeBefore = foe.Stats.CurrentHealth, friendBefore = friend.Stats.CurrentHealth;
                // Waiting OpeningWindow plus 0.1 s before the heavy makes it count as an opening
                // heavy.
                Engine.Tick(WeaponCharges.Lightshot.OpeningWindow + 0.1f);
                wielder.StartAttack(Heavy, 0);
                Assert.False(Primed(wielder, cfg)); // spent at once
                // 0.2 s short of FireDelay nothing has landed yet.
                Engine.Tick(WeaponCharges.Lightshot.FireDelay - 0.2f);
                Assert.Equal(foeBefore, foe.Stats.CurrentHealth); // lands only after the fire delay
                // Now 0.2 s past FireDelay, the burst has landed.
                Engine.Tick(0.4f);
                // Both foes lose exactly Damage; the second is checked against its max health
                // because it was not hit before.
                Assert.Equal(foeBefore - WeaponCharges.Lightshot.Damage, foe.Stats.CurrentHealth);
                Assert.Equal(second.Stats.MaxHealth - WeaponCharges.Lightshot.Damage, second.Stats.CurrentHealth);
                // The friend and the wielder keep their health, so the burst harms only the enemy
                // faction.
                Assert.Equal(friendBefore, friend.Stats.CurrentHealth);
                Assert.Equal(wielderBefore, wielder.Stats.CurrentHealth);
            }
            finally
            {
                // The blade is unequipped and destroyed so the shared player leaves this fact
                // unarmed.
                wielder.Inventory.UnequipItem(weapon, false);
                Object.Destroy(weapon.gameObject);
                wielder.Teleport(home, Quaternion.identity);
                Gone(foe, second, friend);
            }
        }

        [Fact]
        public void Devotees_Mace_heal_burst_restores_the_wielder_and_allies_but_not_enemies()
        {
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(WeaponCharges.DevoteesMaceID);
            var (wielder, foe, weapon) = Arm(cfg.BaseId, new Vector3(2100f, 0f, 0f));
            Character friend = Character.Create("Incense Friend", new Vector3(2105f, 0f, 0f), false, Character.Factions.Player);
            try
            {
                // All three lose 50 first, so a heal is visible against a known drop.
                foreach (Character c in new[] { wielder, friend, foe }) c.Stats.AffectHealth(-50f);
                LandHits(weapon, foe, cfg.MaxStacks);
                // A 1.1 s wait before the heavy, as in the other primed-heavy facts.
                Engine.Tick(1.1f);
                wielder.StartAttack(Heavy, 0);
                // Past the burst's Delay by 0.1 s.
                Engine.Tick(WeaponCharges.HealingIncense.Delay + 0.1f);

                // Current health is max minus 50 plus the heal; for a max of 200 and a heal of 30
                // that is 180.
                Assert.Equal(wielder.Stats.MaxHealth - 50f + WeaponCharges.HealingIncense.Health, wielder.Stats.CurrentHealth);
                Assert.Equal(friend.Stats.MaxHealth - 50f + WeaponCharges.HealingIncense.Health, friend.Stats.CurrentHealth);
                // The foe stays at max minus 50, so the heal skipped the enemy.
                Assert.Equal(foe.Stats.MaxHealth - 50f, foe.Stats.CurrentHealth);
            }
            finally
            {
                Gone(wielder, foe, friend);
            }
        }

        [Fact]
        public void Lightlance_primed_heavy_fires_a_piercing_bolt_that_hits_the_enemies_ahead()
        {
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(WeaponCharges.LightlanceID);
            var (wielder, foe, weapon) = Arm(cfg.BaseId, new Vector3(2200f, 0f, 0f));
            // A second foe five units beyond the first, on the same line ahead of the wielder.
            Character second = Character.Create("Spearbolt Second Foe", new Vector3(2200f, 0f, 8f), false, Character.Factions.Bandits);
            try
            {
                LandHits(weapon, foe, cfg.MaxStacks);
                float before = foe.Stats.CurrentHealth;
                Engine.Tick(1.1f);
                wielder.StartAttack(Heavy, 0);
                // FireDelay plus 1.5 s leaves the bolt time to travel past both foes.
                Engine.Tick(WeaponCharges.Spearbolt.FireDelay + 1.5f);

                Assert.Equal(before - WeaponCharges.Spearbolt.Damage, foe.Stats.CurrentHealth);
                // Both are compared against the first foe's starting health, so the second must
                // start at the same health for this to hold.
                Assert.Equal(before - WeaponCharges.Spearbolt.Damage, second.Stats.CurrentHealth);
            }
            finally
            {
                Gone(wielder, foe, second);
            }
        }

        [Fact]
        public void Lightreaver_Halberd_primed_wave_sets_HolyBlaze_on_the_enemy_it_hits()
        {
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(WeaponCharges.LightreaverHalberdID);
            var (wielder, foe, weapon) = Arm(cfg.BaseId, new Vector3(2250f, 0f, 0f));
            try
            {
                LandHits(weapon, foe, cfg.MaxStacks);
                // Light, light, heavy, one frame apart, without pauses.
                foreach (char s in "LLH") { wielder.StartAttack(s == 'L' ? Light : Heavy, 0); Engine.Frame(); }
                Engine.Tick(WeaponCharges.GigasWave.FireDelay + 1.5f);
                // The wave must have put the HolyBlaze status on the foe.
                Assert.True(foe.StatusEffectMngr.HasStatusEffect("HolyBlaze"));
            }
            finally
            {
                Gone(wielder, foe);
            }
        }

        // Whether a primed charge is spent by the given swing order (L light, H heavy, '.' a 1.2 s pause).
        [Theory]
        [InlineData(WeaponCharges.ExaltedBladeID, ".H", true)]
        [InlineData(WeaponCharges.ExaltedBladeID, "LH", false)]        // not an opening heavy
        [InlineData(WeaponCharges.MightyGavelID, ".H", false)]
        [InlineData(WeaponCharges.MightyGavelID, "LH", true)]
        [InlineData(WeaponCharges.LightreaverHalberdID, "LH", false)]
        [InlineData(WeaponCharges.LightreaverHalberdID, "LLH", true)]
        [InlineData(WeaponCharges.DevoteesMaceID, "L.H", false)]      // a light within the 2.2 s lockout
        [InlineData(WeaponCharges.DevoteesMaceID, "LLHH", true)]       // the extra light-light-heavy-heavy pattern
        public void The_swing_order_the_trigger_names_spends_the_charge_and_others_keep_it(int weaponID, string swings, bool fires)
        {
            WeaponChargeConfig cfg = WeaponCharge.ForWeapon(weaponID);
            // Each case stands at x 2300 plus its weapon ID, so cases with different weapons do
            // not share a spot.
            var (wielder, foe, weapon) = Arm(cfg.BaseId, new Vector3(2300f + weaponID, 0f, 0f));
            try
            {
                LandHits(weapon, foe, cfg.MaxStacks);
                foreach (char s in swings)
                {
                    // A pause of 1.2 s between swings, which decides whether a later heavy still
                    // counts as part of a chain.
                    if (s == '.') Engine.Tick(1.2f);
                    else { wielder.StartAttack(s == 'L' ? Light : Heavy, 0); Engine.Frame(); }
                }
                // The charge must be gone when the order fires and still there when it does not.
                Assert.Equal(!fires, Primed(wielder, cfg));
            }
            finally
            {
                Gone(wielder, foe);
            }
        }

        [Fact]
        public void A_projectile_charge_without_a_shot_template_is_not_ready_and_keeps_its_charge()
        {
            // An ID for a weapon prefab created just for this fact.
            const int weaponID = -900001;
            // A projectile charge whose Projectile is None has no shot template.
            var cfg = new WeaponChargeConfig { BaseId = "Test Dud Bolt", WeaponDisplayName = "Dud", WeaponItemID = weaponID, Projectile = SideLoader.SL_ShootProjectile.ProjectilePrefabs.None };
            ((Weapon)ResourcesPrefabManager.Instance.GetOrCreateItemPrefab(weaponID, typeof(Weapon))).EquipSlot = EquipmentSlot.EquipmentSlotIDs.RightHand;
            // Registered so that Arm and Primed can find this config by its base id.
            WeaponCharge.Register(cfg);
            // Without a template the charge reports not ready.
            Assert.False(cfg.IsReady);
            Assert.True(WeaponCharge.ForWeapon(WeaponCharges.ExaltedBladeID).IsReady); // a burst needs no template

            var (wielder, foe, weapon) = Arm(cfg.BaseId, new Vector3(2400f, 0f, 0f));
            try
            {
                // The stack still builds on hits, so the dud primes like any other charge.
                LandHits(weapon, foe, cfg.MaxStacks);
                Engine.Tick(1.1f);
                wielder.StartAttack(Heavy, 0);
                Engine.Tick(1f);
                // A second after the heavy it is still primed: a charge that is not ready does not
                // fire and does not spend.
                Assert.True(Primed(wielder, cfg));
            }
            finally
            {
                Gone(wielder, foe);
            }
        }

        [Fact]
        public void Wearing_the_Resplendent_Helm_grafts_the_bevor_under_its_visual_as_registered_and_only_while_worn()
        {
            var (wearer, helm) = WearHelm("Graft Wearer", new Vector3(2500f, 0f, 0f));
            try
            {
                // The helm's visual must be active before the graft is checked.
                Assert.True(helm.CurrentVisual.gameObject.activeInHierarchy);
                Transform bevor = Assert.Single(Grafts(helm));
                // The bevor is parented directly to the helm's current visual.
                Assert.Same(helm.CurrentVisual.transform, bevor.parent);
                // Scale and rotation are the registered offsets applied to the copy.
                Assert.Equal(Vector3.one * 1.18f, bevor.localScale);
                Assert.Equal(Quaternion.Euler(-10.1f, 0f, 0f), bevor.localRotation);
                Assert.True(GraftedVisuals.IsGraftedInstance(bevor));

                wearer.Inventory.UnequipItem(helm, false);
                Engine.Tick(0.3f);
                // A destroyed Unity object compares equal to null, so this shows the copy was
                // removed within one 0.3 s sync after unequipping.
                Assert.True(bevor == null);

                wearer.Inventory.EquipItem(helm);
                Engine.Tick(0.6f); // two syncs: still one copy
                // After two syncs there is still only one copy, so a sync does not add a second.
                Assert.Single(Grafts(helm));
            }
            finally
            {
                Gone(wearer);
            }
        }

        [Fact]
        public void A_worn_Resplendent_Sword_is_scaled_by_its_correction_once_and_not_again_on_later_passes()
        {
            Character wearer = Character.Create("Scaled Sword Wearer", new Vector3(2600f, 0f, 0f), false, Character.Factions.Player);
            try
            {
                // The game's scale of the worn sword visual is read before the first pass.
                Equipment sword = Wear(wearer, -1922);
                Vector3 before = sword.CurrentVisual.transform.localScale;
                Engine.Tick(0.3f);
                // The first pass scales by 1.075; a scale of 1 becomes 1.075.
                Assert.Equal(before * 1.075f, sword.CurrentVisual.transform.localScale);
                Engine.Tick(1f);
                // A further second of passes leaves it unchanged, so the correction is not applied
                // again.
                Assert.Equal(before * 1.075f, sword.CurrentVisual.transform.localScale);
            }
            finally
            {
                Gone(wearer);
            }
        }

        [Fact]
        public void F10_kills_the_ambush_and_F9_clears_it_and_respawns_the_npcs()
        {
            Character enemy = Character.Create("Debug Ambusher", new Vector3(2700f, 0f, 0f), false, Character.Factions.Bandits);
            // Registered so that the debug keys treat this enemy as part of the ambush.
            RitualEnemySpawner.Register(null, enemy);
            try
            {
                // One press of the kill key kills the registered enemy.
                Press(TrainerDebug.KillAmbushKey);
                Assert.True(enemy.IsDead);

                int from = game.Log.Length;
                Press(TrainerDebug.RespawnKey);
                // Three seconds for the respawn key's clear and respawn to finish.
                Engine.Tick(3f);
                Assert.True(enemy == null);
                // The destroyed enemy is also dropped from the spawner's list.
                Assert.DoesNotContain(RitualEnemySpawner.Spawned, c => c == enemy);
                string log = game.Log.Substring(from);
                // The log after the press must report both the NPC respawn and the world item
                // reset.
                Assert.Contains("[NpcSpawn] Respawned", log);
                Assert.Contains("[WorldItem] Reset", log);
            }
            finally
            {
                // Gone is called only when the respawn key left the enemy in place.
                if (enemy != null) Gone(enemy);
            }
        }

        [Fact]
        public void With_the_live_editor_on_a_key_nudges_the_watched_graft_and_the_worn_copy_follows()
        {
            // The registered helm and bevor graft, whose offsets the editor changes in place.
            var graft = GraftedVisuals.Find(HelmID, BevorID);
            // The starting rotation is saved so finally can restore it for the other facts.
            Vector3 rotation = graft.RotationOffset;
            var (wearer, helm) = WearHelm("Live Edit Wearer", new Vector3(2800f, 0f, 0f));
            GraftLiveEditor.Enabled = true;
            try
            {
                Press(KeyCode.Period); // +X in the starting Rotation mode
                // One press adds 0.1 on X to the registered rotation.
                Assert.Equal(rotation + new Vector3(0.1f, 0f, 0f), graft.RotationOffset);
                // The worn copy's rotation follows the new offset without the helm being worn
                // again.
                Assert.Equal(Quaternion.Euler(rotation + new Vector3(0.1f, 0f, 0f)), Assert.Single(Grafts(helm)).localRotation);
                Assert.Contains("[LiveEdit] 'Resplendent Helm' [editing Rotation]", game.Log);
            }
            finally
            {
                // The editor and the offset are reset so other facts see the registered graft.
                GraftLiveEditor.Enabled = false;
                graft.RotationOffset = rotation;
                Gone(wearer);
            }
        }

        [Fact]
        public void F11_logs_the_characters_of_the_scene_and_the_scenes_of_the_build()
        {
            // A Bandits probe, so the catalogue has at least one known character to list.
            Character probe = Character.Create("F11 Probe", new Vector3(2900f, 0f, 0f), false, Character.Factions.Bandits);
            try
            {
                int from = game.Log.Length;
                Press(EnemyTemplateHarvester.LogKey);
                string log = game.Log.Substring(from);
                // The catalogue header names the active scene.
                Assert.Contains("[Ambush] CATALOGUE '" + SceneManagerHelper.ActiveSceneName + "'", log);
                // Each character is listed with its name and UID.
                Assert.Contains("(F11 Probe) uid " + probe.UID, log);
                Assert.Contains("scene(s) in the build:", log);
            }
            finally
            {
                Gone(probe);
            }
        }

        [Fact]
        public void Switching_ProfileModWork_on_at_runtime_logs_the_breakdown_every_20_seconds_and_off_stops_it()
        {
            // The current console writer is saved so it can be put back in finally.
            TextWriter shared = System.Console.Out;
            var own = new StringWriter();
            System.Console.SetOut(own); // kept out of the shared log, which must stay free of [Perf]
            try
            {
                // Switched on at runtime, after start, which is the case this fact covers.
                Plugin.ProfileModWork.Value = true;
                // One second short of the interval, no report has been written yet.
                Engine.Tick(Perf.ReportIntervalSeconds - 1f);
                Assert.DoesNotContain("[Perf]", own.ToString());
                // Now one second past the interval, a report is in the fact's own writer.
                Engine.Tick(2f);
                Assert.Contains("[Perf]", own.ToString());

                Plugin.ProfileModWork.Value = false;
                int seen = own.ToString().Length;
                // A full interval plus a second after switching off, nothing new has been written.
                Engine.Tick(Perf.ReportIntervalSeconds + 1f);
                Assert.DoesNotContain("[Perf]", own.ToString().Substring(seen));
            }
            finally
            {
                // Reset even on failure so no report reaches the shared log after this fact.
                Plugin.ProfileModWork.Value = false;
                System.Console.SetOut(shared);
            }
        }

        [Fact]
        public void The_enchantment_watcher_opens_each_paired_recipe_to_its_items_once()
        {
            Engine.Tick(2.1f); // later retries must not add them again
            // Every pairing's recipe must be present exactly once among the enchantment recipes.
            foreach (EnchantmentCompatibility.Pairing pairing in EnchantmentCompatibility.Pairings)
            {
                EnchantmentRecipe recipe = RecipeManager.Instance.GetEnchantmentRecipes().Single(r => r.RecipeID == pairing.RecipeID);
                foreach (int id in pairing.ItemIDs)
                {
                    Item item = ResourcesPrefabManager.Instance.GetItemPrefab(id);
                    // Each paired item matches the recipe's compatible equipment.
                    Assert.True(recipe.CompatibleEquipments.Match(item));
                    // The item appears exactly once as a specific ingredient, so retries did not
                    // add it again.
                    Assert.Single(recipe.CompatibleEquipments.CompatibleEquipments, e => e.SpecificIngredient == item);
                }
            }
        }

        [Fact]
        public void Carrying_the_Watcher_talisman_opens_the_eyes_on_the_player_and_dropping_it_closes_them()
        {
            // A local player, whose head bone receives the eyes.
            Character carrier = Character.Create("Eye Carrier", new Vector3(3000f, 0f, 0f), true, Character.Factions.Player);
            try
            {
                carrier.Inventory.ReceiveItemReward(WatcherEyesTalisman.ItemID, 1, false);
                // One check interval plus 0.1 s lets the watcher see the talisman.
                Engine.Tick(WatcherEyesTalisman.CheckIntervalSeconds + 0.1f);
                Transform head = carrier.Animator.GetBoneTransform(HumanBodyBones.Head);
                // The eyes effect is a child of the head bone with a fixed name.
                Assert.NotNull(head.Find("ElattEndlessVFX_GhostEyes"));
                Assert.Contains("[WatcherEyes] Opened on Eye Carrier", game.Log);

                carrier.Inventory.RemoveItem(WatcherEyesTalisman.ItemID, 1);
                // One more interval after removal and the eyes are gone from the head.
                Engine.Tick(WatcherEyesTalisman.CheckIntervalSeconds + 0.1f);
                Assert.Null(head.Find("ElattEndlessVFX_GhostEyes"));
            }
            finally
            {
                Gone(carrier);
            }
        }
    }
}
