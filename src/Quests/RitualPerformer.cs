using BepInEx.Logging;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Who PERFORMED the Rite of Ascension: the player, or Paladin Caber.
    ///
    /// The record is kept as two quest events, and at most one of them is set.
    /// </summary>
    public static class RitualPerformer
    {
        /// <summary>Set when Paladin Caber performed the rite.</summary>
        public const string CaberEventUID = "championsofelatt.conflux.caberblade";

        /// <summary>Set when the player performed the rite.</summary>
        public const string PlayerEventUID = "championsofelatt.conflux.playerblade";

        /// <summary>
        /// Set by Init. Until Init has run, Record logs an error and adds no event.
        /// </summary>
        private static QuestEventSignature _caberSignature;
        private static QuestEventSignature _playerSignature;

        public static void Init()
        {
            _caberSignature = SideLoader.Managers.CustomQuests.CreateQuestEvent(
                CaberEventUID, false, false, true, "ChampionsOfElatt",
                "Conflux - Caber performed the rite",
                "Set when Paladin Caber performed the rite, so the blade was in his hands.");
            _playerSignature = SideLoader.Managers.CustomQuests.CreateQuestEvent(
                PlayerEventUID, false, false, true, "ChampionsOfElatt",
                "Conflux - the player performed the rite",
                "Set when the player performed the rite themselves and kept the blade.");
        }

        /// <summary>True when the event is currently held.</summary>
        private static bool Has(string uid)
        {
            QuestEventManager mgr = QuestEventManager.Instance;
            // An event counts as held when its stack is above zero. With no manager, nothing
            // counts as held.
            return mgr != null && mgr.GetEventCurrentStack(uid) > 0;
        }

        public static bool CaberPerformed  { get { return Has(CaberEventUID); } }
        public static bool PlayerPerformed { get { return Has(PlayerEventUID); } }

        /// <summary>Who is recorded. Both being recorded should not happen; it is logged as an
        /// error and treated as Caber.</summary>
        public static Who Performer
        {
            get
            {
                bool caber  = CaberPerformed;
                bool player = PlayerPerformed;
                // Record keeps the two records exclusive, but they are stored as separate events,
                // so both can still be set outside Record.
                if (caber && player)
                {
                    Plugin.Log?.LogError(
                        "[Rite] BOTH performers are recorded - the routes are exclusive, so something set one without clearing the other. Treating it as Caber.");
                    return Who.Caber;
                }
                if (caber)  return Who.Caber;
                if (player) return Who.Player;
                return Who.Unknown;
            }
        }

        public static void NotePlayer()
        {
            Record(Who.Player);
        }

        public static void NoteCaber()
        {
            Record(Who.Caber);
        }

        /// <summary>Forget who performed the rite.</summary>
        public static void Clear()
        {
            QuestEventManager mgr = QuestEventManager.Instance;
            if (mgr == null) return;

            // Both are removed unconditionally, so Clear is safe to call when neither is set.
            mgr.RemoveEvent(CaberEventUID, true);
            mgr.RemoveEvent(PlayerEventUID, true);
            Plugin.Log?.LogMessage("[Rite] Performer forgotten.");
            // Keeps the dev settings matching the game state after every change.
            QuestDevSettings.SyncFromGame();
        }

        /// <summary>Record who performed the rite, clearing the other record. Unknown clears both.</summary>
        public static void Record(Who who)
        {
            QuestEventManager mgr = QuestEventManager.Instance;
            if (mgr == null)
            {
                Plugin.Log?.LogWarning("[Rite] No QuestEventManager - cannot record the performer.");
                return;
            }

            if (who == Who.Unknown)
            {
                Clear();
                return;
            }

            // The other record is cleared first. If the signature is missing below, this clear has
            // already happened, so a failed Record leaves neither event set.
            mgr.RemoveEvent(who == Who.Caber ? PlayerEventUID : CaberEventUID, true);
            QuestEventSignature signature = who == Who.Caber ? _caberSignature : _playerSignature;
            string uid = who == Who.Caber ? CaberEventUID : PlayerEventUID;
            if (signature == null)
            {
                Plugin.Log?.LogError("[Rite] No signature for " + who + " - see Init.");
                return;
            }

            // The event is added only when it is not already held, so recording the same performer
            // twice keeps its stack at 1.
            if (!Has(uid))
                mgr.AddEvent(signature, 1);

            Plugin.Log?.LogMessage("[Rite] Performer recorded: " + who + ".");
            QuestDevSettings.SyncFromGame();
        }

        public static string Describe()
        {
            switch (Performer)
            {
                case Who.Player: return "the player";
                case Who.Caber:  return "Paladin Caber";
                default:         return "NOBODY YET";
            }
        }

        /// <summary>
        /// Unknown is first, so default(Who) means that nobody is recorded.
        /// </summary>
        public enum Who { Unknown, Player, Caber }
    }
}
