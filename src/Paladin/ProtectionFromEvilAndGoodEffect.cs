/*
 * An effect whose local activation is empty, so it does nothing locally.
 */
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class ProtectionFromEvilAndGoodEffect : Effect
    {
        public override void ActivateLocally(Character caster, object[] _infos) { }
    }
}
