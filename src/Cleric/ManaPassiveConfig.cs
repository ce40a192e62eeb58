namespace Champions_of_Elatt.Cleric;

/// <summary> Configuration module for the Cleric mana passives. </summary>
public static class ManaPassiveConfig
{
    /// <summary> 
    /// Radius in meters within which the effects of the mana passives 
    /// Blessed Conduit, Aura of Vitality and Divine Momentum reach allies.
    /// </summary>
    public const float AllyRadius = 10;

    /// <summary> 
    /// The non-negative length of time in seconds a mana passive effect persists before fading out.
    /// </summary>
    public const float EffectDuration = 10.0f;

    // --- BlessedConduit ---

    /// <summary>
    /// Configuration value: health regeneration granted when you gain mana.
    /// </summary>
    public const float BlessedConduit_HpRegen = 0.2f;

    /// <summary>
    /// Configuration value: mana regeneration granted when you gain mana.
    /// </summary>
    public const float BlessedConduit_ManaRegen = 0.2f;


    // --- AuraOfVitality ---

    /// <summary>
    /// Configuration value: health regeneration granted per Source stack.
    /// </summary>
    public const float AuraOfVitality_HpRegenPerStack = 0.1f;

    /// <summary>
    /// Configuration overwrite: Aura of Vitality will have at most this many stacks. 
    /// </summary>
    public const int AuraOfVitality_MaxStacks = 4;


    // --- DivineMomentum ---

    /// <summary>
    /// Configuration value applied per Source stack: Move speed increase.
    /// </summary>
    public const float DivineMomentum_MoveSpeedPerStack = 2.5f;

    /// <summary>
    /// Configuration value applied per Source stack: Attack speed increase.
    /// </summary>
    public const float DivineMomentum_AttackSpeedPerStack = 0.025f;

    /// <summary>
    /// Configuration overwrite: Divine Momentum will have at most this many stacks.
    /// </summary>
    public const int DivineMomentum_MaxStacks = 4;
}
