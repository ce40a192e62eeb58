namespace Champions_of_Elatt.Quests;

/// <summary>
/// Actions that advance the quest. 'None' indicates an unassigned action.
/// </summary>
public enum QuestActionType
{
    /// <summary>
    /// Default value, so an uninitialised action never advances the quest.
    /// </summary>
    None,

    Accept,

    CompleteIntro,

    TurnInFirstWeapon,

    BeginEscort,

    EndEscort,

    CompleteIntroAlreadyFound,

    CompleteRelicHunt,

    /// <summary>
    /// Player performs the ritual.
    /// </summary>
    PlayerPerformsRitual,

    /// <summary>
    /// Caber performs the ritual.
    /// </summary>
    CaberPerformsRitual,

    RiteAftermathComplete
}

/// <summary>
/// Who performed the ritual.
/// </summary>
public enum RitualPerformerChoice
{
    /// <summary>
    /// Zero is the default, so an unset choice reads as undecided.
    /// </summary>
    NotDecidedYet = 0,

    ThePlayerPerformedIt,

    PaladinCaberPerformedIt
}

/// <summary>
/// Quest progression checkpoints.
/// </summary>
public enum QuestStage
{
    Stage0_AntiqueField,

    Stage1_ManaStation,

    Stage2_Conflux_RelicHunt,

    Stage3_Conflux_ExaltedBlade,

    Stage4_Conflux_Ritual,

    Stage5_QuestFailed,

    /// <summary>
    /// Explicit values pin these stages to 6 and 7; stages after them continue counting from 7.
    /// </summary>
    Stage6_Sacrifice = 6,
    
    Stage7_Monsoon = 7,
    
    Stage8_MonsoonBattle,

    Stage9_Caldera,
}
