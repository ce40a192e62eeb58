/*
 * A NodeCanvas action task placed in a dialogue graph. When the graph reaches it, it checks host
 * authority and then passes its chosen Action to the matching RelicHunterQuest or RitualDirector
 * call. A guest's dialogue changes nothing. EndAction is called on both paths so the dialogue can
 * continue.
 */
using NodeCanvas.Framework;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// The dialogue's hook into the quest system: it tells the questline which beat the
    /// player has reached.
    /// </summary>
    public class QuestDialogueAction : ActionTask
    {
        /// <summary>
        /// Chooses the switch case; a value with no case falls through and the action just ends.
        /// </summary>
        public QuestActionType Action;
        /// <summary>
        /// Read only by CompleteIntro, which receives it together with Pledged.
        /// </summary>
        public bool GrantRecipes = true;

        /// <summary>
        /// True when the player pledged to recover the relics rather than walking.
        /// </summary>
        public bool Pledged = false;

        public override void OnExecute()
        {
            // The questline lives in the host's save, so a guest's dialogue changes nothing.
            if (!CoopGate.HasHostAuthority())
            {
                Plugin.Log?.LogMessage("[QuestDlg] Dialogue action '" + Action + "' reached by a co-op guest - ignored. Only the host drives the questline.");
                // Ending the action here lets the guest's dialogue carry on even though nothing
                // was recorded.
                EndAction();
                return;
            }

            Plugin.Log?.LogMessage("[QuestDlg] Dialogue action '" + Action + "' reached.");

            switch (Action)
            {
                case QuestActionType.Accept:
                    RelicHunterQuest.Accept();
                    break;

                case QuestActionType.CompleteIntro:
                    RelicHunterQuest.CompleteIntroConversation(GrantRecipes, Pledged);
                    break;

                case QuestActionType.TurnInFirstWeapon:
                    RelicHunterQuest.TurnInFirstWeapon();
                    break;

                case QuestActionType.CompleteIntroAlreadyFound:
                    RelicHunterQuest.CompleteIntroAlreadyFound();
                    break;

                case QuestActionType.CompleteRelicHunt:
                    RelicHunterQuest.CompleteRelicHunt();
                    break;

                case QuestActionType.PlayerPerformsRitual:
                    RitualDirector.TeachPlayer();
                    break;

                case QuestActionType.CaberPerformsRitual:
                    RitualDirector.CaberPerforms();
                    break;

                case QuestActionType.RiteAftermathComplete:
                    // The aftermath is noted in the quest before the descent is announced.
                    RelicHunterQuest.NoticeAftermathPlayed();
                    RitualDirector.AnnounceDescent();
                    break;

                case QuestActionType.BeginEscort:
                    RelicHunterQuest.BeginEscort();
                    break;

                case QuestActionType.EndEscort:
                    RelicHunterQuest.EndEscort();
                    break;
            }

            EndAction();
        }
    }
}
