/*
 * Runs xUnit facts against the booted game to check the mod's co-op effect relay, effect source
 * tracing, story NPC gear and companion stats, custom icons, the ambient ghost, armour material
 * handling and item-visual cleanup. Each fact builds its own characters through Make, which
 * records them in made. xUnit creates a fresh instance for every fact and calls Dispose after it,
 * so Dispose leaves any test room and passes every recorded character to Gone even when a fact
 * fails partway. Timing is driven with Engine.Tick and Engine.Frame in simulated seconds. Log
 * checks read game.Log only from an offset taken just before the action, so earlier output from
 * the shared game does not count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Champions_of_Elatt;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Paladin;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.World;

namespace Tests
{
    /// <summary>
    /// xUnit runs facts of one collection one at a time, which matters here because every fact
    /// shares the single booted game, its scene and its log.
    /// </summary>
    [Collection("game")]
    public class VisualCoopTests : System.IDisposable
    {
        /// <summary>
        /// Base position for every character Make builds; facts add offsets of a few units to it.
        /// </summary>
        private static readonly Vector3 Here = new Vector3(7000f, 0f, 0f);
        private readonly Booted game;
        /// <summary>
        /// Characters made during the current fact, filled only by Make and emptied in effect by
        /// Dispose handing them to Gone.
        /// </summary>
        private readonly List<Character> made = new List<Character>();

        public VisualCoopTests(Booted game)
        {
            this.game = game;
        }

        public void Dispose()
        {
            // Runs even for facts that never joined a room, and after the Divine Sense fact has
            // already left its own.
            PhotonNetwork.LeaveTestRoom();
            // The list is copied to an array so it can be passed to Gone, which other facts call
            // with characters listed one by one.
            Gone(made.ToArray());
        }

        // A character of the player's side with mana, away from everyone else.
        private Character Make(string name, Vector3 offset, bool local = false, Character.Factions faction = Character.Factions.Player)
        {
            // The local flag is true only for the Divine Sense casters, which must be the
            // machine's own characters for their effects to be relayed.
            Character c = Character.Create(name, Here + offset, local, faction);
            // Max mana is set on the base value, then UpdateStats recomputes the totals before
            // FullMana fills the pool, so the character starts with 100 mana available for the
            // skills learned later.
            c.Stats.GetStat("MaxMana").BaseValue = 100f;
            c.Stats.UpdateStats();
            c.Stats.FullMana();
            // Recording here is what lets Dispose pass the character to Gone.
            made.Add(c);
            return c;
        }

        // A relayed RPC arriving on the partner's machine: the same view runs it there.
        private static void Arrive(SentRpc rpc) => PhotonView.Find(rpc.ViewID).ExecuteLocally(rpc.MethodName, rpc.Args);

        /// <summary>
        /// Counts non-overlapping occurrences by splitting the log tail: n occurrences give n + 1
        /// pieces. For a tail of "xAyAz" and text "A" the split yields three pieces, so the result
        /// is 2; a tail without the text gives one piece and 0.
        /// </summary>
        private int Count(string text, int from) => game.Log.Substring(from).Split(text).Length - 1;

        // ---------------------------------------------------------------------------------------
        // CoopVFX
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void Divine_Sense_in_a_room_relays_its_pulse_and_ring_the_partner_can_play_and_sends_nothing_offline()
        {
            // A local caster, so the skill's effects are sent to the room rather than only played
            // on this machine.
            Character paladin = Make("Relay Seer", Vector3.zero, local: true);
            Skill sense = Learn(paladin, DivineSenseSkill.DivineSenseID);
            // From here, outgoing RPCs are recorded in PhotonNetwork.SentRpcs, which the asserts
            // below read.
            PhotonNetwork.JoinTestRoom(1);
            try
            {
                // Activation must succeed; the tick runs 0.1 s past RingDelay so the ring, which
                // follows the pulse, has been sent as well.
                Assert.True(sense.TryActivate());
                Engine.Tick(DivineSenseVFXEffect.RingDelay + 0.1f);

                // Only RPC_PlayOn calls count, so any other traffic the room produces cannot
                // change the tally.
                SentRpc[] sent = PhotonNetwork.SentRpcs.Where(r => r.MethodName == "RPC_PlayOn").ToArray();
                // Exactly two, in send order: sent[0] is the pulse and sent[1] the ring, which the
                // index-based checks below depend on.
                Assert.Equal(2, sent.Length);
                Assert.All(sent, r => Assert.Equal(CoopVFX.ViewID, r.ViewID));
                // Sent to Others only, because the caster's own machine has already played the
                // effect.
                Assert.All(sent, r => Assert.Equal(PhotonTargets.Others, r.Target));
                // The pulse: on the caster, raised to its centre, tinted white-gold.
                Color gold = DivineSmiteVFXEffect.WhiteGold;
                // Argument layout as checked: [0] effect name, [1] target UID as text, [2] a flag
                // that is true for the pulse and false for the ring, [3] to [6] the tint's r, g, b
                // and a, and [8] the height above the target's transform. Index 7 is not checked.
                object[] pulse = sent[0].Args;
                Assert.Equal(new object[] { DivineSenseVFXEffect.PulseName, paladin.UID.ToString(), true, gold.r, gold.g, gold.b, gold.a },
                    pulse.Take(7).ToArray());
                // The height is the centre's y minus the transform's y; for a transform at y 0 and
                // a centre at y 1.1 the pulse carries 1.1.
                Assert.Equal(paladin.CenterPosition.y - paladin.transform.position.y, (float)pulse[8]);
                // The ring: at the feet, untinted.
                object[] ring = sent[1].Args;
                Assert.Equal(DivineSenseVFXEffect.RingName, ring[0]);
                Assert.Equal(false, ring[2]);
                // A height of 0 puts the ring at the character's transform, that is at the feet.
                Assert.Equal(0f, (float)ring[8]);

                // On the partner's machine each one finds its receiver and plays there.
                int seen = game.Log.Length;
                // Replays each relayed call on the same view ID, as the partner's machine would
                // run it on receipt.
                foreach (SentRpc rpc in sent) Arrive(rpc);
                // No PUN error after the offset means each replayed call reached a receiver on the
                // view.
                Assert.DoesNotContain("[Error  :PUN]", game.Log.Substring(seen));

                // Offline: the cast plays here and nothing leaves the machine.
                PhotonNetwork.LeaveTestRoom();
                // Clearing the record after leaving means that only RPCs from the solo cast could
                // appear in it.
                PhotonNetwork.SentRpcs.Clear();
                // A second local caster five units away, learned fresh, so the first caster's
                // state plays no part in the offline check.
                Character solo = Make("Solo Seer", new Vector3(5f, 0f, 0f), local: true);
                Assert.True(Learn(solo, DivineSenseSkill.DivineSenseID).TryActivate());
                Engine.Tick(DivineSenseVFXEffect.RingDelay + 0.1f);
                // Offline, the same cast and the same wait past RingDelay put nothing in the
                // record.
                Assert.Empty(PhotonNetwork.SentRpcs);
            }
            finally
            {
                // The partner's arrival made the join guard take the mod's NPCs down; let it put
                // them back before the next test.
                PhotonNetwork.LeaveTestRoom();
                // Ticks one second at a time until the suppression clears, with a limit of 60
                // ticks so that a guard which stays on cannot hang the run.
                for (int i = 0; i < 60 && NpcCoopJoinGuard.SpawningSuppressed; i++) Engine.Tick(1f);
            }
        }

        // ---------------------------------------------------------------------------------------
        // EffectSourceTrace
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void Source_trace_reports_a_second_smite_mark_on_one_foe_within_its_window_naming_the_first_caller()
        {
            Character first = Make("Trace Smiter A", Vector3.zero);
            Character second = Make("Trace Smiter B", new Vector3(1f, 0f, 0f));
            // The foe is of the Bandits faction, one unit ahead of the first smiter, so both
            // smiters' hits land on the same target.
            Character foe = Make("Traced Foe", new Vector3(0f, 0f, 1f), faction: Character.Factions.Bandits);
            Skill smiteA = Learn(first, DivineSmiteSkill.DivineSmiteID);
            Skill smiteB = Learn(second, DivineSmiteSkill.DivineSmiteID);
            // The report line names the effect and the target through the foe's ToString; the
            // checks below add the request count or nothing at all.
            string line = "[SourceTrace] 'VFXBoonBolt' (PlayOnCenter) on " + foe;
            int seen = game.Log.Length;
            // Tracing is a static switch, so it is turned on only inside this fact and reset in
            // finally.
            EffectSourceTrace.Enabled = true;
            try
            {
                smiteA.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
                Assert.Equal(0, Count(line, seen)); // the first request is only recorded
                // Waiting half a second less than WindowSeconds keeps the second request inside
                // the window that the first one opened.
                Engine.Tick(EffectSourceTrace.WindowSeconds - 0.5f);
                smiteB.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
                // The second smiter's request on the same foe within the window produces one
                // report that counts two requests.
                Assert.Equal(1, Count(line + " requested 2 times", seen));
                // The report also names the method behind the first request, with its type's full
                // name, so the earlier caller can be identified.
                Assert.Contains("first: " + typeof(DivineSmiteEnemyVFXEffect).FullName + ".ActivateLocally", game.Log.Substring(seen));

                // Past the window a request starts a fresh record and is not reported.
                Engine.Tick(EffectSourceTrace.WindowSeconds + 0.5f);
                // A full WindowSeconds plus 0.5 s later the old record has lapsed, so this request
                // starts a new one and the count stays at the earlier single report.
                smiteA.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
                Assert.Equal(1, Count(line, seen));
            }
            finally
            {
                // Switched off even on failure so later facts do not write trace lines to the
                // shared log.
                EffectSourceTrace.Enabled = false;
            }
        }

        // ---------------------------------------------------------------------------------------
        // CharacterVisibility (through the partner's relay)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void A_relayed_hide_switches_off_a_characters_meshes_and_the_safety_net_shows_them_after_six_seconds()
        {
            Character shade = Make("Hidden One", Vector3.zero);
            // A skinned body renderer under the character, which the hide must switch off.
            Renderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(shade.transform);
            Renderer cloak = new GameObject("Cloak").AddComponent<MeshRenderer>();
            cloak.transform.SetParent(shade.transform);
            // Starts off, so the show can be checked to restore only what the hide itself switched
            // off.
            cloak.enabled = false; // switched off by something else
            // The same relay view that carries the effect RPCs; calling it locally stands in for a
            // partner's message arriving.
            PhotonView relay = PhotonView.Find(CoopVFX.ViewID);

            // Arguments are the target UID as text, the visibility flag and a third flag that
            // every call here leaves false.
            relay.ExecuteLocally("RPC_SetVisible", new object[] { shade.UID.ToString(), false, false });
            Assert.False(body.enabled);
            // At 5.5 s the body is still hidden and at 6.5 s it is shown, which places the safety
            // net between the two, matching its six seconds.
            Engine.Tick(5.5f);
            Assert.False(body.enabled);
            Engine.Tick(1f);
            Assert.True(body.enabled);
            Assert.False(cloak.enabled); // never turned on by the show

            // A relayed show brings them back at once.
            relay.ExecuteLocally("RPC_SetVisible", new object[] { shade.UID.ToString(), false, false });
            Assert.False(body.enabled);
            // A true flag shows the character straight away, without waiting for the safety net.
            relay.ExecuteLocally("RPC_SetVisible", new object[] { shade.UID.ToString(), true, false });
            Assert.True(body.enabled);
        }

        // ---------------------------------------------------------------------------------------
        // FollowerStats, BaseGameSkills, CompanionDamageKeeper (on Caber, the quest companion)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void The_priests_and_the_merchant_wear_the_games_gear_in_its_slots_and_the_merchant_his_lit_pack()
        {
            game.Visit("AntiqueField");
            Engine.Tick(3f); // the merchant's pack goes on a moment after he appears
            // Reads the item ID worn in one slot of the NPC with the given UID; used for the gear
            // checks below.
            int Worn(string uid, EquipmentSlot.EquipmentSlotIDs slot) =>
                Npc(uid).Inventory.Equipment.GetEquippedItem(slot).ItemID;
            // The story NPCs have no over-head bar in the player's bar holder.
            CharacterBarListener[] bars = game.Player.GetComponentInChildren<CharacterBarDisplayHolder>().GetComponentsInChildren<CharacterBarListener>(true);
            // The two priests, both trainers and Caber must exist in the scene, and none may have
            // an over-head bar among the player's bar listeners, inactive ones included.
            foreach (string uid in new[] { LeftPriestNpc.UID, RightPriestNpc.UID, PaladinTrainer.UID, ClericTrainer.UID, CandleKnightNpc.UID })
            {
                Character npc = Npc(uid);
                Assert.NotNull(npc);
                Assert.DoesNotContain(bars, b => b.TargetCharacter == npc);
            }
            foreach (string priest in new[] { LeftPriestNpc.UID, RightPriestNpc.UID })
            {
                // Both priests must wear the same three items in helmet, chest and foot slots.
                Assert.Equal(3000063, Worn(priest, EquipmentSlot.EquipmentSlotIDs.Helmet));
                Assert.Equal(3000060, Worn(priest, EquipmentSlot.EquipmentSlotIDs.Chest));
                Assert.Equal(3000062, Worn(priest, EquipmentSlot.EquipmentSlotIDs.Foot));
            }
            Assert.Equal(3000042, Worn(MerchantNpc.UID, EquipmentSlot.EquipmentSlotIDs.Helmet));
            Assert.Equal(3000070, Worn(MerchantNpc.UID, EquipmentSlot.EquipmentSlotIDs.Chest));
            // The cast fails the fact if the back slot holds an item that is not a Bag.
            var pack = (Bag)Npc(MerchantNpc.UID).Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Back);
            Assert.Equal(5300041, pack.ItemID);
            // Exactly one contained item with that ID, and it must be a fueled container, which is
            // the lit part of the pack.
            Assert.IsAssignableFrom<FueledContainer>(Assert.Single(pack.Container.GetContainedItems(), i => i.ItemID == 5100020));
        }

        [Fact]
        public void Caber_arrives_with_his_companion_vitals_full_and_his_listed_and_named_skills_once_each()
        {
            game.Visit("AntiqueField");
            Character caber = CharacterManager.Instance.GetCharacter(CandleKnightNpc.UID);
            Assert.NotNull(caber);
            // Stats are compared to three decimal places, so small float drift from stat
            // recomputation does not fail the checks.
            Assert.Equal(CandleKnightNpc.CompanionHealth, caber.Stats.ActiveMaxHealth, 3);
            Assert.Equal(CandleKnightNpc.CompanionStamina, caber.Stats.MaxStamina, 3);
            Assert.Equal(CandleKnightNpc.CompanionMana, caber.Stats.ActiveMaxMana, 3);
            // Current values equal the maxima, so he arrives with full health, stamina and mana.
            Assert.Equal(caber.Stats.ActiveMaxHealth, caber.Stats.CurrentHealth, 3);
            Assert.Equal(caber.Stats.MaxStamina, caber.Stats.CurrentStamina, 3);
            Assert.Equal(caber.Stats.ActiveMaxMana, caber.Stats.CurrentMana, 3);
            // The keeper component must be on him for the damage repair fact below.
            Assert.NotNull(caber.GetComponent<CompanionDamageKeeper>());

            // The literal IDs and the skill found by its name, once each.
            List<int> skills = caber.GetComponent<WanderingNpcCombat>().SkillIDs;
            Assert.DoesNotContain(0, skills);
            // Distinct's count equals the list's count only when no skill ID appears twice.
            Assert.Equal(skills.Distinct().Count(), skills.Count);
            Assert.Contains(DivineSmiteSkill.DivineSmiteID, skills);
            // The skill looked up by name must be in the list next to the ID given literally.
            Assert.Contains(BaseGameSkills.IdOf("The Technique"), skills);
        }

        [Fact]
        public void The_damage_keeper_repairs_a_companions_zeroed_damage_multipliers_within_a_second()
        {
            game.Visit("AntiqueField");
            Character caber = CharacterManager.Instance.GetCharacter(CandleKnightNpc.UID);
            // The private multiplier stats are read through reflection so they can be zeroed in
            // place; the array is the character's own.
            var multipliers = (Stat[])At.GetField(caber.Stats, "m_damageTypesModifier");
            // The 1.1 s before the break and the 1.1 s after it bound the repair to about a
            // second, as the fact's name states.
            Engine.Tick(1.1f);
            foreach (Stat m in multipliers) m.BaseValue = 0f;
            caber.Stats.UpdateStats(); // something recomputes them in place to zero
            // The break must be visible to the same check the mod uses before the keeper runs.
            Assert.True(FollowerStats.DamageOutputIsBroken(caber.Stats));

            Engine.Tick(1.1f);
            Assert.False(FollowerStats.DamageOutputIsBroken(caber.Stats));
            // Repair sets every multiplier's current value back to 1 and also every entry of the
            // private total-attack array.
            Assert.All(multipliers, m => Assert.Equal(1f, m.CurrentValue));
            Assert.All((float[])At.GetField(caber.Stats, "m_totalDamageAttack"), v => Assert.Equal(1f, v));
        }

        // ---------------------------------------------------------------------------------------
        // CustomSkillIcon, ItemIconLabelFix
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void Custom_skill_icons_come_back_on_the_prefab_at_a_scene_load_and_reach_a_freshly_learned_skill()
        {
            var prefab = (Skill)ResourcesPrefabManager.Instance.GetItemPrefab(DivineSenseSkill.DivineSenseID);
            Sprite tree = prefab.SkillTreeIcon;
            Sprite icon = (Sprite)At.GetField<Item>(prefab, "m_itemIcon");
            // At start the prefab carries the custom tree and item icons, named "skillicon" and
            // "icon".
            Assert.Equal("skillicon", tree.name);
            Assert.Equal("icon", icon.name);

            // A later load swaps the prefab's icons out.
            prefab.SkillTreeIcon = null;
            // The private item icon is cleared through reflection, since no public setter is used
            // for it here.
            At.SetField<Item>(prefab, "m_itemIcon", null);
            Character learner = Make("Icon Learner", Vector3.zero);
            Skill learned = Learn(learner, DivineSenseSkill.DivineSenseID);
            // A skill learned while the prefab's icons are missing still receives the same sprite
            // objects, not just equal names.
            Assert.Same(tree, learned.SkillTreeIcon);
            Assert.Same(icon, At.GetField<Item>(learned, "m_itemIcon"));

            // A scene load puts the same sprites back on the prefab itself.
            game.Visit("AntiqueField");
            Assert.Same(tree, prefab.SkillTreeIcon);
            Assert.Same(icon, At.GetField<Item>(prefab, "m_itemIcon"));
        }

        [Fact]
        public void A_pack_item_whose_icon_lives_in_its_SideLoader_link_does_not_report_the_default_icon()
        {
            // The pack's own icon for the blade, read at start.
            Item blade = ItemManager.Instance.GenerateItem(Champions_of_Elatt.Weapons.WeaponCharges.ExaltedBladeID);
            // The blade's icon comes from its pack link, so it does not count as the default icon.
            Assert.False(blade.HasDefaultIcon);
            // A game item with no link keeps the game's answer.
            Item plain = ItemManager.Instance.GenerateItem(2000265);
            // 2000265 is the game item that the Exalted Blade fact below uses as the Meteoric
            // Sword; it has no pack link, so its own answer stands.
            Assert.True(plain.HasDefaultIcon);
        }

        // ---------------------------------------------------------------------------------------
        // AmbientVFX (EndlessVFX.SpawnAt / Restart)
        // ---------------------------------------------------------------------------------------

        private static GameObject Ambient() =>
            Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .FirstOrDefault(g => g.name == "ElattEndlessVFX_NewGhostOneHandedWill_v_VFXDeathGhost");

        [Fact]
        public void The_ambient_ghost_stands_at_its_spot_in_Antique_Field_and_the_watchdog_brings_it_back_and_restarts_it()
        {
            game.Visit("AntiqueField");
            GameObject ghost = Ambient();
            Assert.NotNull(ghost);
            // The ghost is compared against one fixed world position in Antique Field.
            Assert.Equal(new Vector3(1580.966f, 30.0985f, 730.7558f), ghost.transform.position);

            // An emitter that has halted is started again on the next watchdog pass.
            ParticleSystem emitter = new GameObject("Emitter").AddComponent<ParticleSystem>();
            // An emitter added under the ghost and stopped, standing in for one that has halted.
            emitter.transform.SetParent(ghost.transform);
            emitter.Stop();
            // 2.1 s covers one watchdog pass, after which the emitter must be playing again.
            Engine.Tick(2.1f);
            Assert.True(emitter.isPlaying);

            // Destroyed some other way, it is back within a watchdog interval.
            Object.Destroy(ghost);
            // Destroy takes effect at the end of the frame; within the next 2.1 s a ghost with the
            // same name must exist again.
            Engine.Tick(2.1f);
            Assert.NotNull(Ambient());
        }

        // ---------------------------------------------------------------------------------------
        // TextureHotReload, ItemMaterialGuard (on Resplendent Armor 2)
        // ---------------------------------------------------------------------------------------

        private const int ArmourID = -1800;

        // The armour's own mesh in its pack visual, copied from the game's model.
        private static Material ArmourMaterial()
        {
            // The pack visual of the armour prefab, found through its SideLoader link.
            Transform visual = CustomItemVisuals.GetItemVisualLink(ResourcesPrefabManager.Instance.GetItemPrefab(ArmourID)).ItemVisuals;
            // sharedMaterial returns the material without making an instance, so the fact compares
            // against the template itself.
            return visual.GetComponentInChildren<Renderer>(true).sharedMaterial;
        }

        [Fact]
        public void Pressing_F8_reloads_Resplendent_Armor_2s_texture_from_its_pack_folder()
        {
            Material mat = ArmourMaterial();
            // A texture folder inside the armour's pack folder under the plugin's directory,
            // created for this fact only.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                "SideLoader", "Items", "-1800_Resplendent Armor 2", "Textures", "mat_cha_virginarmor");
            Directory.CreateDirectory(folder);
            string icon = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                "SideLoader", "Items", "-1999_Divine Smite", "Textures", "icon.png");
            // Any png serves as the new main texture; the Divine Smite icon is copied over,
            // replacing an earlier copy if there is one.
            File.Copy(icon, Path.Combine(folder, "_MainTex.png"), true);
            try
            {
                // Down for one frame, then released for another, as a key press by the player.
                Engine.Press(KeyCode.F8);
                Engine.Frame();
                Engine.Release(KeyCode.F8);
                Engine.Frame();
                // The reloaded texture takes its name from the file, in lower case, so "_maintex"
                // shows it came from the new file.
                Assert.Equal("_maintex", mat.GetTexture("_MainTex").name);
            }
            finally
            {
                // Deleted with its contents even if the fact fails, so the pack folder is left as
                // it was.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void A_freshly_worn_armour_material_instance_is_swapped_back_to_the_pack_template()
        {
            // The pack's template material, which the worn copy must end up sharing.
            Material template = ArmourMaterial();
            Character wearer = Make("Armour Wearer", Vector3.zero);
            var armour = (Equipment)ItemManager.Instance.GenerateItem(ArmourID);
            wearer.Inventory.EquipItem(armour);
            // The game hands the worn copy a material instance of its own.
            Renderer worn = armour.CurrentVisual.GetComponentsInChildren<Renderer>(true).Single();
            // A separate material built from the template stands in for the instance the game
            // gives a worn item.
            worn.sharedMaterial = new Material(template);
            Assert.NotSame(template, worn.sharedMaterial);

            // 0.6 s later the guard has put the template back on the renderer.
            Engine.Tick(0.6f);
            Assert.Same(template, worn.sharedMaterial);
        }

        // ---------------------------------------------------------------------------------------
        // ItemVisualCleanup (the pack-load steps on The Exalted Blade and the stripped prop)
        // ---------------------------------------------------------------------------------------

        [Fact]
        public void The_worn_Exalted_Blade_shows_only_the_Meteoric_Swords_emitters_the_config_filter_names()
        {
            Character wielder = Make("Blade Wielder", Vector3.zero);
            var blade = (Equipment)ItemManager.Instance.GenerateItem(Champions_of_Elatt.Weapons.WeaponCharges.ExaltedBladeID);
            wielder.Inventory.EquipItem(blade);
            // The filter text from the config; emitters whose names contain it stay on, others are
            // silenced.
            string filter = Plugin.ExaltedBladeVfxFilter.Value;

            ParticleSystem[] all = blade.CurrentVisual.GetComponentsInChildren<ParticleSystem>(true);
            // An emitter counts as shown only when its emission module and its renderer are both
            // enabled.
            ParticleSystem[] shown = all.Where(p => p.emission.enabled && p.GetComponent<ParticleSystemRenderer>().enabled).ToArray();
            Assert.NotEmpty(shown);
            // At least one emitter is shown, and every shown one has the filter in its name,
            // ignoring case.
            Assert.All(shown, p => Assert.Contains(filter, p.name, System.StringComparison.OrdinalIgnoreCase));
            // At least one emitter lacking the filter in its name was copied over too, so the
            // silencing had something to act on.
            Assert.Contains(all, p => !p.name.Contains(filter)); // the sword's other emitters came along silenced
            // The game's own sword keeps all of its emitters.
            Transform meteoric = ResourcesPrefabManager.Instance.GetItemPrefab(2000265).GetItemVisual(false);
            Assert.All(meteoric.GetComponentsInChildren<ParticleSystem>(true), p => Assert.True(p.emission.enabled));
        }

        [Fact]
        public void Stripping_the_props_physics_removes_its_visuals_bodies_and_solid_colliders_but_keeps_triggers()
        {
            // At pack load, on the prop cloned from the game's world prop 6000040.
            Item prop = ResourcesPrefabManager.Instance.GetItemPrefab(-1950);
            // The pack visual must end up with no rigidbodies.
            Transform visual = CustomItemVisuals.GetItemVisualLink(prop).ItemVisuals;
            Assert.Empty(visual.GetComponentsInChildren<Rigidbody>(true));
            Collider[] colliders = visual.GetComponentsInChildren<Collider>(true);
            // Exactly two colliders remain, and each is enabled only if it is a trigger: triggers
            // stay on, solid colliders are off.
            Assert.Equal(2, colliders.Length);
            Assert.All(colliders, c => Assert.Equal(c.isTrigger, c.enabled));
            // The item's own body and the game's prop stay as they were.
            Assert.NotNull(prop.GetComponent<Rigidbody>());
            Item source = ResourcesPrefabManager.Instance.GetItemPrefab(6000040);
            // The game prop's visual prefab still has its rigidbody, so the strip worked on a
            // copy.
            Assert.NotNull(ResourcesPrefabManager.Instance.GetItemVisualPrefab(source.VisualPrefabPath).GetComponent<Rigidbody>());
        }
    }
}
