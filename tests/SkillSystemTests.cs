/*
 * Exercises the cleric and paladin skills inside the shared booted game. Each test builds its
 * characters at its own X offset, drives the game clock with Engine.Tick and Engine.Frame, and
 * then checks mana, health, stability, status lifespans and summons. Make records every character
 * it creates in the made list, and tests also add each summon they read, so Dispose can hand them
 * all to Gone after the test. SummonsOf turns the summon manager's per-owner UID set into live
 * characters. Shoot and Ward build the projectiles and shield effects that the guard tests block.
 */
using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.World;

namespace Tests
{
    /// <summary>
    /// Joins the xUnit "game" collection, so these tests run one at a time with the other classes
    /// in it and receive the shared Booted fixture.
    /// </summary>
    [Collection("game")]
    public class SkillSystemTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list only holds what the current test
        /// created.
        /// </summary>
        private readonly List<Character> made = new List<Character>();

        /// <summary>
        /// The fixture is taken but not kept; the tests reach the game through the static World
        /// helpers instead.
        /// </summary>
        public SkillSystemTests(Booted game)
        {
        }

        public void Dispose()
        {
            // Runs after every test, pass or fail, so characters and summons do not linger near
            // later tests.
            Gone(made.ToArray());
        }

        // A character facing +Z with 100 mana, far from every other test's characters.
        private Character Make(string name, Vector3 pos, Character.Factions faction = Character.Factions.Player)
        {
            Character c = Character.Create(name, pos, false, faction);
            // The base value is raised first and the stats recomputed, so FullMana refills up to
            // the new maximum of 100.
            c.Stats.GetStat("MaxMana").BaseValue = 100f;
            c.Stats.UpdateStats();
            c.Stats.FullMana();
            made.Add(c);
            return c;
        }

        private static Character[] SummonsOf(Character owner)
        {
            // An owner with no set gives an empty array; UIDs the character manager no longer
            // resolves, such as destroyed summons, are dropped.
            return SpiritualWeaponManager.Summons.TryGetValue(owner.UID, out HashSet<string> set)
                ? set.Select(uid => CharacterManager.Instance.GetCharacter(uid)).Where(c => c != null).ToArray()
                : new Character[0];
        }

        [Fact]
        public void Spiritual_Weapon_summons_the_pack_skeleton_ahead_which_follows_its_caster_and_expires_after_its_lifespan()
        {
            var at = new Vector3(7000f, 0f, 0f);
            Character cleric = Make("Spirit Caller", at);
            Skill skill = Learn(cleric, SpiritualWeaponSkill.SpiritualWeaponID);

            Assert.True(skill.TryActivate());
            // Casting costs 15 mana: 100 becomes 85.
            Assert.Equal(85f, cleric.Stats.CurrentMana);
            Assert.True(cleric.StatusEffectMngr.HasStatusEffect(SpiritualWeaponStatusEffect.BuffIdentifier));
            Assert.Empty(SummonsOf(cleric)); // not before the summon delay
            Engine.Tick(SpiritualWeaponSummonEffect.SummonDelay + 0.1f);

            // Added to made so the summon is removed even if a later assertion fails before it
            // expires.
            Character summon = Assert.Single(SummonsOf(cleric));
            made.Add(summon);
            // The pack's skeleton template: its name, side and spear.
            Assert.Equal("Spiritual Weapon", summon.Name);
            Assert.Equal(Character.Factions.Player, summon.Faction);
            Assert.Equal(-1953, summon.CurrentWeapon.ItemID);
            // Make leaves the cleric facing +Z, so "ahead" is Vector3.forward times SpawnDistance
            // from the cast point.
            Assert.Equal(at + Vector3.forward * SpiritualWeaponSummonEffect.SpawnDistance, summon.transform.position);
            Assert.Same(cleric.transform, summon.GetComponentInChildren<AISWander>().FollowTransform);

            // Left behind past the teleport distance, it is brought back beside its caster.
            cleric.Teleport(at + Vector3.right * (SpiritualWeaponManager.TeleportDistance + 10f), Quaternion.identity);
            // One second is enough for the manager's check to notice the distance and move the
            // summon 0.3 ahead of the caster.
            Engine.Tick(1.1f);
            Assert.Equal(cleric.transform.position + Vector3.forward * 0.3f, summon.transform.position);

            // Timeline: the summon appears at SummonDelay, and 0.1 + 1.1 + (Lifespan - 1.5) =
            // Lifespan - 0.3 seconds later it must still exist. After one more second (Lifespan +
            // 0.7) it must be gone. Unity's == reports a destroyed object as null.
            Engine.Tick(SpiritualWeaponManager.Lifespan - 1.5f);
            Assert.True(summon != null);
            Engine.Tick(1f);
            Assert.True(summon == null);
            Assert.Empty(SummonsOf(cleric));
        }

