using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin;

/// <summary>
/// Identifier of the Holy Blaze status effect.
/// </summary>
public static class HolyBlazeStatusEffect
{
    /// <summary>The status effect identifier.</summary>
    public const string Identifier = "HolyBlaze";
}
