using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The statuses the three mana passives hand out, numbers from ManaPassiveConfig. A stacking
    /// passive gets one status per stack count ("Aura of Vitality 3"), so a pulse raises a
    /// character's stack by swapping the status they hold for the next one.
    /// </summary>
    public static class ManaPassiveEffects
    {
        public const string BlessedConduit = "Blessed Conduit";
        public const string AuraOfVitality = "Aura of Vitality";
        public const string DivineHaste = "Divine Haste";

        private const string CloneSourceIdentifier = "Defense Bonus";

        public static void Init()
        {
            Make(BlessedConduit, "Restoring " + ManaPassiveConfig.BlessedConduit_HpRegen + " health and " + ManaPassiveConfig.BlessedConduit_ManaRegen + " mana per second.",
                new SL_AffectStat { Stat_Tag = "HealthRegen", AffectQuantity = ManaPassiveConfig.BlessedConduit_HpRegen, IsModifier = false },
                new SL_AffectStat { Stat_Tag = "ManaRegen", AffectQuantity = ManaPassiveConfig.BlessedConduit_ManaRegen, IsModifier = false });

            for (int n = 1; n <= ManaPassiveConfig.AuraOfVitality_MaxStacks; n++)
            {
                float hp = ManaPassiveConfig.AuraOfVitality_HpRegenPerStack * n;
                Make(StackName(AuraOfVitality, n), "Restoring " + hp + " health per second (" + n + " stack(s)).",
                    new SL_AffectStat { Stat_Tag = "HealthRegen", AffectQuantity = hp, IsModifier = false });
            }

            for (int n = 1; n <= ManaPassiveConfig.DivineMomentum_MaxStacks; n++)
            {
                float move = ManaPassiveConfig.DivineMomentum_MoveSpeedPerStack * n;
                float attack = ManaPassiveConfig.DivineMomentum_AttackSpeedPerStack * n;
                Make(StackName(DivineHaste, n), "+" + move + "% movement and +" + attack + " attack speed (" + n + " stack(s)).",
                    new SL_AffectStat { Stat_Tag = "MovementSpeed", AffectQuantity = move, IsModifier = true },
                    new SL_AffectStat { Stat_Tag = "AttackSpeed", AffectQuantity = attack, IsModifier = false });
            }
            Plugin.Log?.LogMessage("[ManaPassive] Statuses registered (" + ManaPassiveConfig.EffectDuration + "s each).");
        }

        private static void Make(string identifier, string description, params SL_Effect[] stats)
        {
            new SL_StatusEffect
            {
                Name = identifier,
                Description = description,
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = identifier,
                Lifespan = ManaPassiveConfig.EffectDuration,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[] { new SL_EffectTransform { TransformName = "Effects", Effects = stats } }
            }.ApplyTemplate();
        }

        public static string StackName(string family, int stacks) => family + " " + stacks;

        /// <summary>The passive's status family and its stack cap; a cap of 1 means no stacking.</summary>
        public static bool Describe(int passiveID, out string family, out int maxStacks)
        {
            switch (passiveID)
            {
                case BlessedConduitPassive.ID: family = BlessedConduit; maxStacks = 1; return true;
                case AuraOfVitalityPassive.ID: family = AuraOfVitality; maxStacks = ManaPassiveConfig.AuraOfVitality_MaxStacks; return true;
                case DivineMomentumPassive.ID: family = DivineHaste; maxStacks = ManaPassiveConfig.DivineMomentum_MaxStacks; return true;
            }
            family = null; maxStacks = 0;
            return false;
        }

        /// <summary>The stack of the family the character holds now, 0 for none.</summary>
        public static int StacksHeld(Character character, string family, int maxStacks)
        {
            if (character == null || character.StatusEffectMngr == null) return 0;
            if (maxStacks <= 1) return character.StatusEffectMngr.HasStatusEffect(family) ? 1 : 0;
            for (int n = maxStacks; n >= 1; n--)
                if (character.StatusEffectMngr.HasStatusEffect(StackName(family, n))) return n;
            return 0;
        }
    }

    /// <summary>
    /// One pulse of a mana passive from its carrier: the carrier and every living ally within
    /// AllyRadius gain the passive's status, one stack higher for the stacking passives.
    /// </summary>
    public class ManaPassiveEmitEffect : Effect
    {
        public int PassiveID;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            Emit(OwnerCharacter ?? character, PassiveID);
        }

        public static void Emit(Character carrier, int passiveID)
        {
            if (carrier == null || !carrier.Alive) return;
            if (!ManaPassiveEffects.Describe(passiveID, out string family, out int maxStacks)) return;

            var near = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(carrier.CenterPosition, ManaPassiveConfig.AllyRadius, ref near);
            if (!near.Contains(carrier)) near.Add(carrier);

            // Targets are grouped by the status they move to, so each group is one relay.
            var byStatus = new Dictionary<string, List<Character>>();
            var cleanse = new Dictionary<string, List<string>>();
            foreach (Character c in near)
            {
                if (c == null || !c.Alive) continue;
                if (c != carrier && !carrier.IsAlly(c)) continue;
                int held = ManaPassiveEffects.StacksHeld(c, family, maxStacks);
                string next = maxStacks <= 1 ? family : ManaPassiveEffects.StackName(family, Mathf.Min(held + 1, maxStacks));
                // The lower stack is taken off so only one stack of the family is ever held.
                if (maxStacks > 1 && held > 0 && held < maxStacks)
                {
                    string old = ManaPassiveEffects.StackName(family, held);
                    if (!cleanse.TryGetValue(old, out var uids)) { uids = new List<string>(); cleanse[old] = uids; }
                    uids.Add(c.UID.ToString());
                }
                if (!byStatus.TryGetValue(next, out var group)) { group = new List<Character>(); byStatus[next] = group; }
                group.Add(c);
            }

            foreach (var entry in cleanse) CoopVFX.CleanseStatusFromMany(entry.Value, entry.Key);
            foreach (var entry in byStatus) CoopVFX.ApplyStatusToMany(entry.Value, entry.Key);
        }
    }
}