        [Fact]
        public void A_third_Spiritual_Weapon_replaces_the_weakest_of_the_two_a_caster_may_keep()
        {
            Character cleric = Make("Spirit Hoarder", new Vector3(7100f, 0f, 0f));
            Skill skill = Learn(cleric, SpiritualWeaponSkill.SpiritualWeaponID);
            var first = new List<Character>();
            // The cooldown is reset before each cast so that MaxSummons weapons can be summoned
            // back to back.
            for (int i = 0; i < SpiritualWeaponManager.MaxSummons; i++)
            {
                skill.ResetCooldown();
                Assert.True(skill.TryActivate());
                Engine.Tick(SpiritualWeaponSummonEffect.SummonDelay + 0.1f);
            }
            first.AddRange(SummonsOf(cleric));
            made.AddRange(first);
            Assert.Equal(SpiritualWeaponManager.MaxSummons, first.Count);
            // Only first[1] loses 30 health, which makes it the weakest of the kept summons. The
            // third cast must remove it and keep first[0].
            first[1].Stats.AffectHealth(-30f);

            skill.ResetCooldown();
            Assert.True(skill.TryActivate());
            Engine.Tick(SpiritualWeaponSummonEffect.SummonDelay + 0.1f);

            Character[] now = SummonsOf(cleric);
            made.AddRange(now);
            Assert.Equal(SpiritualWeaponManager.MaxSummons, now.Length);
            Assert.True(first[1] == null);
            Assert.Contains(first[0], now);
        }

        [Fact]
        public void A_fighting_Spiritual_Weapon_uses_its_spear_only_skills_one_at_a_time()
        {
            Character cleric = Make("Spirit Warden", new Vector3(7200f, 0f, 0f));
            // The foe is a Bandit 8 units ahead of the caster, so it is hostile and close enough
            // to fight.
            Character foe = Make("Spirit Foe", new Vector3(7200f, 0f, 8f), Character.Factions.Bandits);
            Assert.True(Learn(cleric, SpiritualWeaponSkill.SpiritualWeaponID).TryActivate());
            Engine.Tick(SpiritualWeaponSummonEffect.SummonDelay + 0.1f);
            Character summon = Assert.Single(SummonsOf(cleric));
            made.Add(summon);
            // Looks up each of the summon's spear skills by its NewID in the summon's skill
            // knowledge; a skill it lacks shows up as null.
            Skill[] known() => SpiritualWeaponSkills.Skills
                .Select(d => (Skill)summon.Inventory.SkillKnowledge.GetItemFromItemID(d.NewID)).ToArray();
            // The number of skills in cooldown is the number the summon has used so far.
            int used() => known().Count(s => s.InCooldown());

            Engine.Frame();
            Assert.All(known(), s => Assert.NotNull(s));
            Assert.Equal(0, used()); // not while idle

            summon.TargetingSystem.LockedCharacter = foe;
            // Timeline: the first skill fires within 0.2 s of the lock. At 0.2 + (SkillUseCooldown
            // - 0.5) = SkillUseCooldown - 0.3 the count is still 1. At SkillUseCooldown + 0.2 it
            // is 2, so uses are spaced by SkillUseCooldown.
            Engine.Tick(0.2f);
            Assert.Equal(1, used());
            Engine.Tick(SpiritualWeaponCombat.SkillUseCooldown - 0.5f);
            Assert.Equal(1, used());
            Engine.Tick(0.5f);
            Assert.Equal(2, used());

            // Without a spear in hand none of them can be used.
            Skill puncture = Learn(cleric, SpiritualWeaponSkills.Skills[2].NewID);
            Assert.False(puncture.TryActivate());
        }

