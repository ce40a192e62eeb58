using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The smite's mark on the struck foe: a holy flash at the target's centre, plus a flame or a
    /// shockwave when the caster knows Searing or Wrathful Smite. Played by the origin client and
    /// relayed, so every player sees it once.
    /// </summary>
    public class DivineSmiteEnemyVFXEffect : Effect
    {
        private const float Lifetime = 3f;

        private static readonly string[] HitNames = { "VFXBoonBolt", "ImpactE_Ethereal" };
        private const string SearingName = "VFXBoonFire";
        private const string WrathfulName = "InstrumentReverbBlast";

        /// <summary>Every name this effect may play, for the preloader.</summary>
        public static IEnumerable<string> AllNames()
        {
            for (int i = 0; i < HitNames.Length; i++) yield return HitNames[i];
            yield return SearingName;
            yield return WrathfulName;
        }

        public override void ActivateLocally(Character target, object[] _infos)
        {
            Character caster = OwnerCharacter;
            if (target == null || caster == null || target == caster) return;
            if (!RelaySource.IsOrigin(caster)) return;

            foreach (string name in HitNames)
                CoopVFX.PlayOnCenter(name, target, DivineSmiteVFXEffect.WhiteGold, Lifetime);

            if (TinyHelper.SkillRequirements.SafeHasSkillKnowledge(caster, SearingSmitePassive.SearingSmiteID))
                CoopVFX.PlayOnCenter(SearingName, target, null, Lifetime);
            if (TinyHelper.SkillRequirements.SafeHasSkillKnowledge(caster, WrathfulSmitePassive.WrathfulSmiteID))
                CoopVFX.PlayOnCenter(WrathfulName, target, null, Lifetime);
        }
    }
}
