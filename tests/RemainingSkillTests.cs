using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Quests;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.World;

namespace Tests
{
    [Collection("game")]
    public class RemainingSkillTests : System.IDisposable
    {
        private readonly Booted game;
        private readonly List<Character> made = new List<Character>();

        public RemainingSkillTests(Booted game)
        {
            this.game = game;
        }

        public void Dispose()
        {
            Gone(made.ToArray());
        }

        // A character away from every other test's, with 100 mana, who sees bandits as foes.
        private Character Make(string name, Vector3 pos, bool player = false, Character.Factions faction = Character.Factions.Player)
        {
            Character c = Character.Create(name, pos, player, faction);
            c.Stats.GetStat("MaxMana").BaseValue = 100f;
            c.Stats.UpdateStats();
            c.Stats.FullMana();
            made.Add(c);
            return c;
        }

        private static StatusEffect Give(Character c, string identifier)
        {
            return c.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetOrCreateStatusPrefab(identifier, typeof(StatusEffect)), null);
        }

        // ShieldTicker + ShieldDamageLedger: Rotguard banks what its blocks deal and, when it fades,
        // gives back its fraction of that to the wearer and allies near, not to foes.
        [Fact]
        public void A_faded_Rotguard_gives_back_half_of_what_its_blocks_dealt_to_the_wearer_and_allies_near()
        {
            var at = new Vector3(8000f, 0f, 0f);
            Character wearer = Make("Rot Warder", at, player: true);
            Character ally = Make("Rot Ally", at + Vector3.left * 3f);
            Character farAlly = Make("Rot Far Ally", at + Vector3.left * 8f);
            Character foe1 = Make("Rot Foe 1", at + Vector3.forward * 1.5f, faction: Character.Factions.Bandits);
            Character foe2 = Make("Rot Foe 2", at + Vector3.forward * 1.5f + Vector3.right * 0.5f, faction: Character.Factions.Bandits);
            ShieldVariants.Shield rot = ShieldVariants.Find("Rotguard");
            foreach (Character c in new[] { wearer, ally, farAlly }) c.Stats.AffectHealth(-50f);

            wearer.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Rotguard"), wearer);
            Engine.Tick(0.5f); // the ticker notes the new shield and opens its bank
            wearer.Blocking = true;
            wearer.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 10f), Vector3.back, wearer.CenterPosition, 0f, 0f, foe1, 0f);
            Assert.True(foe1.Stats.CurrentHealth < 100f && foe2.Stats.CurrentHealth < 100f);
            float foeHealth = foe1.Stats.CurrentHealth;

            // Still worn: nothing paid out yet.
            Engine.Tick(1f);
            Assert.Equal(50f, wearer.Stats.CurrentHealth, 3);

            Engine.Tick(rot.Lifespan);
            Assert.False(wearer.StatusEffectMngr.HasStatusEffect("Rotguard"));
            float back = 2f * rot.BlockDamage * rot.ExpiryHealFraction;
            Assert.Equal(50f + back, wearer.Stats.CurrentHealth, 3);
            Assert.Equal(50f + back, ally.Stats.CurrentHealth, 3);
            Assert.Equal(50f, farAlly.Stats.CurrentHealth, 3);
            Assert.Equal(foeHealth, foe1.Stats.CurrentHealth, 3);
        }

        // RitesOfAscensionRequirements: the leyline spot in the ritual scene, then the catalyst;
        // a readiness check refuses silently, an activation names the reason.
        [Fact]
        public void Rites_of_Ascension_is_refused_off_the_leyline_or_without_the_catalyst_with_the_reason_on_activation_only()
        {
            Vector3 spot = RitesOfAscensionRequirements.RitualPosition;
            Character seeker = Make("Rite Seeker", spot, player: true);
            Object.DontDestroyOnLoad(seeker.gameObject);
            Skill rites = Learn(seeker, RitesOfAscensionSkill.RitesOfAscensionID);
            string Attempt()
            {
                Engine.Tick(2.1f); // past the notice's 2 s real-time cooldown
                int seen = game.Log.Length;
                Assert.False(rites.HasAllRequirements(false));
                Assert.Equal(seen, game.Log.Length); // a readiness check says nothing
                Assert.False(rites.TryActivate());
                return game.Log.Substring(seen);
            }
            try
            {
                // The right spot, with the catalyst, but in another scene.
                seeker.Inventory.ReceiveItemReward(RitesOfAscensionRequirements.RequiredWeaponID, 1, true);
                Assert.NotEqual(RitesOfAscensionRequirements.RitualScene, SceneManagerHelper.ActiveSceneName);
                Assert.Contains("[Notification] " + RitesOfAscensionRequirements.WrongPlaceMessage, Attempt());

                SceneManager.LoadScene(RitesOfAscensionRequirements.RitualScene);
                Engine.Frame();
                seeker.Teleport(spot + Vector3.right * (RitesOfAscensionRequirements.RitualRadius + 0.5f), Quaternion.identity);
                Assert.Contains("[Notification] " + RitesOfAscensionRequirements.WrongPlaceMessage, Attempt());

                // On the spot: only the catalyst is missing once it leaves the hands.
                seeker.Teleport(spot + Vector3.right * (RitesOfAscensionRequirements.RitualRadius - 0.1f), Quaternion.identity);
                Assert.True(rites.HasAllRequirements(false));
                foreach (Item item in seeker.Inventory.GetOwnedItems(RitesOfAscensionRequirements.RequiredWeaponID))
                    ItemManager.Instance.DestroyItem(item.UID);
                Engine.Frame();
                string said = Attempt();
                Assert.Contains("[Notification] " + RitesOfAscensionRequirements.NoCatalystMessage, said);
                Assert.DoesNotContain(RitesOfAscensionRequirements.WrongPlaceMessage, said);
            }
            finally
            {
                SceneManager.LoadScene("AntiqueField");
                Engine.Frame();
            }
        }

        // LayOnHandsAlternateAnimPatch: the ally-touch animation only with an ally within 1.75.
        [Fact]
        public void Lay_on_Hands_uses_its_alternate_animation_only_with_an_ally_within_touching_reach()
        {
            var at = new Vector3(8200f, 0f, 0f);
            Character paladin = Make("Toucher", at);
            Skill lay = Learn(paladin, LayOnHandsSkill.LayOnHandsID);
            Character foe = Make("Touch Foe", at + Vector3.forward, faction: Character.Factions.Bandits);
            Assert.False(lay.UseAlternateActivateAnimType);

            Character ally = Make("Touch Ally", at + Vector3.right * 2.5f);
            Assert.False(lay.UseAlternateActivateAnimType);
            ally.Teleport(at + Vector3.right * 1.5f, Quaternion.identity);
            Assert.True(lay.UseAlternateActivateAnimType);
        }

        // LayOnHandsCooldown: the cooldown is decided at each cast, so Sanctified Hands learned
        // after a cast lengthens the next one.
        [Fact]
        public void Sanctified_Hands_learned_between_casts_sets_the_longer_cooldown_at_the_next_cast()
        {
            Character paladin = Make("Late Saint", new Vector3(8300f, 0f, 0f));
            Skill lay = Learn(paladin, LayOnHandsSkill.LayOnHandsID);
            Assert.True(lay.TryActivate());
            Assert.Equal(LayOnHandsSkill.BaseCooldown, lay.Cooldown);

            Learn(paladin, SanctifiedHandsPassive.SanctifiedHandsID);
            Engine.Tick(LayOnHandsSkill.BaseCooldown + 0.5f);
            paladin.Stats.FullMana();
            Assert.True(lay.TryActivate());
            Assert.Equal(LayOnHandsSkill.SanctifiedCooldown, lay.Cooldown);
            Engine.Tick(LayOnHandsSkill.BaseCooldown + 0.5f);
            Assert.False(lay.TryActivate());
        }

        // BoonSkillWatch: a cast of the boon's skill is proof only within its window, and once.
        [Fact]
        public void A_Shared_Guidance_boon_is_mirrored_only_when_its_skill_was_cast_within_the_proof_window()
        {
            var at = new Vector3(8400f, 0f, 0f);
            Character caster = Make("Proof Caster", at, player: true);
            Character ally = Make("Proof Ally", at + Vector3.right * 2f);
            // The game's Warm boon skill: a cast puts Warm on the caster.
            Skill warmSkill = Learn(caster, SharedGuidanceTrigger.Find("Warm").RequiresSkillID);
            Assert.True(warmSkill.TryActivate());
            Assert.True(caster.StatusEffectMngr.HasStatusEffect("Warm"));

            // Primed past the cast's window, a Warm renewed by a potion is not mirrored.
            Engine.Tick(BoonSkillWatch.ProofSeconds + 0.5f);
            Give(caster, SharedGuidanceStatusEffect.Identifier);
            Engine.Frame(); // the driver's baseline
            Give(caster, "Warm");
            Engine.Frame();
            Assert.False(ally.StatusEffectMngr.HasStatusEffect("Warm"));
            Assert.True(caster.StatusEffectMngr.HasStatusEffect(SharedGuidanceStatusEffect.Identifier));

            // A cast renews it within the window: mirrored, and the primer spent.
            Engine.Tick(SharedGuidanceTrigger.FireRepeatWindowSeconds);
            Assert.True(warmSkill.TryActivate());
            Engine.Frame();
            Assert.True(ally.StatusEffectMngr.HasStatusEffect("Warm"));
            Assert.False(caster.StatusEffectMngr.HasStatusEffect(SharedGuidanceStatusEffect.Identifier));
        }

        // RevitalizeDebuffs through Revitalize's heal beat: the listed debuffs on the caster and
        // allies in 15 m lose half their remaining time; other statuses and far allies keep theirs.
        [Fact]
        public void Revitalize_halves_the_time_left_on_listed_debuffs_of_the_caster_and_allies_near()
        {
            var at = new Vector3(8500f, 0f, 0f);
            Character caster = Make("Cleanser", at, player: true);
            Character ally = Make("Cleansed", at + Vector3.right * 10f);
            Character far = Make("Uncleansed", at + Vector3.right * 20f);
            Skill revitalize = Learn(caster, RevitalizeSkill.RevitalizeID);
            var hampered = new Dictionary<Character, StatusEffect>();
            foreach (Character c in new[] { caster, ally, far }) hampered[c] = Give(c, "Hampered");
            // A timed status that is not on the list.
            StatusEffect burn = Give(ally, "Poisoned");
            float hamperedLeft = hampered[ally].RemainingLifespan, burnLeft = burn.RemainingLifespan;
            Assert.True(hamperedLeft > 10f);

            Assert.True(revitalize.TryActivate());
            Engine.Tick(RevitalizeVFXEffect.HealBeatDelay + 0.05f);

            float passed = RevitalizeVFXEffect.HealBeatDelay + 0.05f;
            Assert.Equal((hamperedLeft - RevitalizeVFXEffect.HealBeatDelay) / 2f - 0.05f, hampered[ally].RemainingLifespan, 1);
            Assert.Equal(hampered[ally].RemainingLifespan, hampered[caster].RemainingLifespan, 1);
            Assert.Equal(hamperedLeft - passed, hampered[far].RemainingLifespan, 1);
            Assert.Equal(burnLeft - passed, burn.RemainingLifespan, 1);
        }

        // RevitalizeVFXEffect + RelaySource: a partner's cast seen here halves only this
        // client's characters and relays nothing; a cast from here plays and relays the visuals.
        [Fact]
        public void In_a_room_Revitalize_relays_its_visuals_only_from_the_casters_machine_and_each_machine_halves_its_own()
        {
            var at = new Vector3(8700f, 0f, 0f);
            Character partner = Make("Partner Cleric", at);
            partner.IsAI = false; // another player's character
            Character mine = Make("My Cleric", at + Vector3.right * 3f, player: true);
            Skill theirs = Learn(partner, RevitalizeSkill.RevitalizeID);
            Skill ours = Learn(mine, RevitalizeSkill.RevitalizeID);
            StatusEffect partnerHampered = Give(partner, "Hampered");
            StatusEffect myHampered = Give(mine, "Hampered");
            PhotonNetwork.JoinTestRoom(1, localIsMaster: false);
            try
            {
                PhotonNetwork.SentRpcs.Clear();
                float left = myHampered.RemainingLifespan;
                Assert.True(theirs.TryActivate());
                Engine.Tick(RevitalizeVFXEffect.HealBeatDelay + 0.05f);
                Assert.Equal((left - RevitalizeVFXEffect.HealBeatDelay) / 2f - 0.05f, myHampered.RemainingLifespan, 1);
                Assert.Equal(left - RevitalizeVFXEffect.HealBeatDelay - 0.05f, partnerHampered.RemainingLifespan, 1);
                Assert.DoesNotContain(PhotonNetwork.SentRpcs, r => r.ViewID == RevitalizeNetwork.ViewID);

                Assert.True(ours.TryActivate());
                Engine.Tick(RevitalizeVFXEffect.HealBeatDelay + 0.05f);
                SentRpc[] relayed = PhotonNetwork.SentRpcs.Where(r => r.ViewID == RevitalizeNetwork.ViewID).ToArray();
                // Each caster-scoped step on the caster, then the step on the allies in reach.
                Assert.Equal(RevitalizeVFXEffect.Sequence.Select(e => e.Name), relayed.Select(r => (string)r.Args[0]));
                Assert.All(relayed.Take(5), r => Assert.Equal(new[] { mine.UID.ToString() }, (string[])r.Args[1]));
                Assert.Equal(new[] { partner.UID.ToString() }, (string[])relayed[5].Args[1]);
            }
            finally
            {
                PhotonNetwork.LeaveTestRoom();
                for (int i = 0; i < 60 && Champions_of_Elatt.NPCs.NpcCoopJoinGuard.SpawningSuppressed; i++) Engine.Tick(1f);
            }
        }

        // GuideOfWindsAuraWatcher: a player holding Shared Guidance has the wind aura replayed
        // around them, overlapping, until the boon is spent; a player without it has none.
        [Fact]
        public void A_player_holding_Shared_Guidance_has_the_wind_aura_replayed_around_them_until_it_is_gone()
        {
            var at = new Vector3(8800f, 0f, 0f);
            Character guided = Make("Guided", at, player: true);
            Character plain = Make("Unguided", at + Vector3.right * 30f, player: true);
            int Auras(Character c) => Object.FindObjectsOfType<Transform>()
                .Count(t => t.name.StartsWith(GuideOfWindsAuraWatcher.AuraName) && Vector3.Distance(t.position, c.transform.position) < 0.01f);

            Give(guided, SharedGuidanceStatusEffect.Identifier);
            Engine.Tick(GuideOfWindsAuraWatcher.AuraLifetime + 0.1f);
            Assert.Equal(2, Auras(guided));
            Assert.Equal(0, Auras(plain));

            guided.StatusEffectMngr.RemoveStatusWithIdentifierName(SharedGuidanceStatusEffect.Identifier);
            Engine.Tick(GuideOfWindsAuraWatcher.AuraLifetime + 0.1f);
            Assert.Equal(0, Auras(guided));
        }

        // CaberVigourStatusEffect: the turn-in status adds its stamina recovery while held.
        [Fact]
        public void Relic_Hunters_Vigour_adds_its_stamina_recovery_while_held()
        {
            Character bearer = Make("Vigorous", new Vector3(8600f, 0f, 0f));
            float before = bearer.Stats.GetStat("StaminaRegen").CurrentValue;

            StatusEffect vigour = Give(bearer, CaberVigourStatusEffect.Identifier);
            Assert.Equal(before + CaberVigourStatusEffect.StaminaRecovery, bearer.Stats.GetStat("StaminaRegen").CurrentValue, 3);
            Assert.Equal(3600f, vigour.RemainingLifespan, 1);

            bearer.StatusEffectMngr.RemoveStatusWithIdentifierName(CaberVigourStatusEffect.Identifier);
            Assert.Equal(before, bearer.Stats.GetStat("StaminaRegen").CurrentValue, 3);
        }
    }
}
