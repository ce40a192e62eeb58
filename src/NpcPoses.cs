/*
 * Each constant aliases one member of Character.SpellCastType, so code that sets an NPC's idle
 * pose can use these names wherever a cast type is expected.
 */
namespace Champions_of_Elatt;

/// <summary>
/// Spell cast types used as idle poses for NPCs.
/// </summary>
public static class NpcPoses
{
    /// <summary>
    /// Default maps to NONE rather than to a named pose.
    /// </summary>
    public const Character.SpellCastType Default = Character.SpellCastType.NONE;
    public const Character.SpellCastType Sitting = Character.SpellCastType.Sit;
    /// <summary>
    /// ArmsCrossed uses IdleAlternate, whose name doesn't match the pose.
    /// </summary>
    public const Character.SpellCastType ArmsCrossed = Character.SpellCastType.IdleAlternate;
    public const Character.SpellCastType Meditating = Character.SpellCastType.Meditate;
    public const Character.SpellCastType Sleeping = Character.SpellCastType.Sleep;
    public const Character.SpellCastType InBed = Character.SpellCastType.EnterInnBed;
    public const Character.SpellCastType Praying = Character.SpellCastType.Pray;
    public const Character.SpellCastType Focusing = Character.SpellCastType.Focus;
    public const Character.SpellCastType Bracing = Character.SpellCastType.Brace;
    public const Character.SpellCastType Enraged = Character.SpellCastType.Rage;
}
