/*
 * Checks the plug-in's cleric skills and passives inside the one game that the shared Booted
 * fixture boots for the "game" collection. Each test builds its own characters at its own x
 * position, teaches skills as a trainer's reward would, then moves the game on with Engine.Frame
 * or Engine.Tick. It then asserts on vitals, status effects and console output. Log checks read
 * only the text written after a saved length, so lines from earlier tests cannot match. Every test
 * removes its characters in a finally block, so none is left in the shared scene for the tests
 * after it, even when an assertion fails.
 */
using System.Linq;
using Champions_of_Elatt.Cleric;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    [Collection("game")]
    public class ClericTests
    {
        /// <summary>
        /// Used only for its captured console log; characters and time steps go through static game
        /// calls.
        /// </summary>
        private readonly Booted game;

        public ClericTests(Booted game)
        {
            this.game = game;
        }

        // A character of the player's side away from everyone else, with 100 mana.
        private static Character Make(string name, Vector3 pos, bool player = true)
        {
            Character c = Character.Create(name, pos, player, Character.Factions.Player);
            c.Stats.SetManaPoint(5);
            c.Stats.GetStat("StaminaRegen").BaseValue = 0f; // only the plug-in's own changes move the vitals
            c.Stats.GetStat("StaminaRegen").Update();
            return c;
        }

        [Fact]
        public void Shield_of_Faith_is_refused_without_a_boon_or_a_drawn_weapon_and_grants_the_guard_of_the_last_boon()
        {
            Character caster = Make("SoF Caster", new Vector3(1000f, 0f, 0f));
            Character ally = Make("SoF Ally", new Vector3(1002f, 0f, 0f), player: false);
            Character cool = Make("SoF Cool Ally", new Vector3(998f, 0f, 0f));
            // The foe stands 1.5 m from the caster, inside the 2 m reach that the block message
            // later reports; the two allies stand 2 m off on either side.
            Character foe = Character.Create("SoF Foe", new Vector3(1000f, 0f, 1.5f), false, Character.Factions.Bandits);
            try
            {
                // Cool is put straight on this ally, so its own last boon is Cool, which is why it
                // ends up with Frostguard rather than the caster's Flameguard.
                cool.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Cool"), null);
                Skill shield = Learn(caster, ShieldOfFaithSkill.ShieldOfFaithID);
                Engine.Tick(2.1f); // past the notice's 2 s real-time cooldown
                caster.Sheathed = false; // the weapon drawn, as the cast needs

                // The log length is saved so the substring below holds only what this refused cast
                // wrote.
                int seen = game.Log.Length;
                Assert.False(shield.TryActivate());
                Assert.Contains(ShieldOfFaithRequirements.NoBoonMessage, game.Log.Substring(seen));
                // A refused cast spends nothing, so mana stays at the full 100.
                Assert.Equal(100f, caster.Stats.CurrentMana);

                // The game's boon skills: each cast puts its boon on the caster.
                Skill warm = Learn(caster, SharedGuidanceTrigger.Find("Warm").RequiresSkillID);
                // A boon's trigger names the skill whose cast gives it, so learning that skill ID
                // teaches the cast that puts Warm on the caster.
                Assert.True(warm.TryActivate());
                Engine.Tick(0.5f); // LastBoonWatch notes the boon
                Assert.Equal("Warm", LastBoonWatch.For(caster));
                // Cool cast after Warm replaces it, because the watch keeps only the latest boon's
                // name.
                Assert.True(Learn(caster, SharedGuidanceTrigger.Find("Cool").RequiresSkillID).TryActivate());
                Engine.Tick(1.5f);
                Assert.Equal("Cool", LastBoonWatch.For(caster));
                // Warm received again, still held, is the last boon once more.
                seen = game.Log.Length;
                Assert.True(warm.TryActivate());
                Engine.Tick(0.5f);
                Assert.Contains("[LastBoon] SoF Caster received 'Warm'", game.Log.Substring(seen));

                // Sheathed again, the weapon must be drawn first.
                caster.Sheathed = true;
                // The drawn weapon is required even with a boon held: while sheathed, the cast is
                // refused and mana stays at 100.
                Assert.False(shield.TryActivate());
                Assert.Equal(100f, caster.Stats.CurrentMana);
                caster.Sheathed = false;
                Assert.True(shield.TryActivate());
                Engine.Tick(1f); // the allies' grant follows after AllyGrantDelay
                // From the 100 checked after the sheathed refusal down to 90: the one Shield of
                // Faith cast costs 10 mana.
                Assert.Equal(90f, caster.Stats.CurrentMana);
                Assert.True(caster.StatusEffectMngr.HasStatusEffect("Flameguard"));
                // The caster holds Flameguard, the guard of its last boon Warm, and not the effect
                // named by BuffIdentifier.
                Assert.False(caster.StatusEffectMngr.HasStatusEffect(ShieldOfFaithStatusEffect.BuffIdentifier));
                // An ally in range without a boon of their own takes the caster's guard.
                Assert.True(ally.StatusEffectMngr.HasStatusEffect("Flameguard"));
                // One whose own last boon earns a guard takes that one instead.
                Assert.True(cool.StatusEffectMngr.HasStatusEffect("Frostguard"));
                Assert.False(cool.StatusEffectMngr.HasStatusEffect("Flameguard"));

                // The caster wears the guard's aura, and blocking a foe's sword swing bursts
                // Burning build-up onto him.
                bool Aura() => caster.GetComponentsInChildren<Transform>().Any(t => t.name.StartsWith("Flameguard_Layer"));
                Assert.True(Aura());
                caster.Blocking = true;
                foe.Inventory.ReceiveItemReward(2000010, 1, true); // the game's iron sword
                Weapon sword = foe.CurrentWeapon;
                seen = game.Log.Length;
                // The foe's sword hit lands on the caster's centre while the caster blocks, so the
                // guard's burst fires.
                caster.ReceiveHit(sword, sword.Damage, Vector3.back, caster.CenterPosition, 0f, 0f, foe, sword.Impact);
                // One enemy is caught, the foe 1.5 m away, and it takes +33 Burning build-up.
                Assert.Contains("SoF Caster blocked with Flameguard - caught 1 enemy(ies) within 2m for +33 Burning.", game.Log.Substring(seen));

                // Once the guard is over, so is its aura.
                Engine.Tick(ShieldVariants.Find("Flameguard").Lifespan);
                Assert.False(caster.StatusEffectMngr.HasStatusEffect("Flameguard"));
                Assert.False(Aura());
            }
            finally
            {
                // Cleanup runs in finally, so these characters leave the shared scene even when an
                // assertion fails.
                Gone(caster, ally, cool, foe);
            }
        }

        [Fact]
        public void A_mana_spending_cast_pulses_each_known_mana_passive_onto_the_caster_and_allies_stacking_up()
        {
            Character caster = Make("Mana Caster", new Vector3(1100f, 0f, 0f));
            // The ally stands 5 m off and the foe 3 m off, between them, so range alone would not
            // keep the foe out of the pulse.
            Character ally = Make("Mana Ally", new Vector3(1105f, 0f, 0f), player: false);
            Character foe = Character.Create("Mana Foe", new Vector3(1103f, 0f, 0f), false, Character.Factions.Bandits);
            try
            {
                Learn(caster, BlessedConduitPassive.ID);
                Learn(caster, AuraOfVitalityPassive.ID);
                Learn(caster, DivineMomentumPassive.ID);
                Skill bless = Learn(caster, BlessedSkill.BlessedID);
                Skill preserve = Learn(caster, PreserveLifeSkill.PreserveLifeID);
                Engine.Frame();
                // The ally is left at 50 health so the regeneration measured below has room to
                // show.
                ally.Stats.AffectHealth(-50f);

                Assert.True(bless.TryActivate());
                Engine.Frame();
                foreach (Character c in new[] { caster, ally })
                {
                    Assert.True(c.StatusEffectMngr.HasStatusEffect(ManaPassiveEffects.BlessedConduit));
                    Assert.True(c.StatusEffectMngr.HasStatusEffect("Aura of Vitality 1"));
                    Assert.True(c.StatusEffectMngr.HasStatusEffect("Divine Haste 1"));
                }
                Assert.Empty(foe.StatusEffectMngr.Statuses);
                // Blessed Conduit's 0.2 and one stack of Aura of Vitality's 0.1 health per second.
                float before = ally.Stats.CurrentHealth;
                Engine.Tick(1f);
                // 0.2 + 0.1 = 0.3 health gained over one second, compared to three decimal places.
                Assert.Equal(0.3f, ally.Stats.CurrentHealth - before, 3);

                // The next spell raises the stacking passives by one, the lower stack taken off.
                Assert.True(preserve.TryActivate());
                Engine.Frame();
                // The stack level is part of the effect's name, so stack 2 is a different effect
                // from stack 1.
                Assert.True(ally.StatusEffectMngr.HasStatusEffect("Aura of Vitality 2"));
                Assert.False(ally.StatusEffectMngr.HasStatusEffect("Aura of Vitality 1"));
                Assert.True(caster.StatusEffectMngr.HasStatusEffect("Divine Haste 2"));
                Assert.False(caster.StatusEffectMngr.HasStatusEffect("Divine Haste 1"));
            }
            finally
            {
                Gone(caster, ally, foe);
            }
        }

        [Fact]
        public void Mana_passive_stacks_stop_at_their_cap_and_a_drop_under_a_spell_cost_pulses_nothing()
        {
            Character caster = Make("Stack Caster", new Vector3(1150f, 0f, 0f));
            try
            {
                Learn(caster, AuraOfVitalityPassive.ID);
                Engine.Frame();

                // Only half the minimum spell cost is drained, so the drop is too small to count
                // as a spell and pulses no passive.
                caster.Stats.AffectMana(-ManaPassiveRegen.MinSpellCost / 2f); // a burn, not a spell
                Engine.Frame();
                Assert.Empty(caster.StatusEffectMngr.Statuses);

                // The loop drains 5 mana MaxStacks + 1 times, one pulse more than the cap; with a
                // cap of 3, for instance, four drains must still leave stack 3.
                for (int i = 0; i <= ManaPassiveConfig.AuraOfVitality_MaxStacks; i++)
                {
                    caster.Stats.AffectMana(-5f);
                    Engine.Frame();
                }
                // Single shows that each lower stack was taken off as the next one came and that
                // nothing else was added.
                StatusEffect held = Assert.Single(caster.StatusEffectMngr.Statuses);
                // The one effect left must carry the cap's stack name, not a level above it.
                Assert.Equal(ManaPassiveEffects.StackName(ManaPassiveEffects.AuraOfVitality, ManaPassiveConfig.AuraOfVitality_MaxStacks), held.IdentifierName);
            }
            finally
            {
                Gone(caster);
            }
        }

        [Fact]
        public void Preserve_Life_with_no_ally_near_heals_the_caster_its_share_of_what_is_missing()
        {
            Character caster = Make("Preserve Caster", new Vector3(1200f, 0f, 0f));
            try
            {
                Skill preserve = Learn(caster, PreserveLifeSkill.PreserveLifeID);
                // Health and stamina both drop from 100 to 60, leaving 40 of each missing.
                caster.Stats.AffectHealth(-40f);
                caster.Stats.AffectStamina(-40f);

                Assert.True(preserve.TryActivate());
                // The self-heal lands after SelfHealVFXDelay; the extra 0.1 s makes sure it has
                // landed.
                Engine.Tick(PreserveLifeSkill.SelfHealVFXDelay + 0.1f);

                // With a share of 0.5, for instance, health would read 60 + 40 × 0.5 = 80.
                Assert.Equal(60f + 40f * PreserveLifeSkill.HealMissingHealthPct, caster.Stats.CurrentHealth, 3);
                Assert.Equal(60f + 40f * PreserveLifeSkill.HealMissingStaminaPct, caster.Stats.CurrentStamina, 1);
                // The cast costs 20 mana: 100 down to 80.
                Assert.Equal(80f, caster.Stats.CurrentMana);
            }
            finally
            {
                Gone(caster);
            }
        }

        [Fact]
        public void Preserve_Life_sends_its_four_motes_to_an_injured_ally_instead_of_the_caster()
        {
            Character caster = Make("Mote Caster", new Vector3(1250f, 0f, 0f));
            Character ally = Make("Mote Ally", new Vector3(1253f, 0f, 0f), player: false);
            // The injured foe stands √(5² + 3²) ≈ 5.8 m from the caster, the ally 3 m.
            Character foe = Character.Create("Mote Foe", new Vector3(1255f, 0f, 3f), false, Character.Factions.Bandits);
            try
            {
                ally.Stats.AffectHealth(-50f);
                foe.Stats.AffectHealth(-50f);
                caster.Stats.AffectHealth(-40f);
                Skill preserve = Learn(caster, PreserveLifeSkill.PreserveLifeID);

                Assert.True(preserve.TryActivate());
                // Counted right after the cast: four projectiles owned by the caster that carry
                // PreserveLifeProjectile.
                Assert.Equal(4, Object.FindObjectsOfType<Projectile>().Count(p => p.OwnerCharacter == caster && p.GetComponent<PreserveLifeProjectile>() != null));
                Engine.Tick(2f);

                // Each mote heals its share of what is still missing.
                Assert.Equal(100f - 50f * Mathf.Pow(1f - PreserveLifeSkill.HealMissingHealthPct, 4), ally.Stats.CurrentHealth, 3);
                Assert.Equal(50f, foe.Stats.CurrentHealth);
                // The caster's own missing 40 stays missing once the motes go to the ally.
                Assert.Equal(60f, caster.Stats.CurrentHealth);
            }
            finally
            {
                Gone(caster, ally, foe);
            }
        }

        [Fact]
        public void Revitalize_raises_a_fallen_ally_clears_most_of_their_burnt_health_and_buffs_living_allies_only()
        {
            Character caster = Make("Revit Caster", new Vector3(1300f, 0f, 0f));
            Character fallen = Make("Revit Fallen", new Vector3(1310f, 0f, 0f), player: false);
            Character foe = Character.Create("Revit Foe", new Vector3(1290f, 0f, 0f), false, Character.Factions.Bandits);
            Character ally = Make("Revit Ally", new Vector3(1303f, 0f, 0f), player: false);
            // The fallen ally and the dead foe lie 10 m out on either side; the living ally and
            // living foe stand 3 m out.
            Character livingFoe = Character.Create("Revit Living Foe", new Vector3(1297f, 0f, 0f), false, Character.Factions.Bandits);
            try
            {
                // The foe dies first, so the revive must tell a dead ally from a dead foe; it is
                // checked as still dead afterwards.
                foe.ReceiveDamage(1000f, Vector3.zero, true);
                Skill revitalize = Learn(caster, RevitalizeSkill.RevitalizeID);
                // The ally has 40 burnt health before death, so the share the revive clears can be
                // measured.
                fallen.Stats.AffectBurnt(0, 40f);
                fallen.ReceiveDamage(1000f, Vector3.zero, true);
                Assert.True(fallen.IsDead);

                Assert.True(revitalize.TryActivate());
                Engine.Tick(0.5f);
                Assert.True(fallen.IsDead); // not before the hit delay
                // 0.5 + HitDelay seconds have now passed since the cast.
                Engine.Tick(RevitalizeSkill.HitDelay);

                Assert.True(fallen.Alive);
                // With a cleared share of 0.75, for instance, 40 × 0.25 = 10 burnt health would
                // remain.
                Assert.Equal(40f * (1f - RevitalizeSkill.ReviveBurntHealthCleared), fallen.Stats.BurntHealth, 3);
                // Health comes back as a share of the active maximum, stamina as a share of 100.
                Assert.Equal(fallen.Stats.ActiveMaxHealth * RevitalizeSkill.ReviveHealthPercent, fallen.Stats.CurrentHealth, 3);
                Assert.Equal(100f * RevitalizeSkill.ReviveStaminaPercent, fallen.Stats.CurrentStamina, 3);
                Assert.True(foe.IsDead);
                // The delivery blast buffs the living allies in reach, never a foe.
                Assert.True(ally.StatusEffectMngr.HasStatusEffect("Revitalize"));
                // The living foe stands 3 m away, the same as the ally, so only its side keeps it
                // from the buff.
                Assert.False(livingFoe.StatusEffectMngr.HasStatusEffect("Revitalize"));
            }
            finally
            {
                Gone(caster, fallen, foe, ally, livingFoe);
            }
        }

        [Fact]
        public void Bless_primes_Shared_Guidance_and_the_next_boon_on_the_caster_is_mirrored_to_an_ally()
        {
            Character caster = Make("Guide Caster", new Vector3(1400f, 0f, 0f));
            Character ally = Make("Guide Ally", new Vector3(1403f, 0f, 0f), player: false);
            try
            {
                Skill bless = Learn(caster, BlessedSkill.BlessedID);
                Assert.True(bless.TryActivate());
                // Bless costs 5 mana, 100 down to 95, and puts the Shared Guidance primer on the
                // caster.
                Assert.Equal(95f, caster.Stats.CurrentMana);
                Assert.True(caster.StatusEffectMngr.HasStatusEffect(SharedGuidanceStatusEffect.Identifier));
                Engine.Frame(); // the driver records what the caster already holds

                // Warm from a potion or an item: no cast of its skill, so nothing is shared.
                caster.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Warm"), null);
                Engine.Frame();
                Assert.False(ally.StatusEffectMngr.HasStatusEffect("Warm"));
                // The primer stays, because it is not spent on a boon it did not share.
                Assert.True(caster.StatusEffectMngr.HasStatusEffect(SharedGuidanceStatusEffect.Identifier));

                // Force Bubble is also put straight on the caster, yet it is mirrored where Warm
                // was not.
                caster.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Force Bubble"), null);
                Engine.Frame();

                Assert.True(ally.StatusEffectMngr.HasStatusEffect("Force Bubble"));
                // The primer is spent by the boon it carried.
                Assert.False(caster.StatusEffectMngr.HasStatusEffect(SharedGuidanceStatusEffect.Identifier));
            }
            finally
            {
                Gone(caster, ally);
            }
        }

        [Fact]
        public void Spirit_Guardians_strike_a_foe_in_reach_once_a_second_until_the_ring_ends()
        {
            Character caster = Make("Guardians Caster", new Vector3(1500f, 0f, 0f));
            // The foe and the ally each stand 2.5 m from the caster, on opposite sides.
            Character foe = Character.Create("Guardians Foe", new Vector3(1502.5f, 0f, 0f), false, Character.Factions.Bandits);
            Character ally = Make("Guardians Ally", new Vector3(1497.5f, 0f, 0f), player: false);
            try
            {
                Skill guardians = Learn(caster, SpiritGuardiansSkill.SpiritGuardiansID);
                Assert.True(guardians.TryActivate());
                Assert.True(caster.StatusEffectMngr.HasStatusEffect(SpiritGuardiansStatusEffect.BuffIdentifier));

                Engine.Tick(0.5f);
                // The first strike lands within half a second of the cast.
                Assert.Equal(100f - SpiritGuardiansSkill.Damage, foe.Stats.CurrentHealth);
                Engine.Tick(SpiritGuardiansSkill.HitCooldownPerEnemy);
                // One HitCooldownPerEnemy later the same foe is struck again, so it has taken two
                // hits of Damage.
                Assert.Equal(100f - 2 * SpiritGuardiansSkill.Damage, foe.Stats.CurrentHealth);
                Assert.Equal(100f, ally.Stats.CurrentHealth);

                // Past the ring's duration nothing strikes any more.
                foe.Teleport(new Vector3(1600f, 0f, 0f), Quaternion.identity);
                Engine.Tick(SpiritGuardiansSkill.Duration);
                foe.Teleport(new Vector3(1502.5f, 0f, 0f), Quaternion.identity);
                Engine.Tick(1.5f);
                // After 1.5 s back in reach, only the first two hits show, because the ring is
                // over.
                Assert.Equal(100f - 2 * SpiritGuardiansSkill.Damage, foe.Stats.CurrentHealth);
            }
            finally
            {
                Gone(caster, foe, ally);
            }
        }

        [Fact]
        public void Sanctuary_lowers_both_detectabilities_by_its_share_while_known()
        {
            Character c = Make("Sanctuary Knower", new Vector3(1700f, 0f, 0f));
            try
            {
                // Both base values are set to 100 so the reduction reads straight off as a
                // percentage.
                c.Stats.GetStat("Detectability").BaseValue = 100f;
                c.Stats.GetStat("VisualDetectability").BaseValue = 100f;
                Learn(c, SanctuarySkill.SanctuaryID);
                Engine.Frame();
                // 100 lowered by 15 % gives 85.
                Assert.Equal(85f, c.Stats.GetStat("Detectability").CurrentValue, 3);
                Assert.Equal(85f, c.Stats.GetStat("VisualDetectability").CurrentValue, 3);
            }
            finally
            {
                Gone(c);
            }
        }
}
}
