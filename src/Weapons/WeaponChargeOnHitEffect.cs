using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // Linked effect that adds a charge stack to its owner when it hits another character.
    public class WeaponChargeOnHitEffect : Effect
    {
        public string BaseId;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            Character source = OwnerCharacter;
            // Only the owner's own client adds the stack, so in co-op the stack is counted once
            // and not once on every machine.
            if (source == null || !source.IsPhotonPlayerLocal) { return; }
            // Hitting nothing, or hitting yourself, gives no stack.
            if (character == null || character == source) { return; }

            WeaponChargeConfig cfg = WeaponCharge.ByBaseId(BaseId);
            if (cfg == null) { return; }
            WeaponCharge.AddStack(source, cfg);
        }
    }
}
