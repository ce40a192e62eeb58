using SideLoader;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Imbue effect that returns the equipped shield (Weapon.WeaponType.Shield = 100) in the
    /// left hand and nothing else; without a shield it imbues nothing.
    /// </summary>
    public class ShieldOnlyImbueWeapon : ImbueWeapon
    {
        public override Item GetImbuedItem(Character _targetCharacter)
        {
            // Only the left hand is checked; a shield anywhere else is not imbued.
            Weapon leftHand = _targetCharacter.LeftHandWeapon;
            if (leftHand != null && leftHand.Type == Weapon.WeaponType.Shield)
                return leftHand;

            // Null means nothing is imbued, whatever the right hand holds.
            return null;
        }
    }
}
