using Champions_of_Elatt;
using Champions_of_Elatt.Cleric;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The spell effect that spawns the orbiting guardians and broadcasts them to co-op clients.
    /// </summary>
    public class SpiritGuardiansSummonEffect : Effect
    {
        public override void ActivateLocally(Character character, object[] _infos)
        {
            // OwnerCharacter can be null; fall back to the character param in that case.
            var caster = OwnerCharacter ?? character;
            if (caster == null) return;

            // This side gets the full ring with damage. StartFor replaces any existing ring, so a
            // recast restarts the 30 seconds.
            SpiritGuardiansController.StartFor(caster, visualOnly: false);
            CoopVFX.BroadcastSpiritGuardians(caster);
        }
    }
}
