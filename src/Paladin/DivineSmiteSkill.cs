using HarmonyLib;
using UnityEngine;
using SideLoader;
using SideLoader.Model;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class DivineSmiteSkill
    {
        public const int DivineSmiteID = -1999;

        /// <summary>
        /// The dispersion ID and mace grip type are private and unused in this class.
        /// </summary>
        private const int DispersionID = 8100510;
        public const float DamageMultiplier = 1.5f;
        public const float DamageMultiplierPerType = 0.75f;
        public const float ImpactMultiplier = 2f;
        /// <summary>
        /// Used instead of ImpactMultiplier, with WrathfulExtraImpact added on top.
        /// </summary>
        public const float WrathfulImpactMultiplier = 4f;
        public const float WrathfulExtraImpact = 2f;
        public const string ScorchedIdentifier = "Burn";
        public const string HamperedDisplayName = "Hampered";
        public static readonly string[] HamperedIdentifiers =
            new[] { "Hampered", "Hamper", "Snared", "Immobilized" };
        private static readonly Weapon.WeaponType DispersionGripWeaponType =
            Weapon.WeaponType.Mace_1H;
    }
}
