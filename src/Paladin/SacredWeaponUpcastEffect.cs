using UnityEngine;
using System.Collections.Generic;
using TinyHelper;

namespace Champions_of_Elatt.Paladin
{
    public class SacredWeaponUpcastEffect : Effect
    {
        public const int InfuseLightSkillID   = 8200100;
        public const int DivineLightImbuePresetID = 219;
        public const string BlessedIdentifier = "Bless";
        public const float Radius = 5f;
        public const float ImbueLifespan = 180f;

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null)
                return;

            // Without Infuse Light the whole effect does nothing, for the caster and for allies
            // alike.
            // No skill - nothing to upcast; and don't even resolve the preset.
            if (!SkillRequirements.SafeHasSkillKnowledge(caster, InfuseLightSkillID))
                return;

            // Divine Light is a vanilla preset, resolved straight from the manager.
            ImbueEffectPreset divinePreset = ResourcesPrefabManager.Instance.GetEffectPreset(DivineLightImbuePresetID) as ImbueEffectPreset;

            // A missing or non-imbue preset stops the effect before anyone spends a blessing.
            if (divinePreset == null)
                return;

            // The caster stands in their own radius.
            TryUpcast(caster, divinePreset);

            List<Character> nearby = new List<Character>();
            // Range is measured from the caster's centre with a 5-unit radius, so allies at the
            // edge may fall either side.
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, Radius, ref nearby);

            foreach (Character target in nearby)
            {
                // The caster was already handled above; skipping them here keeps one cast from
                // spending a second blessing.
                if (target == null || target == caster)
                    continue;

                if (!caster.IsAlly(target))
                    continue;

                TryUpcast(target, divinePreset);
            }
        }

        private static void TryUpcast(Character target, ImbueEffectPreset divinePreset)
        {
            if (target == null || !target.Alive)
                return;

            // Only characters controlled on this machine.
            if (!target.IsPhotonPlayerLocal)
                return;

            // No buff - nothing to spend.
            if (!target.StatusEffectMngr.HasStatusEffect(BlessedIdentifier))
                return;

            Weapon weapon = target.CurrentWeapon;

            if (weapon == null)
                return;

            // The imbue is added before the blessing is removed, so the blessing is spent only
            // once a weapon has received the imbue.
            weapon.AddImbueEffect(divinePreset, ImbueLifespan, null);

            // Cleansing by identifier spends the blessing; without this each cast would upcast
            // again for free.
            target.StatusEffectMngr.CleanseStatusEffect(BlessedIdentifier);
        }
    }
}
