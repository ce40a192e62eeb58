/*
 * Runs the Rites of Ascension ritual for a non-null caster, but only where RelaySource.IsOrigin
 * returns true for that caster.
 */
using UnityEngine;
using SideLoader;
using TinyHelper;

namespace Champions_of_Elatt.Paladin
{
    public class RitesOfAscensionEffect : Effect
    {
        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null)
            {
                return;
            }

            if (!RelaySource.IsOrigin(caster))
            {
                return;
            }

            RitesOfAscensionRitual.Perform(caster);
        }
    }
}
