using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin;

/// <summary>
/// Identifiers of the Aura of Protection status effects.
/// </summary>
public static class AuraOfProtectionStatusEffect
{
    /// <summary>Shared buff used by the whole family.</summary>
    public const string BuffIdentifier = "Aura of Protection";

    /// <summary>Identifier of the source status effect.</summary>
    public const string CarrierIdentifier = BuffIdentifier + " Source";
}
