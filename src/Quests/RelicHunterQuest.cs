using System;
using System.Collections.Generic;
using Champions_of_Elatt.NPCs;
using SideLoader.Managers;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// The Relic Hunter questline: its stage, the facts that outlive a stage, the three journal
    /// entries, and the beats the dialogue and the story scenes report.
    ///
    /// Stages: 0 offer, 1 bring the Gavel, 2 the four relics, 3 the blade, 4 the ritual,
    /// 5 failed, 6 sacrifice, 7 and on Monsoon. Everything is kept as quest events, so it is
    /// part of the save; the journal is always rebuilt from them.
    /// </summary>
    public static class RelicHunterQuest
    {
        private const string FamilyName = "ChampionsOfElatt";

        /// <summary>
        /// The stage is this event's stack: stage 3 is held as three stacks, stage 0 as no event.
        /// </summary>
        private const string StageUID = "championsofelatt.relichunter.stage";
        private const string PledgedUID = "championsofelatt.relichunter.pledged";
        private const string MetAtDungeonUID = "championsofelatt.relichunter.metatdungeon";
        private const string RecordsGivenUID = "championsofelatt.relichunter.recordsgiven";
        private const string RiteDoneUID = "championsofelatt.relichunter.ritedone";
        private const string AftermathUID = "championsofelatt.relichunter.aftermathplayed";
        private const string ClosedUID = "championsofelatt.relichunter.closed";

        /// <summary>Null until Init has run; nothing is recorded without them.</summary>
        private static QuestEventSignature _stageSignature;
        private static QuestEventSignature _pledgedSignature;
        private static QuestEventSignature _metSignature;
        private static QuestEventSignature _recordsSignature;
        private static QuestEventSignature _riteDoneSignature;
        private static QuestEventSignature _aftermathSignature;
        private static QuestEventSignature _closedSignature;

        /// <summary>The Mighty Gavel, first of the four relics, which Caber's fallen brother carried.</summary>
        private const int GavelItemID = -1960;

        /// <summary>
        /// Monsoon's records of the order's missions: the recipes of the four relic weapons
        /// (gavel, mace, lance, halberd).
        /// </summary>
        private static readonly int[] RecordItemIDs = { -1942, -1945, -1943, -1944 };

        private const string DepartFadeOwner = "ElattCaberDeparts";

        private static bool _initialised;

        // ---------- the journal ----------

        private const string MeetLine = "championsofelatt.reclaimed.meet";
        private const string GavelLine = "championsofelatt.reclaimed.gavel";
        private const string LeylineLine = "championsofelatt.relichunt.leyline";
        private const string CatalystLine = "championsofelatt.blade.catalyst";
        private const string PlayerRiteLine = "championsofelatt.blade.rite.player";
        private const string CaberRiteLine = "championsofelatt.blade.rite.caber";
        private const string ConfrontLine = "championsofelatt.blade.confront";
        private const string PlayerVictoryLine = "championsofelatt.blade.victory.player";
        private const string CaberVictoryLine = "championsofelatt.blade.victory.caber";
        private const string OverwhelmedLine = "championsofelatt.blade.overwhelmed";
        private const string BladeLostLine = "championsofelatt.blade.lost";
        private const string BodyFoundLine = "championsofelatt.blade.end.body";
        private const string CaberSacrificeLine = "championsofelatt.blade.end.sacrifice";
        private const string MonsoonLine = "championsofelatt.blade.end.monsoon";

        /// <summary>Stages 1 and 2: the Gavel, reclaimed from where Caber's brother fell.</summary>
        public static readonly QuestJournalEntry ReclaimedJournal = new QuestJournalEntry
        {
            ItemID = -1890,
            Name = "A Relic Reclaimed",
            Description = "Paladin Caber, last of Elatt's relic hunters, seeks the Mighty Gavel his fallen brother carried to the Compromised Mana Transfer Station.",
            Objectives = new[]
            {
                new QuestJournalEntry.Objective(MeetLine, "Take the mana train and meet Paladin Caber at the Compromised Mana Transfer Station."),
                new QuestJournalEntry.Objective(GavelLine, "Find the Mighty Gavel and bring it to Paladin Caber."),
            },
        };

        /// <summary>Stage 2: one line per relic, then the meeting at the leyline.</summary>
        public static readonly QuestJournalEntry RelicHuntJournal = new QuestJournalEntry
        {
            ItemID = -1891,
            Name = "The Relic Hunt",
            Description = "Caber's order forged four holy weapons through a rite echoing Elatt's ascension. Restore all four and bring them to him at the leyline beneath Conflux Mountain.",
            Objectives = RelicHuntObjectives(),
        };

        /// <summary>Stages 3 and on: the catalyst, the rite, the battle and how it ended.</summary>
        public static readonly QuestJournalEntry ExaltedBladeJournal = new QuestJournalEntry
        {
            ItemID = -1892,
            Name = "The Exalted Blade",
            Description = "A petrified sword atop Conflux Mountain may serve as the catalyst for a blade able to slay the Immaculate that hunted Caber's order.",
            Objectives = new[]
            {
                new QuestJournalEntry.Objective(CatalystLine, "Restore the petrified sword from the mountain's peak and bring it to Paladin Caber at the leyline."),
                new QuestJournalEntry.Objective(PlayerRiteLine, "Perform the Rites of Ascension on the ledge above the leyline."),
                new QuestJournalEntry.Objective(CaberRiteLine, "Stand guard while Paladin Caber performs the Rites of Ascension."),
                new QuestJournalEntry.Objective(ConfrontLine, "Descend to the Conflux Chamber and confront the Shape of Nightmares."),
                new QuestJournalEntry.Objective(PlayerVictoryLine, "Victory. Caber's order avenged."),
                new QuestJournalEntry.Objective(CaberVictoryLine, "Victory... but at what cost?"),
                new QuestJournalEntry.Objective(OverwhelmedLine, "Overwhelmed in the Conflux Chamber. Paladin Caber has fallen."),
                new QuestJournalEntry.Objective(BladeLostLine, "The Exalted Blade fell with Paladin Caber."),
                new QuestJournalEntry.Objective(BodyFoundLine, "You found Paladin Caber's body in the Conflux Chamber."),
                new QuestJournalEntry.Objective(CaberSacrificeLine, "Paladin Caber gave the last of his life to the Exalted Blade. It is yours to carry now."),
                new QuestJournalEntry.Objective(MonsoonLine, "Paladin Caber has returned to Monsoon with word of your triumph."),
            },
        };

        private static QuestJournalEntry.Objective[] RelicHuntObjectives()
        {
            var lines = new List<QuestJournalEntry.Objective>();
            foreach (var relic in RelicRestoration.Relics)
                lines.Add(new QuestJournalEntry.Objective(RelicLine(relic), "Restore " + relic.Name + "."));
            lines.Add(new QuestJournalEntry.Objective(LeylineLine, "Bring the four restored weapons to Paladin Caber at the leyline beneath Conflux Mountain."));
            return lines.ToArray();
        }

        private static string RelicLine(RelicRestoration.Relic relic) => "championsofelatt.relichunt." + relic.Key;

        // ---------- setting up ----------

        public static void Init()
        {
            _stageSignature = Register(StageUID, "Relic Hunter - stage",
                "The questline's stage, held as the number of stacks.");
            _pledgedSignature = Register(PledgedUID, "Relic Hunter - pledged",
                "Set when the player pledged to help Paladin Caber avenge his order.");
            _metSignature = Register(MetAtDungeonUID, "Relic Hunter - met at the station",
                "Set once the player has spoken with Paladin Caber at the Compromised Mana Transfer Station.");
            _recordsSignature = Register(RecordsGivenUID, "Relic Hunter - records given",
                "Set once Paladin Caber has handed over Monsoon's records of his order's missions.");
            _riteDoneSignature = Register(RiteDoneUID, "Relic Hunter - rite done",
                "Set when the Rites of Ascension have forged the Exalted Blade.");
            _aftermathSignature = Register(AftermathUID, "Relic Hunter - aftermath played",
                "Set once Paladin Caber's words after the rite have been spoken.");
            _closedSignature = Register(ClosedUID, "Relic Hunter - closed",
                "Set when the questline has reached one of its endings.");

            ReclaimedJournal.Build();
            RelicHuntJournal.Build();
            ExaltedBladeJournal.Build();

            // Init runs once per pack load; subscribing twice would refresh twice per relic.
            if (!_initialised)
            {
                _initialised = true;
                RelicRestoration.OnFirstRestored += relic => RefreshJournal();
            }
        }

        private static QuestEventSignature Register(string uid, string name, string description)
        {
            var signature = CustomQuests.CreateQuestEvent(uid, false, false, true, FamilyName, name, description);
            if (signature == null)
                Plugin.Log?.LogError("[Quest] Could not register '" + uid + "' - that part of the questline will not be saved.");
            return signature;
        }

        // ---------- state ----------

        private static bool Has(string uid)
        {
            var qem = QuestEventManager.Instance;
            return qem != null && qem.GetEventCurrentStack(uid) > 0;
        }

        private static void SetFlag(QuestEventSignature signature, string uid, bool on)
        {
            var qem = QuestEventManager.Instance;
            if (qem == null) return;
            if (!on)
            {
                qem.RemoveEvent(uid, true);
                return;
            }
            // Added only when absent, so a flag never stacks past one.
            if (signature != null && !Has(uid)) qem.AddEvent(signature, 1);
        }

        public static int Stage
        {
            get
            {
                var qem = QuestEventManager.Instance;
                return qem != null ? qem.GetEventCurrentStack(StageUID) : 0;
            }
        }

        public static bool HasPledged => Has(PledgedUID);
        public static bool HasMetAtDungeon => Has(MetAtDungeonUID);
        public static bool HasRiteDone => Has(RiteDoneUID);
        public static bool HasAftermathPlayed => Has(AftermathUID);
        private static bool HasRecords => Has(RecordsGivenUID);
        private static bool IsClosed => Has(ClosedUID);

        public static string StageName(int stage)
        {
            switch (stage)
            {
                case 0: return "Antique Field - the offer";
                case 1: return "Mana Station - bring the Gavel";
                case 2: return "Conflux - the relic hunt";
                case 3: return "Conflux - the Exalted Blade";
                case 4: return "Conflux - the ritual";
                case 5: return "quest failed";
                case 6: return "sacrifice";
                case 7: return "Monsoon";
                case 8: return "Monsoon - the battle";
                case 9: return "Caldera";
                default: return stage < 0 ? "invalid" : "beyond the written stages";
            }
        }

        /// <summary>
        /// Moves the stage, forwards or backwards, and brings the journal along.
        /// </summary>
        public static void SetStage(int stage)
        {
            var qem = QuestEventManager.Instance;
            if (qem == null || _stageSignature == null)
            {
                Plugin.Log?.LogWarning("[Quest] Cannot set stage " + stage + " - no quest event manager, or Init has not run.");
                return;
            }

            stage = Mathf.Max(0, stage);
            int was = Stage;
            if (was != stage)
            {
                qem.RemoveEvent(StageUID, true);
                if (stage > 0) qem.AddEvent(_stageSignature, stage);
                Plugin.Log?.LogMessage("[Quest] Stage " + was + " -> " + stage + " (" + StageName(stage) + ").");
            }

            RefreshJournal();
            QuestDevSettings.SyncFromGame();
        }

        private static Character LocalPlayer =>
            CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;

        public static bool PlayerHasGavel()
        {
            return PlayerHasItem(GavelItemID);
        }

        /// <summary>True if the first local player carries the item, in a bag or equipped.</summary>
        public static bool PlayerHasItem(int itemID)
        {
            Character player = LocalPlayer;
            if (player == null || player.Inventory == null) return false;
            if (player.Inventory.ItemCount(itemID) > 0) return true;

            // An equipped item may not be counted by ItemCount, so the slots are checked too.
            CharacterEquipment equipment = player.Inventory.Equipment;
            EquipmentSlot[] slots = equipment != null ? equipment.EquipmentSlots : null;
            if (slots == null) return false;
            foreach (EquipmentSlot slot in slots)
            {
                if (slot != null && slot.EquippedItem != null && slot.EquippedItem.ItemID == itemID) return true;
            }
            return false;
        }

        // ---------- the journal, rebuilt from the state ----------

        /// <summary>
        /// Grants, fills and completes the journal entries to match the saved state. Lines are
        /// only ever written, never taken away, so a jump backwards removes the entries first.
        /// </summary>
        public static void RefreshJournal()
        {
            Character player = LocalPlayer;
            if (player == null || player.Inventory == null || player.Inventory.QuestKnowledge == null) return;

            int stage = Stage;
            if (stage <= 0)
            {
                RemoveJournals();
                return;
            }

            ReclaimedJournal.Grant();
            // Only a pledged player was asked to meet him at the station.
            if (HasPledged) ReclaimedJournal.ShowObjective(MeetLine, HasMetAtDungeon || stage >= 2);
            ReclaimedJournal.ShowObjective(GavelLine, stage >= 2);
            if (stage < 2)
            {
                RelicHuntJournal.Remove();
                ExaltedBladeJournal.Remove();
                return;
            }
            ReclaimedJournal.Complete();

            RelicHuntJournal.Grant();
            // Written both ways, so a wiped relic record un-ticks its line.
            foreach (var relic in RelicRestoration.Relics)
                RelicHuntJournal.ShowObjective(RelicLine(relic), RelicRestoration.IsRestored(relic));
            RelicHuntJournal.ShowObjective(LeylineLine, stage >= 3);
            if (stage < 3)
            {
                ExaltedBladeJournal.Remove();
                return;
            }
            RelicHuntJournal.Complete();

            ExaltedBladeJournal.Grant();
            var who = RitualPerformer.Performer;
            bool forged = HasRiteDone;
            bool assigned = forged || who != RitualPerformer.Who.Unknown;
            ExaltedBladeJournal.ShowObjective(CatalystLine, assigned);
            // Nobody recorded reads as the player, the same way the battle's outcome does.
            if (assigned) ShowRiteLine(who != RitualPerformer.Who.Caber, forged);

            bool won = ConfluxBattle.WasWon;
            bool lost = ConfluxBattle.WasLost;
            if (HasAftermathPlayed || won || lost) ExaltedBladeJournal.ShowObjective(ConfrontLine, won);
            if (won) ShowVictory(who != RitualPerformer.Who.Caber);
            if (lost)
            {
                ExaltedBladeJournal.ShowObjective(OverwhelmedLine, false);
                if (who == RitualPerformer.Who.Caber) ExaltedBladeJournal.ShowObjective(BladeLostLine, false);
            }

            if (IsClosed)
            {
                string ending = lost ? BodyFoundLine
                    : who == RitualPerformer.Who.Caber ? CaberSacrificeLine
                    : MonsoonLine;
                ExaltedBladeJournal.ShowObjective(ending, true);
                ExaltedBladeJournal.Complete();
            }
        }

        private static void RemoveJournals()
        {
            ReclaimedJournal.Remove();
            RelicHuntJournal.Remove();
            ExaltedBladeJournal.Remove();
        }

        private static void ShowRiteLine(bool playerPerforms, bool forged)
        {
            ExaltedBladeJournal.ShowObjective(playerPerforms ? PlayerRiteLine : CaberRiteLine, forged);
        }

        private static void ShowVictory(bool playerPerformed)
        {
            ExaltedBladeJournal.ShowObjective(playerPerformed ? PlayerVictoryLine : CaberVictoryLine, true);
        }

        // ---------- dialogue actions ----------

        /// <summary>The quest is taken on: Caber leaves for the station.</summary>
        public static void Accept()
        {
            if (Stage >= 1)
            {
                Plugin.Log?.LogMessage("[Quest] Accept ignored - the questline is already at stage " + Stage + ".");
                return;
            }
            SetStage(1);
            CaberDeparts();
        }

        /// <summary>
        /// The end of the hiring conversation. The pledging send-off keeps the records back for
        /// the hand-in; the other hands them over now.
        /// </summary>
        public static void CompleteIntroConversation(bool grantRecipes, bool pledged)
        {
            // Recorded before Accept, whose journal refresh reads the pledge.
            if (pledged) SetFlag(_pledgedSignature, PledgedUID, true);
            if (grantRecipes) GiveRecords();
            Plugin.Log?.LogMessage("[Quest] Intro complete - " + (pledged ? "pledged" : "not pledged") + ", records " + (grantRecipes ? "given" : "held back") + ".");
            Accept();
        }

        /// <summary>The player already carried the Gavel at the intro: straight on to the relic hunt.</summary>
        public static void CompleteIntroAlreadyFound()
        {
            if (Stage >= 2)
            {
                Plugin.Log?.LogMessage("[Quest] CompleteIntroAlreadyFound ignored - already at stage " + Stage + ".");
                return;
            }
            GiveRecords();
            SetStage(2);
            Plugin.Log?.LogMessage("[Quest] The Gavel was handed over at the first meeting - the relic hunt begins.");
            CaberDeparts();
        }

        /// <summary>The Gavel is shown to Caber at the station; the player keeps it.</summary>
        public static void TurnInFirstWeapon()
        {
            if (Stage >= 2)
            {
                Plugin.Log?.LogMessage("[Quest] TurnInFirstWeapon ignored - already at stage " + Stage + ".");
                return;
            }
            // A pledged player was promised the records with this line; anyone given them at the
            // intro is not given a second set.
            GiveRecords();
            SetStage(2);
            Plugin.Log?.LogMessage("[Quest] The Gavel was turned in - Caber leaves for the leyline.");
            CaberDeparts();
        }

        /// <summary>All four relics were shown at the leyline: on to the blade.</summary>
        public static void CompleteRelicHunt()
        {
            if (Stage >= 3)
            {
                Plugin.Log?.LogMessage("[Quest] CompleteRelicHunt ignored - already at stage " + Stage + ".");
                return;
            }
            if (!RelicRestoration.AllRestored)
                Plugin.Log?.LogWarning("[Quest] The relic hunt was completed with only " + RelicRestoration.RestoredCount + "/" + RelicRestoration.Relics.Length + " relics recorded (" + RelicRestoration.Describe() + ").");
            SetStage(3);
        }

        public static void NoticeAftermathPlayed()
        {
            SetFlag(_aftermathSignature, AftermathUID, true);
            Plugin.Log?.LogMessage("[Quest] The aftermath of the rite has been spoken.");
            RefreshJournal();
            QuestDevSettings.SyncFromGame();
        }

        public static void BeginEscort()
        {
            Character player = LocalPlayer;
            if (player == null)
            {
                Plugin.Log?.LogWarning("[Quest] No local player for Caber to follow.");
                return;
            }
            if (!QuestEscort.Begin(CandleKnightNpc.UID, player))
                Plugin.Log?.LogWarning("[Quest] Caber could not start following the player.");
        }

        public static void EndEscort()
        {
            QuestEscort.End(CandleKnightNpc.UID);
        }

        // ---------- story hooks ----------

        /// <summary>
        /// Called after each conversation with a quest giver has been built, so the first talk
        /// at the station still gets the full speech and every later one the short greeting.
        /// </summary>
        public static void NoticeDungeonConversationOpened()
        {
            if (!CoopGate.HasHostAuthority()) return;
            if (Stage != 1 || HasMetAtDungeon) return;
            if (SceneManagerHelper.ActiveSceneName != CandleKnightNpc.DepartedScene) return;

            SetFlag(_metSignature, MetAtDungeonUID, true);
            Plugin.Log?.LogMessage("[Quest] Met Caber at the station.");
            RefreshJournal();
        }

        /// <summary>The catalyst is in hand and the rite has a performer.</summary>
        public static void NoticeRiteAssigned(bool playerPerforms)
        {
            ExaltedBladeJournal.ShowObjective(CatalystLine, true);
            ShowRiteLine(playerPerforms, false);
            Plugin.Log?.LogMessage("[Quest] The rite is assigned to " + (playerPerforms ? "the player" : "Paladin Caber") + ".");
            QuestDevSettings.SyncFromGame();
        }

        public static void NoticeBladeForged()
        {
            SetFlag(_riteDoneSignature, RiteDoneUID, true);
            Plugin.Log?.LogMessage("[Quest] The rite is done - the Exalted Blade is forged.");
            if (Stage < 4) SetStage(4);
            else RefreshJournal();
        }

        /// <summary>The ambush is beaten; the victory line depends on who performed the rite.</summary>
        public static void NoticeBattleWon(bool playerPerformed)
        {
            if (Stage < 6) SetStage(6);
            ExaltedBladeJournal.ShowObjective(ConfrontLine, true);
            ShowVictory(playerPerformed);
            Plugin.Log?.LogMessage("[Quest] The battle is won - " + (playerPerformed ? "Caber's order avenged." : "but at what cost?"));
        }

        /// <summary>The battle was lost while Caber carried the blade.</summary>
        public static void FailExaltedBlade()
        {
            ExaltedBladeJournal.ShowObjective(BladeLostLine, false);
            Plugin.Log?.LogMessage("[Quest] The Exalted Blade is lost with Caber.");
        }

        /// <summary>The lost battle's ending: Caber's body has been found.</summary>
        public static void CloseOverwhelmed()
        {
            Close(BodyFoundLine, "Caber fell in the chamber");
        }

        public static void CompleteThroughCaberSacrifice()
        {
            if (Stage < 7) SetStage(7);
            Close(CaberSacrificeLine, "Caber gave his life to the blade");
        }

        public static void CompleteThroughPlayerSacrifice()
        {
            if (Stage < 7) SetStage(7);
            Close(MonsoonLine, "Caber has gone home to Monsoon");
        }

        private static void Close(string endingLine, string what)
        {
            SetFlag(_closedSignature, ClosedUID, true);
            ExaltedBladeJournal.Grant();
            ExaltedBladeJournal.ShowObjective(endingLine, true);
            ExaltedBladeJournal.Complete();
            Plugin.Log?.LogMessage("[Quest] The questline is closed - " + what + ".");
            QuestDevSettings.SyncFromGame();
        }

        // ---------- helpers of the beats ----------

        /// <summary>Monsoon's records, handed over once per questline.</summary>
        private static void GiveRecords()
        {
            if (HasRecords) return;
            Character player = LocalPlayer;
            if (player == null || player.Inventory == null)
            {
                Plugin.Log?.LogWarning("[Quest] No local player to hand the records to.");
                return;
            }
            foreach (int id in RecordItemIDs)
            {
                try { player.Inventory.ReceiveItemReward(id, 1, false); }
                catch (Exception ex) { Plugin.Log?.LogError("[Quest] Could not give record " + id + ": " + ex.Message); }
            }
            SetFlag(_recordsSignature, RecordsGivenUID, true);
            Plugin.Log?.LogMessage("[Quest] Caber's records handed over (" + RecordItemIDs.Length + " recipes).");
        }

        /// <summary>Caber leaves for his next spot behind a fade; his placement follows the stage.</summary>
        private static void CaberDeparts()
        {
            QuestEscort.End(CandleKnightNpc.UID);
            QuestDirector.Run(QuestDirector.DepartRoutine(CandleKnightNpc.UID, DepartFadeOwner));
        }

        // ---------- testing ----------

        public static void GiveTestGavel()
        {
            Character player = LocalPlayer;
            if (player == null || player.Inventory == null)
            {
                Plugin.Log?.LogWarning("[Quest] GiveTestGavel: no local player.");
                return;
            }
            player.Inventory.ReceiveItemReward(GavelItemID, 1, false);
            Plugin.Log?.LogMessage("[Quest] DEV: granted a Mighty Gavel.");
        }

        /// <summary>
        /// Jumps to a stage and makes the saved facts agree with it: facts of later stages are
        /// forgotten, facts an earlier stage must have produced are set, and the scene of the
        /// stage is set up where there is one.
        /// </summary>
        public static void DebugSetStage(int stage)
        {
            stage = Mathf.Max(0, stage);
            Plugin.Log?.LogMessage("[Quest] DEV: jumping to stage " + stage + " (" + StageName(stage) + ").");

            // Shown lines cannot be hidden again, so every entry is rebuilt from nothing.
            RemoveJournals();

            if (stage == 0)
            {
                SetFlag(_pledgedSignature, PledgedUID, false);
                SetFlag(_recordsSignature, RecordsGivenUID, false);
            }
            if (stage <= 1) SetFlag(_metSignature, MetAtDungeonUID, false);
            SetFlag(_riteDoneSignature, RiteDoneUID, stage >= 4);
            // Up to stage 4 the confrontation before the fight can play again.
            if (stage <= 4) ConfluxConfrontation.DebugReset();
            // Stage 4 replays Caber's words after the rite; later stages are past them.
            SetFlag(_aftermathSignature, AftermathUID, stage >= 5);
            if (stage < 5)
            {
                var qem = QuestEventManager.Instance;
                if (qem != null)
                {
                    qem.RemoveEvent(ConfluxBattle.WonEventUID, true);
                    qem.RemoveEvent(ConfluxBattle.LostEventUID, true);
                    qem.RemoveEvent(ConfluxAftermath.SpokenEventUID, true);
                }
                ConfluxAftermath.Forget();
            }
            SetFlag(_closedSignature, ClosedUID, stage >= 7);

            SetStage(stage);

            switch (stage)
            {
                case 4:
                    RitualDirector.DebugSetUpPostRitual();
                    break;
                case 5:
                    // The watcher lays out the body once the player is in the chamber.
                    ConfluxBattle.DebugMarkLost();
                    RefreshJournal();
                    break;
                case 6:
                    SacrificeScene.DebugBuild();
                    break;
            }

            QuestDirector.RefreshPlacements();
        }

        /// <summary>Wipes the questline so it can be played again from the offer.</summary>
        public static void ResetForTesting()
        {
            var qem = QuestEventManager.Instance;
            if (qem == null)
            {
                Plugin.Log?.LogWarning("[Quest] Reset: no quest event manager.");
                return;
            }

            foreach (string uid in new[] { StageUID, PledgedUID, MetAtDungeonUID, RecordsGivenUID, RiteDoneUID, AftermathUID, ClosedUID })
                qem.RemoveEvent(uid, true);
            // The rite and the battle belong to this questline too; the relic records have their
            // own reset.
            qem.RemoveEvent(ConfluxBattle.WonEventUID, true);
            qem.RemoveEvent(ConfluxBattle.LostEventUID, true);
            qem.RemoveEvent(ConfluxAftermath.SpokenEventUID, true);
            ConfluxAftermath.Forget();
            ConfluxConfrontation.DebugReset();
            RitualPerformer.Clear();

            RemoveJournals();
            QuestEscort.End(CandleKnightNpc.UID);
            QuestDirector.RefreshPlacements();

            Plugin.Log?.LogMessage("[Quest] DEV: the questline has been reset to the offer.");
            QuestDevSettings.SyncFromGame();
        }

        /// <summary>A one-line readout of everything the questline has saved.</summary>
        public static string DescribeState()
        {
            int stage = Stage;
            string battle = ConfluxBattle.WasWon ? "won" : ConfluxBattle.WasLost ? "lost" : "not fought";
            return "stage " + stage + " (" + StageName(stage) + ")"
                + ", pledged=" + YesNo(HasPledged)
                + ", metAtStation=" + YesNo(HasMetAtDungeon)
                + ", recordsGiven=" + YesNo(HasRecords)
                + ", riteDone=" + YesNo(HasRiteDone)
                + ", aftermathPlayed=" + YesNo(HasAftermathPlayed)
                + ", performer=" + RitualPerformer.Describe()
                + ", battle=" + battle
                + ", closed=" + YesNo(IsClosed)
                + ", relics " + RelicRestoration.RestoredCount + "/" + RelicRestoration.Relics.Length
                + ", holdsGavel=" + YesNo(PlayerHasGavel())
                + ", journal: reclaimed=" + YesNo(ReclaimedJournal.IsPresent)
                + " relicHunt=" + YesNo(RelicHuntJournal.IsPresent)
                + " exaltedBlade=" + YesNo(ExaltedBladeJournal.IsPresent);
        }

        private static string YesNo(bool value) => value ? "yes" : "no";
    }
}
