/*
 * Checks that the skill prefabs built for the Paladin classes are registered in the game's prefab
 * registry with the name, mana cost and cooldown the tests expect. It also checks that Divine
 * Smite carries its VFX component. The test only reads the registry, so it depends on the shared
 * "game" collection having loaded the pack first.
 */
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class PackLoadTests
    {
        /// <summary>
        /// Taking the Booted instance makes xUnit hand over the "game" collection's shared fixture,
        /// so the game is up before the test runs; the body needs nothing from it.
        /// </summary>
        public PackLoadTests(Booted game)
        {
        }

        [Fact]
        public void The_skills_the_Inits_build_are_in_the_prefab_registry_as_their_templates_give_them()
        {
            var lay = ResourcesPrefabManager.Instance.GetItemPrefab(LayOnHandsSkill.LayOnHandsID) as Skill;
            Assert.NotNull(lay);
            Assert.Equal("Lay on Hands", lay.Name);
            Assert.Equal(20f, lay.ManaCost);
            Assert.Equal(LayOnHandsSkill.BaseCooldown, lay.Cooldown);

            var shield = ResourcesPrefabManager.Instance.GetItemPrefab(ShieldOfFaithSkill.ShieldOfFaithID) as Skill;
            Assert.Equal("Shield of Faith", shield.Name);
            Assert.Equal(10f, shield.ManaCost);
            Assert.Equal(120f, shield.Cooldown);

            var smite = ResourcesPrefabManager.Instance.GetItemPrefab(DivineSmiteSkill.DivineSmiteID) as AttackSkill;
            Assert.Equal("Divine Smite", smite.Name);
            // Passing true lets the search reach inactive children, so the VFX is found even while
            // it is disabled on the prefab.
            Assert.NotNull(smite.GetComponentInChildren<DivineSmiteVFXEffect>(true));
        }
    }
}