        private static StatusEffect Ward(Character c, string identifier)
        {
            // The warded character is also passed as the effect's source.
            return c.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier), c);
        }

        // A shot of the game's kind: a projectile whose damage sits on a PunctualDamage child.
        private static void Shoot(string name, Character shooter, Character at, float fire, bool unblockable = false)
        {
            // In the Spellguard test the FireBolt and IronArrow shots differ only in this
            // GameObject name, so the name is what sorts a shot into spell or arrow there.
            var go = new GameObject(name);
            Projectile shot = go.AddComponent<Projectile>();
            shot.Unblockable = unblockable;
            var hit = new GameObject("Damage");
            hit.transform.SetParent(go.transform);
            hit.AddComponent<PunctualDamage>().Damages = new[] { new DamageType(DamageType.Types.Fire, fire) };
            // The target's faction is the only one passed to Setup.
            shot.Setup(null, 0, new[] { at.Faction }, null);
            shot.Shoot(shooter.CenterPosition, (at.CenterPosition - shooter.CenterPosition).normalized, Vector3.zero, 10f, shooter, "");
        }

        [Fact]
        public void Spellguard_sends_a_blocked_spell_back_at_the_shooter_for_its_damage_at_a_cost_to_the_ward_but_not_an_arrow_or_an_unblockable_spell()
        {
            var at = new Vector3(7300f, 0f, 0f);
            Character cleric = Make("Spell Warder", at);
            Character shooter = Make("Spell Slinger", at + Vector3.forward * 8f, Character.Factions.Bandits);
            StatusEffect ward = Ward(cleric, SpellguardDeflect.ShieldIdentifier);
            // The ward acts only on blocked hits, so the cleric is put into a block before
            // anything is fired.
            cleric.Blocking = true;

            Shoot("FireBolt", shooter, cleric, 20f);
            Engine.Tick(1.5f);

            // The 20 fire damage lands on the shooter instead: 100 becomes 80. The ward, assumed
            // to start at 60 s, has lost DeflectCostSeconds plus the 1.5 s just ticked.
            Assert.Equal(100f, cleric.Stats.CurrentHealth);
            Assert.Equal(80f, shooter.Stats.CurrentHealth, 3);
            Assert.InRange(ward.RemainingLifespan, 60f - SpellguardDeflect.DeflectCostSeconds - 2f, 60f - SpellguardDeflect.DeflectCostSeconds - 1f);

            float left = ward.RemainingLifespan;
            Shoot("IronArrow", shooter, cleric, 20f);
            Engine.Tick(1.5f);
            Assert.Equal(80f, shooter.Stats.CurrentHealth, 3);
            Assert.Equal(100f, cleric.Stats.CurrentHealth);
            // The arrow costs the ward nothing beyond the 1.5 s of elapsed time.
            Assert.Equal(left - 1.5f, ward.RemainingLifespan, 2);

            // An unblockable spell is neither sent back nor paid for from the ward.
            Shoot("FireBolt", shooter, cleric, 20f, unblockable: true);
            Engine.Tick(1.5f);
            Assert.Equal(80f, shooter.Stats.CurrentHealth, 3);
            // Measured from left, the ward has only aged by the two 1.5 s ticks, so it paid
            // nothing for the unblockable shot.
            Assert.Equal(left - 3f, ward.RemainingLifespan, 2);
        }

        [Fact]
        public void A_Shockguard_block_jolts_a_foe_just_ahead_once_per_cooldown_and_a_Warguard_block_lengthens_Rage()
        {
            var at = new Vector3(7400f, 0f, 0f);
            Character cleric = Make("Shock Warder", at);
            // The foe stands 1.5 ahead, inside the jolt's reach, and the far foe stands 5 ahead,
            // outside it; only the near one should be hit.
            Character foe = Make("Shock Foe", at + Vector3.forward * 1.5f, Character.Factions.Bandits);
            Character far = Make("Shock Far Foe", at + Vector3.forward * 5f, Character.Factions.Bandits);
            ShieldVariants.Shield shock = ShieldVariants.Find("Shockguard");
            Ward(cleric, "Shockguard");
            cleric.Blocking = true;

            // The foe is passed as the dealer of a 10 physical hit.
            cleric.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 10f), Vector3.back, cleric.CenterPosition, 0f, 0f, foe, 0f);
            Assert.Equal(100f - shock.BlockDamage, foe.Stats.CurrentHealth, 3);
            Assert.Equal(100f - shock.BlockImpact, foe.stability, 3);
            Assert.Equal(100f, far.Stats.CurrentHealth);
            Assert.Equal(100f, cleric.Stats.CurrentHealth);

            // An immediate second block falls inside the cooldown, so the foe's health is
            // unchanged. A block after CooldownSeconds + 0.1 jolts again, for 2 × BlockDamage in
            // total.
            cleric.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 10f), Vector3.back, cleric.CenterPosition, 0f, 0f, foe, 0f);
            Assert.Equal(100f - shock.BlockDamage, foe.Stats.CurrentHealth, 3);
            Engine.Tick(ShieldVariantBlock.CooldownSeconds + 0.1f);
            cleric.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 10f), Vector3.back, cleric.CenterPosition, 0f, 0f, foe, 0f);
            Assert.Equal(100f - 2f * shock.BlockDamage, foe.Stats.CurrentHealth, 3);

            // Warguard feeds the Rage the game's Rage skill gave: a block lengthens it.
            cleric.StatusEffectMngr.RemoveStatusWithIdentifierName("Shockguard");
            Ward(cleric, "Warguard");
            // Rage is learned through the skill ID the "Rage" guidance trigger requires, then cast
            // so that a Rage effect exists to lengthen.
            Assert.True(Learn(cleric, SharedGuidanceTrigger.Find("Rage").RequiresSkillID).TryActivate());
            StatusEffect rage = cleric.StatusEffectMngr.GetStatusEffectOfName("Rage");
            // No time passes between this read and the block, so any growth in remaining lifespan
            // comes entirely from Warguard.
            float left = rage.RemainingLifespan;
            cleric.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 10f), Vector3.back, cleric.CenterPosition, 0f, 0f, foe, 0f);
            Assert.Equal(left + ShieldVariants.Find("Warguard").SelfBoonExtendSeconds, rage.RemainingLifespan, 3);
        }

        [Fact]
        public void Runeguard_answers_a_blocked_elemental_blow_with_its_hex_on_foes_near_and_spends_ward_time()
        {
            var at = new Vector3(7500f, 0f, 0f);
            Character cleric = Make("Rune Warder", at);
            Character foe = Make("Rune Foe", at + Vector3.forward * 2f, Character.Factions.Bandits);
            StatusEffect ward = Ward(cleric, RuneguardElemental.ShieldIdentifier);
            cleric.Blocking = true;
            // A bare Weapon object is used as the hit's source. It is destroyed at the end of the
            // test.
            Weapon claw = new GameObject("Claw").AddComponent<Weapon>();
            void Blow(params DamageType[] parts)
            {
                cleric.ReceiveHit(claw, new DamageList(parts), Vector3.back, cleric.CenterPosition, 0f, 0f, foe, 0f);
                // Ticking past the cooldown after each blow lets every blow be answered
                // independently. Any ward time spent beyond AnswerCostSeconds is this elapsed
                // time.
                Engine.Tick(RuneguardElemental.CooldownSeconds + 0.05f);
            }

            // Physical outweighs the fire, but only the listed elements are answered: fire's Burn.
            Blow(new DamageType(DamageType.Types.Physical, 30f), new DamageType(DamageType.Types.Fire, 10f));
            float spent = 60f - ward.RemainingLifespan;
            Assert.InRange(spent, RuneguardElemental.AnswerCostSeconds, RuneguardElemental.AnswerCostSeconds + 1f);
            Blow(new DamageType(DamageType.Types.Physical, 30f)); // nothing to answer
            // A purely physical blow costs no ward time: spent only grows by the tick.
            Assert.Equal(spent + RuneguardElemental.CooldownSeconds + 0.05f, 60f - ward.RemainingLifespan, 2);
            Blow(new DamageType(DamageType.Types.Fire, 10f));
            // With the mixed blow, this is the second fire blow answered. It is not yet enough for
            // Burn, but the third is.
            Assert.False(foe.StatusEffectMngr.HasStatusEffect("Burn")); // 2 x 45 build-up
            Blow(new DamageType(DamageType.Types.Fire, 10f));
            Assert.True(foe.StatusEffectMngr.HasStatusEffect("Burn"));
            // The hex builds up Burn without dealing direct damage.
            Assert.Equal(100f, foe.Stats.CurrentHealth);
            Object.Destroy(claw.gameObject);
        }

        [Fact]
        public void Lay_on_Hands_downgrades_a_severe_poison_keeping_its_time_even_through_full_resistance_and_halves_a_plain_one()
        {
            Character severe = Make("Afflicted", new Vector3(7600f, 0f, 0f));
            Character plain = Make("Ailing", new Vector3(7610f, 0f, 0f));
            severe.StatusEffectMngr.AddStatusEffect("Poisoned +");
            StatusEffect poison = plain.StatusEffectMngr.AddStatusEffect("Poisoned");
            // Full build-up resistance should keep a new poison off this character, which shows
            // that the downgrade goes around it.
            severe.Stats.GetStat("StatusEffectBuildUpResistance").BaseValue = 100f;
            severe.Stats.GetStat("StatusEffectBuildUpResistance").Update();
            Engine.Tick(10f);
            // Both poisons have aged 10 s; the plain poison's remaining time is the yardstick for
            // both checks.
            float left = poison.RemainingLifespan;

            Assert.True(Learn(severe, LayOnHandsSkill.LayOnHandsID).TryActivate());
            Assert.True(Learn(plain, LayOnHandsSkill.LayOnHandsID).TryActivate());
            Engine.Tick(0.5f);

            Assert.False(severe.StatusEffectMngr.HasStatusEffect("Poisoned +"));
            // The severe poison's time left, not a fresh poison's.
            Assert.InRange(severe.StatusEffectMngr.GetStatusEffectOfName("Poisoned").RemainingLifespan, left - 1f, left);
            // Halved at activation, then aged by the 0.5 s tick: if 50 s were left, about 24.5 s
            // would remain.
            Assert.Equal(left / 2f - 0.5f, poison.RemainingLifespan, 1);
            // The gate is lifted for the downgrade only.
            Assert.Null(severe.StatusEffectMngr.AddStatusEffect("Poisoned +"));
        }

        [Fact]
        public void The_VFX_tester_plays_its_selection_on_the_caster_and_PageDown_and_PageUp_step_it_wrapping_round()
        {
            Character tester = Make("VFX Tester", new Vector3(7700f, 0f, 0f));
            Skill skill = Learn(tester, VFXTesterSkills.VFXTesterSkillID);
            // The selectable effects are the SL_PlayVFX enum names other than None, in declaration
            // order.
            string[] names = System.Enum.GetNames(typeof(SideLoader.SL_PlayVFX.VFXPrefabs)).Where(n => n != "None").ToArray();
            int Played()
            {
                Assert.True(skill.TryActivate());
                // Takes the latest VFXSystem aimed at the tester and destroys it, so it cannot be
                // found again by the next call. Its name is matched either exactly or as a prefix
                // followed by "(", as in a Unity clone name.
                VFXSystem fx = Object.FindObjectsOfType<VFXSystem>().Last(v => v.Target == tester);
                Object.Destroy(fx.gameObject);
                return System.Array.FindIndex(names, n => fx.name.StartsWith(n + "(") || fx.name == n);
            }
            void Key(KeyCode key)
            {
                // Press and release fall on separate frames, so the tester sees one key-down per
                // call.
                Engine.Press(key);
                Engine.Frame();
                Engine.Release(key);
                Engine.Frame();
            }

            int first = Played();
            Assert.True(first >= 0);
            Key(VFXTester.NextKey);
            Assert.Equal((first + 1) % names.Length, Played());
            Key(VFXTester.PreviousKey);
            Key(VFXTester.PreviousKey);
            // Two steps back from first + 1 lands on first - 1, wrapping from index 0 to the last
            // name.
            Assert.Equal((first - 1 + names.Length) % names.Length, Played());
            // Steps back to the starting selection, so the tester is left as this test found it.
            Key(VFXTester.NextKey);
        }
    }
}
