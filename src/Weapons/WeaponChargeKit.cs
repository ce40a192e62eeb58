/*
 * Small value types used by weapon charge configurations: a damage type paired with an amount, a
 * description of one visual effect, and a status effect preset with a readable description.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    public struct ChargeDamage
    {
        public DamageType.Types Type;
        public float Amount;

        public ChargeDamage(DamageType.Types type, float amount)
        {
            Type = type;
            Amount = amount;
        }
    }

    // What a charge effect carries: a prefab name, its colour, and an optional spawn
    // delay and lifetime.
    //
    // Implicit from string keeps a plain prefab name usable wherever a ChargeVFX is expected.
    public struct ChargeVFX
    {
        public string Name;
        public Color? Tint;
        public float Delay;
        public float Lifetime;
        public bool FaceWielder;
        public float ForwardOffset;
        /// <summary>
        /// Nullable, so an unset value can be told apart from an explicit false.
        /// </summary>
        public bool? AtFeet;
        public float Height;
        public string[] HideParts;
        public bool HideMeshParts;
        public bool Diagnose;
        public bool ForceEmission;

        /// <summary>
        /// Only the name is required. The other fields default to no tint, no delay, a 6 second
        /// lifetime, no offsets, no hidden parts and AtFeet left null.
        /// </summary>
        public ChargeVFX(string name, Color? tint = null, float delay = 0f, float lifetime = 6f, bool faceWielder = false, float forward = 0f, bool? atFeet = null, float height = 0f, string[] hideParts = null, bool hideMeshParts = false, bool diagnose = false, bool forceEmission = false, bool loop = false, bool applyScaling = false)
        {
            Name = name;
            Tint = tint;
            Delay = delay;
            Lifetime = lifetime;
            FaceWielder = faceWielder;
            ForwardOffset = forward;
            AtFeet = atFeet;
            Height = height;
            HideParts = hideParts;
            HideMeshParts = hideMeshParts;
            Diagnose = diagnose;
            ForceEmission = forceEmission;
        }

        /// <summary>
        /// Lets an array written as plain prefab names fill ChargeVFX fields, with every other
        /// setting at the constructor defaults.
        /// </summary>
        public static implicit operator ChargeVFX(string name)
        {
            return new ChargeVFX(name);
        }
    }

    public struct ChargeStatus
    {
        public int PresetID;
        public string Identifier;

        public ChargeStatus(int presetID, string identifier = null)
        {
            PresetID = presetID;
            Identifier = identifier;
        }

        /// <summary>
        /// Example: PresetID 42 with Identifier "Shock" gives "Shock (42)"; with a null or empty
        /// identifier the result is just "42".
        /// </summary>
        public string Describe()
        {
            if (!string.IsNullOrEmpty(Identifier))
            {
                return Identifier + " (" + PresetID + ")";
            }
            return PresetID.ToString();
        }
    }
}
