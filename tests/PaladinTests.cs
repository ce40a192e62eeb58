/*
 * Exercises the Paladin skills, passives and the Rites of Ascension ritual against the running
 * game shared through the "game" collection. Each test builds characters with Make at a remote
 * point and records them so Dispose removes them afterwards. It then learns skills through
 * World.Learn and fires them with TryActivate. Hits are driven directly with SynchronizeEffects or
 * ReceiveHit, and Engine.Tick advances game time. The assertions compare health, stability and
 * status effects with values derived from the skills' own constants. Tests that touch state
 * outlived by the test, such as the real player or a static event, undo it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Spellblade;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.World;

namespace Tests
{
    [Collection("game")]
    public class PaladinTests : IDisposable
    {
        // Far from the player and from each other test's characters, so range searches find only
        // this test's own.
        private static readonly Vector3 Here = new Vector3(5000f, 0f, 0f);
        private const int MaceID = 2020010;
        private const int ShieldID = 2300050;
        /// <summary>
        /// Holds every character that Make creates, so Dispose can remove them all even when an
        /// assertion fails partway through.
        /// </summary>
        private readonly List<Character> made = new List<Character>();

        /// <summary>
        /// Kept for the real player and the game log, which only the aura-refresh and Sacred Weapon
        /// tests read.
        /// </summary>
        private readonly Booted game;

        public PaladinTests(Booted game)
        {
            this.game = game;
        }

        /// <summary>
        /// xUnit calls this after each test, so the next test's range searches near Here see none
        /// of this test's characters.
        /// </summary>
        public void Dispose()
        {
            Gone(made.ToArray());
        }

        /// <summary>
        /// Characters start with 100 max mana and full mana, so a mana cost never blocks
        /// TryActivate. Allies use the default Player faction, and foes pass another faction in.
        /// </summary>
        private Character Make(string name, Vector3 offset, Character.Factions faction = Character.Factions.Player)
        {
            Character c = Character.Create(name, Here + offset, false, faction);
            // UpdateStats must run after the base value changes and before FullMana, or FullMana
            // would fill up to the old maximum.
            c.Stats.GetStat("MaxMana").BaseValue = 100f;
            c.Stats.UpdateStats();
            c.Stats.FullMana();
            made.Add(c);
            return c;
        }

        // The game's one-handed mace, drawn.
        private static Weapon EquipMace(Character c)
        {
            c.Inventory.ReceiveItemReward(MaceID, 1, true);
            c.Sheathed = false;
            return c.CurrentWeapon;
        }

        [Fact]
        public void Divine_Smite_hits_for_its_damage_and_impact_and_Wrathful_Smite_adds_impact_only_when_known()
        {
            Character paladin = Make("Smiter", Vector3.zero);
            Character foe = Make("Smitten", Vector3.forward, Character.Factions.Bandits);
            Weapon mace = EquipMace(paladin);
            // The damage and impact are read from the equipped mace before casting, so the
            // expected values follow the weapon rather than fixed numbers.
            float damage = mace.Damage.TotalDamage, impact = mace.Impact;
            Skill smite = Learn(paladin, DivineSmiteSkill.DivineSmiteID);

            Assert.True(smite.TryActivate());
            // The Hit effects are fired directly on the foe, so the test runs without an animation
            // or a real swing connecting.
            smite.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
            // The foe starts at 100 health and 100 stability, so each loss is base times
            // multiplier. For example, a mace total of 20 with a multiplier of 1.5 leaves 70.
            Assert.Equal(100f - damage * DivineSmiteSkill.DamageMultiplier, foe.Stats.CurrentHealth, 3);
            Assert.Equal(100f - impact * DivineSmiteSkill.ImpactMultiplier, foe.stability, 3);
            // Without Wrathful Smite known, the smite must not apply Hampered.
            Assert.False(foe.StatusEffectMngr.HasStatusEffect(DivineSmiteSkill.HamperedIdentifiers[0]));

            Learn(paladin, WrathfulSmitePassive.WrathfulSmiteID);
            // Stability is reset so the next assertion measures only the second hit's impact;
            // health is left as it is, which is why the next check doubles the damage.
            foe.stability = 100f;
            Assert.True(smite.TryActivate());
            smite.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
            // Same damage again; the impact is the wrathful multiplier plus its extra.
            Assert.Equal(100f - 2f * damage * DivineSmiteSkill.DamageMultiplier, foe.Stats.CurrentHealth, 3);
            Assert.Equal(100f - impact * (DivineSmiteSkill.WrathfulImpactMultiplier + DivineSmiteSkill.WrathfulExtraImpact), foe.stability, 3);
            // Hampered appears only now that Wrathful Smite is known, and Scorched stays absent
            // because Searing Smite was never learned.
            Assert.True(foe.StatusEffectMngr.HasStatusEffect(DivineSmiteSkill.HamperedIdentifiers[0]));
            Assert.False(foe.StatusEffectMngr.HasStatusEffect(DivineSmiteSkill.ScorchedIdentifier));
        }

        [Fact]
        public void Searing_Smite_makes_the_smite_scorch_only_once_known()
        {
            Character paladin = Make("Searer", Vector3.zero);
            Character foe = Make("Seared", Vector3.forward, Character.Factions.Bandits);
            EquipMace(paladin);
            Skill smite = Learn(paladin, DivineSmiteSkill.DivineSmiteID);

            Assert.True(smite.TryActivate());
            smite.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
            Assert.False(foe.StatusEffectMngr.HasStatusEffect(DivineSmiteSkill.ScorchedIdentifier));

            Learn(paladin, SearingSmitePassive.SearingSmiteID);
            Assert.True(smite.TryActivate());
            smite.SynchronizeEffects(EffectSynchronizer.EffectCategories.Hit, foe);
            Assert.True(foe.StatusEffectMngr.HasStatusEffect(DivineSmiteSkill.ScorchedIdentifier));
            // Learning Searing Smite adds Scorched only; it does not bring Hampered along.
            Assert.False(foe.StatusEffectMngr.HasStatusEffect(DivineSmiteSkill.HamperedIdentifiers[0]));
        }

        [Fact]
        public void Lay_on_Hands_heals_its_caster_a_flat_amount_on_the_base_cooldown_and_plays_its_sound()
        {
            Character paladin = Make("Healer", Vector3.zero);
            Skill lay = Learn(paladin, LayOnHandsSkill.LayOnHandsID);
            // Health and stamina are both halved to 50 first, so the flat restore has room to show
            // on each.
            paladin.Stats.AffectHealth(-50f);
            paladin.Stats.AffectStamina(-50f);

            Assert.True(lay.TryActivate());
            // The sound comes from the pack's layonhandsaudio bundle and plays on the caster.
            AudioSource sound = paladin.GetComponentInChildren<AudioSource>(true);
            Assert.Equal(LayOnHandsSoundEffect.PrefabName, sound.clip.name);
            Assert.True(sound.isPlaying);

            Assert.Equal(50f + LayOnHandsSkill.BaseHealthRestore, paladin.Stats.CurrentHealth, 3);
            Assert.Equal(50f + LayOnHandsSkill.BaseStaminaRestore, paladin.Stats.CurrentStamina, 3);
            Assert.Equal(LayOnHandsSkill.BaseCooldown, lay.Cooldown);
            // The skill is on its cooldown straight after use, so a second activation is refused.
            Assert.False(lay.TryActivate());
        }

        [Fact]
        public void Lay_on_Hands_heals_an_ally_in_reach_instead_of_the_caster()
        {
            Character paladin = Make("Healer", Vector3.zero);
            // The ally stands half a metre inside the heal's reach, so it counts as in range.
            Character ally = Make("Wounded", Vector3.right * (LayOnHandsHealEffect.AllyRange - 0.5f));
            // A wounded character of another faction stands one metre away as a candidate the heal
            // must pass over; its health itself is not checked.
            Make("Stranger", Vector3.left, Character.Factions.Bandits).Stats.AffectHealth(-50f);
            Skill lay = Learn(paladin, LayOnHandsSkill.LayOnHandsID);
            paladin.Stats.AffectHealth(-50f);
            ally.Stats.AffectHealth(-50f);

            Assert.True(lay.TryActivate());

            Assert.Equal(50f + LayOnHandsSkill.BaseHealthRestore, ally.Stats.CurrentHealth, 3);
            // The caster stays at 50, which shows the heal went to the ally instead of to both.
            Assert.Equal(50f, paladin.Stats.CurrentHealth, 3);
        }

        [Fact]
        public void Sanctified_Hands_lengthens_the_cooldown_heals_a_share_of_what_is_missing_and_cures_a_cold()
        {
            Character paladin = Make("Saint", Vector3.zero);
            Skill lay = Learn(paladin, LayOnHandsSkill.LayOnHandsID);
            Learn(paladin, SanctifiedHandsPassive.SanctifiedHandsID);
            paladin.Stats.AffectHealth(-50f);
            paladin.Stats.AffectStamina(-50f);
            // The cast to Disease lets the test read IsReceding afterwards, which is how the cure
            // is observed.
            var cold = (Disease)paladin.StatusEffectMngr.AddStatusEffect("Cold");

            Assert.True(lay.TryActivate());

            Assert.Equal(LayOnHandsSkill.SanctifiedCooldown, lay.Cooldown);
            // Sanctified Hands heals a share of the missing 50 rather than a flat amount. For
            // example, with a share of 0.4, health goes from 50 to 50 + 20 = 70.
            Assert.Equal(50f + 50f * LayOnHandsSkill.HealMissingHealthPct, paladin.Stats.CurrentHealth, 3);
            Assert.Equal(50f + 50f * LayOnHandsSkill.HealMissingStaminaPct, paladin.Stats.CurrentStamina, 3);
            Assert.True(cold.IsReceding);
        }

        [Fact]
        public void Vow_of_Emnity_marks_the_nearest_foe_with_Compel_Duel()
        {
            Character paladin = Make("Vower", Vector3.zero);
            // The near foe is 4 m ahead and the far foe 8 m behind, so only distance decides which
            // one is marked.
            Character near = Make("NearFoe", Vector3.forward * 4f, Character.Factions.Bandits);
            Character far = Make("FarFoe", Vector3.back * 8f, Character.Factions.Bandits);
            Skill vow = Learn(paladin, VowOfEmnitySkill.VowOfEmnityID);

            Assert.True(vow.TryActivate());

            StatusEffect mark = near.StatusEffectMngr.GetStatusEffectOfName(CompelDuelStatusEffect.Identifier);
            Assert.NotNull(mark);
            Assert.Equal(CompelDuelStatusEffect.Lifespan, mark.RemainingLifespan);
            Assert.False(far.StatusEffectMngr.HasStatusEffect(CompelDuelStatusEffect.Identifier));
            // The marked foe's lightning resistance is lowered.
            near.ReceiveHit(null, new DamageList(DamageType.Types.Electric, 50f), Vector3.forward, near.CenterPosition, 180f, 0f, paladin, 0f);
            // The marked foe takes Electric damage scaled by one minus the resistance percent. For
            // example, with a resistance of -20 it takes 50 × 1.2 = 60 and drops to 40.
            Assert.Equal(100f - 50f * (1f - CompelDuelStatusEffect.LightningResistance * 0.01f), near.Stats.CurrentHealth, 3);
        }

        // Divine Sense summons the game's soul item (8000000) up to 20 m around its caster, only
        // when a soul spot (the scene's own) lies within 20 m; its buff applies either way.
        [Fact]
        public void Divine_Sense_buffs_its_caster_and_summons_the_soul_item_only_near_a_soul_spot()
        {
            Character far = Make("Seer", Vector3.zero);
            Vector3 spot = Object.FindObjectOfType<SoulSpot>().transform.position;
            // Make adds Here to the offset, so subtracting Here places this character 19 m from
            // the scene's soul spot, just inside 20 m.
            Character near = Make("Finder", spot + Vector3.right * 19f - Here);
            // The lambda searches the scene again on every call. Comparing each result against the
            // before snapshot counts only souls that the skill spawns.
            Func<Item[]> souls = () => Object.FindObjectsOfType<Item>().Where(i => i.ItemID == 8000000).ToArray();
            Item[] before = souls();

            Assert.True(Learn(far, DivineSenseSkill.DivineSenseID).TryActivate());
            Assert.Empty(souls().Except(before));
            StatusEffect buff = far.StatusEffectMngr.GetStatusEffectOfName(DivineSenseStatusEffect.Identifier);
            Assert.NotNull(buff);
            Assert.Equal(DivineSenseStatusEffect.Lifespan, buff.RemainingLifespan);
            far.ReceiveHit(null, new DamageList(DamageType.Types.Ethereal, 100f), Vector3.forward, far.CenterPosition, 180f, 0f, null, 0f);
            // 100 Ethereal damage against a resistance of r percent removes 100 − r from full
            // health, so the health left equals r. For example, a resistance of 30 leaves 30.
            Assert.Equal(DivineSenseStatusEffect.EtherealResistance, far.Stats.CurrentHealth, 3);

            Assert.True(Learn(near, DivineSenseSkill.DivineSenseID).TryActivate());
            Item soul = Assert.Single(souls().Except(before));
            // The extra 0.01 allows for floating-point error on a soul placed right at the 20 m
            // limit.
            Assert.InRange(Vector3.Distance(soul.transform.position, near.transform.position), 0f, 20.01f);
            Assert.True(near.StatusEffectMngr.HasStatusEffect(DivineSenseStatusEffect.Identifier));
            // The spawned soul is destroyed here because Dispose removes only characters.
            Object.Destroy(soul.gameObject);
        }

        [Fact]
        public void Protection_from_Evil_and_Good_lowers_decay_and_lightning_damage_taken_once_learned()
        {
            Character paladin = Make("Warded", Vector3.zero);
            Learn(paladin, ProtectionFromEvilAndGoodPassive.ProtectionFromEvilAndGoodID);

            var hit = new DamageList(DamageType.Types.Decay, 20f);
            hit.Add(new DamageType(DamageType.Types.Electric, 20f));
            paladin.ReceiveHit(null, hit, Vector3.forward, paladin.CenterPosition, 180f, 0f, null, 0f);

            // Each 20-point hit, Decay and Electric alike, is cut by 5%, so 100 − 2 × 19 = 62.
            Assert.Equal(100f - 2f * 20f * 0.95f, paladin.Stats.CurrentHealth, 3);
        }

        [Fact]
        public void Aura_of_Protection_pulses_its_buff_onto_allies_in_range_while_they_stay_there()
        {
            Character paladin = Make("Carrier", Vector3.zero);
            Character ally = Make("Sheltered", Vector3.right * 3f);
            Character foe = Make("Outsider", Vector3.left * 3f, Character.Factions.Bandits);
            Learn(paladin, AuraOfProtectionPassive.AuraOfProtectionID);

            // Ticking one and a half pulse intervals makes sure at least one pulse has landed,
            // wherever the pulse timer starts.
            Engine.Tick(AuraOfProtectionPassive.PulseInterval * 1.5f);

            Assert.True(paladin.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.CarrierIdentifier));
            Assert.True(paladin.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.BuffIdentifier));
            Assert.True(ally.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.BuffIdentifier));
            // The foe stands 3 m away, the same distance as the ally, so only its faction keeps
            // the buff off it.
            Assert.False(foe.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.BuffIdentifier));

            // Out of the aura the buff runs out after its lifespan; the carrier keeps it.
            ally.Teleport(Here + Vector3.right * (AuraOfProtectionPassive.AuraRadius + 5f), Quaternion.identity);
            // Waiting the buff's full lifespan plus half a second lets the buff from the last
            // pulse before the teleport run out.
            Engine.Tick(AuraOfProtectionPassive.BuffLifespan + 0.5f);
            Assert.False(ally.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.BuffIdentifier));
            Assert.True(paladin.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.BuffIdentifier));
            // Each pulse's blast is gone once it has hit: none piles up.
            Assert.DoesNotContain(Object.FindObjectsOfType<Blast>(), b => b.ownerCharacter == paladin);
        }

        // AuraOfProtectionCarrierRefresh: the local player who lost the Source gets it back, however
        // many of this machine's NPCs update before them.
        [Fact]
        public void A_player_who_lost_the_Aura_of_Protection_Source_gets_it_back_with_the_scenes_NPCs_about()
        {
            // The real player is used, not a Make character, so the finally block must take the
            // skill and both statuses back off it by hand.
            Character player = game.Player;
            Skill aura = Learn(player, AuraOfProtectionPassive.AuraOfProtectionID);
            try
            {
                // One second lets the passive put the Source carrier status on the player before
                // the test strips it.
                Engine.Tick(1f);
                player.StatusEffectMngr.RemoveStatusWithIdentifierName(AuraOfProtectionStatusEffect.CarrierIdentifier);
                Assert.False(player.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.CarrierIdentifier));

                // A 4.5-second wait gives the refresh time to notice the missing carrier and apply
                // it again.
                Engine.Tick(4.5f);
                Assert.True(player.StatusEffectMngr.HasStatusEffect(AuraOfProtectionStatusEffect.CarrierIdentifier));
            }
            finally
            {
                player.Inventory.SkillKnowledge.RemoveItem(aura);
                player.StatusEffectMngr.RemoveStatusWithIdentifierName(AuraOfProtectionStatusEffect.CarrierIdentifier);
                player.StatusEffectMngr.RemoveStatusWithIdentifierName(AuraOfProtectionStatusEffect.BuffIdentifier);
                // One more frame lets the removals take effect before the next test runs.
                Engine.Frame();
            }
        }

        [Fact]
        public void Sacred_Weapon_shares_a_parried_infusion_with_armed_allies_only_once_learned()
        {
            Character paladin = Make("Parrier", Vector3.zero);
            // The ally stands one metre inside the sharing radius.
            Character ally = Make("Armed", Vector3.right * (SacredWeaponInfusion.Radius - 1f));
            EquipMace(paladin);
            EquipMace(ally);
            // The game's Mace Infusion: a parry that absorbs an element imbues the main hand.
            var parry = (CounterAbsorbSkill)Learn(paladin, SacredWeaponAbsorb.Absorbers[0].SkillID);
            // The same fire hit is reused for every parry that should absorb an element.
            object[] fireHit = { new DamageList(DamageType.Types.Fire, 10f) };

            Assert.True(parry.CounterSuccess(fireHit));
            // Half a second of ticking lets the imbue reach the weapon before it is checked.
            Engine.Tick(0.5f);
            Assert.True(paladin.CurrentWeapon.Imbued);
            // Before Sacred Weapon is learned, the paladin's imbue stays with the paladin alone.
            Assert.False(ally.CurrentWeapon.Imbued);

            Learn(paladin, SacredWeaponSkill.SacredWeaponID);
            // Parrying a plain physical hit absorbs nothing, so the imbue already held is not shared.
            int seen = game.Log.Length;
            Assert.True(parry.CounterSuccess(new object[] { new DamageList(DamageType.Types.Physical, 10f) }));
            Engine.Tick(0.5f);
            Assert.Contains("the hit carried no element this skill absorbs", game.Log.Substring(seen));
            Assert.False(ally.CurrentWeapon.Imbued);

            Assert.True(parry.CounterSuccess(fireHit));
            Engine.Tick(0.5f);
            Assert.Equal(paladin.CurrentWeapon.FirstImbue.ImbuedEffectPrefab.PresetID, ally.CurrentWeapon.FirstImbue.ImbuedEffectPrefab.PresetID);
            // A range of 58 to 60 allows for the time ticked after a shared imbue that lasts up to
            // 60 seconds.
            Assert.InRange(ally.CurrentWeapon.FirstImbue.RemainingLifespan, 58f, 60f);

            // The game's Shield Infusion imbues the shield, and the ally's shield takes it.
            paladin.Inventory.ReceiveItemReward(ShieldID, 1, true);
            ally.Inventory.ReceiveItemReward(ShieldID, 1, true);
            // The second absorber is the shield one, used once both characters hold a shield in
            // the left hand.
            var shieldParry = (CounterAbsorbSkill)Learn(paladin, SacredWeaponAbsorb.Absorbers[1].SkillID);
            Assert.True(shieldParry.CounterSuccess(fireHit));
            Engine.Tick(0.5f);
            Assert.Equal(paladin.LeftHandWeapon.FirstImbue.ImbuedEffectPrefab.PresetID, ally.LeftHandWeapon.FirstImbue.ImbuedEffectPrefab.PresetID);
        }

        /// <summary>
        /// Each performer gets two catalysts, and the count is checked first, so an empty inventory
        /// later proves that every catalyst, not just one, was used up.
        /// </summary>
        private Character Performer(string name)
        {
            Character c = Make(name, Vector3.zero);
            int catalyst = RitesOfAscensionRequirements.RequiredWeaponID;
            c.Inventory.ReceiveItemReward(catalyst, 2, true);
            Assert.Equal(2, c.Inventory.GetOwnedItems(catalyst).Count);
            return c;
        }

        [Fact]
        public void The_rite_runs_its_steps_then_consumes_every_catalyst_and_brands_the_performer()
        {
            Character performer = Performer("Ascendant");
            var completed = new List<Character>();
            // The delegate is kept in a variable so the same instance can be detached in finally;
            // a handler left on the static event would keep reacting to other tests' rites.
            Action<Character> onDone = completed.Add;
            RitesOfAscensionRitual.Completed += onDone;
            try
            {
                RitesOfAscensionRitual.Perform(performer);
                // Stopping half a second before the total duration shows the rite does not finish
                // early; the next second carries it past the end.
                Engine.Tick(RitesOfAscensionRitual.TotalDuration - 0.5f);
                Assert.Empty(completed);
                Engine.Tick(1f);

                Assert.Equal(new[] { performer }, completed);
                Assert.Empty(performer.Inventory.GetOwnedItems(RitesOfAscensionRequirements.RequiredWeaponID));
                Assert.True(AscendantsMarkPassive.IsMarked(performer));
                // The expected maximum is the base 100 plus MaxHealthPenalty as it stands, so the
                // constant carries its own sign.
                Assert.Equal(100f + AscendantsMarkPassive.MaxHealthPenalty, performer.Stats.MaxHealth);
            }
            finally
            {
                RitesOfAscensionRitual.Completed -= onDone;
            }
        }

        [Fact]
        public void A_performer_who_falls_mid_rite_completes_nothing()
        {
            Character performer = Performer("Fallen");
            var completed = new List<Character>();
            Action<Character> onDone = completed.Add;
            RitesOfAscensionRitual.Completed += onDone;
            try
            {
                RitesOfAscensionRitual.Perform(performer);
                // The clock moves past the first step before the performer is killed, so the rite
                // is cut off mid-run.
                Engine.Tick(RitesOfAscensionRitual.Steps[0].Duration + 0.5f);
                performer.ReceiveDamage(1000f, Vector3.forward, true);
                // A further full duration is ticked, so the rite would have had time to finish had
                // the fall not stopped it.
                Engine.Tick(RitesOfAscensionRitual.TotalDuration);

                Assert.Empty(completed);
                // Both catalysts are still owned, so nothing was consumed by the failed rite.
                Assert.Equal(2, performer.Inventory.GetOwnedItems(RitesOfAscensionRequirements.RequiredWeaponID).Count);
                Assert.False(AscendantsMarkPassive.IsMarked(performer));
            }
            finally
            {
                RitesOfAscensionRitual.Completed -= onDone;
            }
        }
    }
}
