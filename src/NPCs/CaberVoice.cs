/*
 * Holds the voice line keys Caber speaks and the volume they play at, as constants and fixed
 * arrays with no logic. Each single string names one line, while each array lists several lines
 * for one exchange in the order written.
 */
namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Voice line keys and playback volume for Caber.
    /// </summary>
    public static class CaberVoice
    {
        /// <summary>
        /// One volume shared by every line in this class.
        /// </summary>
        public const float Volume = 1.1f;

        /// <summary>
        /// The keys are lowercase with most punctuation stripped, yet some keep a curly apostrophe,
        /// as in WhatKnowledge, while others drop theirs, so each key must be copied exactly as
        /// written to match.
        /// </summary>
        public const string Greeting                = "well met";
        public const string WhoAreYou               = "i am paladin caber";
        public const string WhatDidYouFind          = "we uncovered truths about elatts origin";
        public const string WhyAreYouHere           = "with my order fallen the mission rests on me";
        public const string WhatKnowledge           = "insight into elatt’s ascension";
        public const string WhatHappenedToOrder     = "we split across aurai";
        public const string WhatNow                 = "i seek now to avenge my fallen";
        public static readonly string[] HowMade = { "through disciplined study", "ascension demands a focused mana blast" };
        public static readonly string[] FoundIt = { "it’s done the weapon even tainted", "keep it close its power is dormant" };
        public const string SendOffHelp             = "then help me avenge them";
        public const string SendOffGoodLuck         = "before you depart take these records";
        public const string ClosingPledged          = "take these records monsoons scribes";
        public const string DungeonGreeting         = "youre here i’m grateful you came";
        /// <summary>
        /// The two greetings differ only in their trailing 1 and 2.
        /// </summary>
        public static readonly string[] ConfluxGreeting = { "well met im glad you still breathe 1", "well met im glad you still breathe 2" };
        /// <summary>
        /// The last key here is the same string as ExaltedBladeWaiting, so both names lead to one
        /// line.
        /// </summary>
        public static readonly string[] ConfluxYes      = { "i never thought id see our work", "i recall a sword atop the mountain", "restore the sword and bring it here" };
        public const string ConfluxNo                = "i will remain here while you seek the rest";
        public const string ExaltedBladeGreeting     = "well met friend have you restored";
        public const string ExaltedBladeWaiting      = "restore the sword and bring it here";
        public static readonly string[] Aftermath   = { "by elatt weve done it", "hold fast celebration must wait", "the air shifts", "stay close this weapon is our triumph" };
        public const string RestoredCatalyst         = "youve done it the catalyst is ready";
        public static readonly string[] Farewell    = { "its done by elatt weve truly done it", "breathe friend this victory is ours", "look at the blade our ascended weapon", "keep the blade close it is the hope", "im returning to monsoon to deliver word" };
        /// <summary>
        /// StandWithYou and RitualConfirm share their opening words but end differently, so they
        /// are separate keys.
        /// </summary>
        public const string StandWithYou            = "you are a true friend and a disciplined warrior stay close we will only have but a moment";
        public const string PerformRitual            = "are you sure whatever happens";
        public const string RitualConfirm            = "you are a true friend and a disciplined warrior i will stay close";
        public const string ConfrontationReply      = "your terror ends here";
        public const string ConfrontationClosing    = "no more running";
        public const string ElattBlessing           = "elatts blessing";
        public const string MonsoonGreeting         = "friend its good to see you again monsoon";
        public static readonly string[] MonsoonAnswer = { "im well better than ive been", "after all weve faced standing here" };
    }
}
