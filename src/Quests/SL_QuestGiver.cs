/*
 * Defines a quest giver character template and rebuilds its conversation from the current quest
 * state. When the template is applied to a spawned character, it attaches escort, scene and
 * destroy-watch hooks. It then starts a coroutine that waits for the character's stats to exist
 * before writing follower stats, skills, permanent statuses and a revive component.
 * BuildInteraction sets up a dialogue actor and a QuestGiverRebuilder that keeps this template and
 * its character. RebuildQuestDialogue empties the dialogue graph and fills it again. Scripted
 * scenes take priority in a fixed order; otherwise the relic quest stage picks one of the Build
 * methods, which chain voiced lines, choice menus and quest action nodes.
 */
using System;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

using Champions_of_Elatt.NPCs;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// A SideLoader NPC template whose public string and array fields hold all of the quest giver's
    /// dialogue text. The XmlIgnore fields at the end hold the follower loadout that is applied
    /// once the character exists.
    /// </summary>
    public class SL_QuestGiver : SL_NpcCharacter
    {
        /// <summary>While true, quest followers are not given the revive component.</summary>
        public static bool SuppressRevive = false;

        /// <summary>
        /// AI for a quest giver who stays close to his spot: not forced out of combat, no far wandering,
        /// no following the player.
        /// </summary>
        public static SL_CharacterAIMelee StandStillAI()
        {
            var ai = new SL_CharacterAIMelee();

            ai.ForceNonCombat = false;

            ai.CanWanderFar = false;
            ai.Wander_FollowPlayer = false;
            ai.Wander_Type = AISWander.WanderType.Wander;

            return ai;
        }

        /// <summary>
        /// Empty on purpose, so no stats are set at this point. Stats are written later by
        /// ApplyStats, once CharacterStats exists.
        /// </summary>
        public override void SetStats(Character character) { }

        public override void ApplyToCharacter(Character character, bool loadingFromSave)
        {
            // The base template is applied first, so the hooks below attach to a character that is
            // already configured.
            base.ApplyToCharacter(character, loadingFromSave);

            QuestEscort.Attach(character);

            MonsoonScene.NoticeCaberSpawned(character);

            Champions_of_Elatt.NPCs.NpcDestroyWatch.AttachTo(character, Name);

            // Own wait, because NPC CharacterStats are created null and fill in after spawn
            QuestDirector.Run(ApplyFollowerLoadoutWhenReady(character));
        }

        // CharacterStats fill in over a few frames. Poll up to 10s, or give up with an error.
        private System.Collections.IEnumerator ApplyFollowerLoadoutWhenReady(Character character)
        {
            // Uses real time, which time scale does not affect, so a paused or slowed game still
            // reaches the 10 second limit.
            float start = Time.realtimeSinceStartup;
            // Yields one frame per pass. The loop ends when the character is destroyed, when its
            // stats appear, or when 10 seconds have passed.
            while (character != null && character.Stats == null && Time.realtimeSinceStartup - start < 10f)
                yield return null;

            // A destroyed Unity object compares equal to null here, so a character removed while
            // waiting just ends the coroutine quietly.
            if (character == null)
                yield break;

            // Stats still missing here means the loop ended on the 10 second timeout.
            if (character.Stats == null)
            {
                Plugin.Log?.LogError("[QuestGiver] '" + Name + "' still has no CharacterStats after " +
                    10f + "s - stats, skills and boons not applied.");
                yield break;
            }

            ApplyFollowerLoadout(character);
        }

        private void ApplyFollowerLoadout(Character character)
        {
            // Only the host (or a single player) writes this onto the character.
            if (PhotonNetwork.isNonMasterClientInRoom) return;

            // A null character is ignored. The stats write that follows is wrapped in try/catch,
            // so a failure there only logs a warning and the skills, statuses and revive are still
            // applied.
            if (character == null) return;

            // Follower stats - before the skills
            try { ApplyStats(character); }
            catch (Exception e) { Plugin.Log?.LogWarning("[QuestGiver] Could not apply stats to '" + Name + "': " + e.Message); }

            // Merges the numeric SkillIDs with the ids resolved from SkillNames. When both lists
            // are empty, nothing is attached and any combat component already on the character is
            // left as it is.
            var skillIds = BaseGameSkills.Build(SkillIDs, SkillNames);
            if (skillIds.Count > 0)
            {
                // Get-or-add: calling this again reuses the one WanderingNpcCombat instead of
                // stacking copies, and only refreshes its owner and skill lists.
                var combat = character.gameObject.GetComponent<WanderingNpcCombat>();
                if (combat == null)
                    combat = character.gameObject.AddComponent<WanderingNpcCombat>();
                combat.Owner = character;
                combat.SkillIDs = skillIds;
                combat.SelfCastSkillIDs = SelfCastSkillIDs;
                combat.RangedSkillIDs = RangedSkillIDs;
            }

            // Null and empty lists are both skipped, so no status component is added when there is
            // nothing to keep on the character.
            if (PermanentStatusIdentifiers != null && PermanentStatusIdentifiers.Count > 0)
            {
                var status = character.gameObject.GetComponent<WanderingNpcStatus>();
                if (status == null)
                    status = character.gameObject.AddComponent<WanderingNpcStatus>();
                status.Owner = character;
                status.StatusIdentifiers = PermanentStatusIdentifiers;
            }

            // Unkillable defaults to true, so every quest giver gets a revive component unless
            // SuppressRevive is set at the moment the loadout runs.
            if (Unkillable && !SuppressRevive)
            {
                var revive = character.gameObject.GetComponent<QuestFollowerRevive>();
                if (revive == null)
                    revive = character.gameObject.AddComponent<QuestFollowerRevive>();
                revive.Npc = character;
            }
        }

        private void ApplyStats(Character character)
        {
            // FollowerHealth, FollowerStamina and FollowerMana are passed through as they are;
            // Name is passed along with them.
            FollowerStats.Apply(character, FollowerHealth, FollowerStamina, FollowerMana, Name);
        }

        protected override void BuildInteraction(Character character)
        {
            // The trainer template gives the character a dialogue object. Its graph is looked up
            // and the actor is named after this template.
            var npcObj = NpcDialogue.AssignTrainerTemplate(character.transform);
            var graph = NpcDialogue.GetDialogueGraph(npcObj);
            NpcDialogue.SetupActor(npcObj, graph, Name);

            // Stores this template and the character on a get-or-add component, so later code can
            // call RebuildQuestDialogue without a reference to the template.
            var comp = character.gameObject.GetComponent<QuestGiverRebuilder>();
            if (comp == null)
                comp = character.gameObject.AddComponent<QuestGiverRebuilder>();
            comp.Template = this;
            comp.Owner = character;
            // The character object is switched on only after the dialogue pieces are attached.
            character.gameObject.SetActive(true);
        }

        // Quest dialogue is always rebuilt from scratch: every node is cleared, then the scripted scenes
        // get the first say and otherwise the current quest stage picks the conversation.
        public void RebuildQuestDialogue(Character character)
        {
            // The search includes inactive children, so a dialogue controller on a disabled child
            // is still found.
            var treeController = character.GetComponentInChildren<DialogueTreeController>(true);
            if (treeController == null)
            {
                Plugin.Log?.LogWarning("[QuestDlg] " + Name + ": ABORT - no DialogueTreeController.");
                return;
            }

            var graph = treeController.graph;
            if (graph == null)
            {
                Plugin.Log?.LogWarning("[QuestDlg] " + Name + ": ABORT - the controller has no graph yet.");
                return;
            }

            // Nodes are cleared before any builder runs, because each builder only adds nodes.
            // Without this, every rebuild would pile new nodes on top of the old ones.
            graph.allNodes.Clear();

            // Each TryBuild call either fills the graph and returns true, or leaves it for the
            // next check. The first one that succeeds wins, in this order: confrontation, wipe
            // ending, farewell, Monsoon.
            if (ConfluxConfrontation.TryBuildScripted(graph, Name))
            {
                Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": scripted scene (" + ConfluxConfrontation.Phase + "), " + graph.allNodes.Count + " nodes.");
                return;
            }

            if (ConfluxAftermath.TryBuildClosing(graph, Name))
            {
                Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": the wipe ending, " + graph.allNodes.Count + " nodes.");
                return;
            }

            if (SacrificeScene.TryBuildFarewell(graph, Name))
            {
                Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": farewell, " + graph.allNodes.Count + " nodes.");
                return;
            }

            if (MonsoonScene.TryBuildDialogue(graph, Name))
            {
                Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": Monsoon, " + graph.allNodes.Count + " nodes.");
                return;
            }

            // With no scripted scene, quest state picks the builder. A finished rite overrides the
            // stage number. Example: stage 2 with no rite done goes to BuildConflux; stage 5 with
            // no rite done goes to BuildExaltedBladeWaiting.
            int stage = RelicHunterQuest.Stage;
            // After the rite, the aftermath lines play until HasAftermathPlayed is set; after that
            // only the single closing line is left.
            if (RelicHunterQuest.HasRiteDone)
            {
                if (!RelicHunterQuest.HasAftermathPlayed)
                    BuildAftermath(graph);
                else
                    BuildAfterRite(graph);
            }
            else if (stage >= 3)
                BuildExaltedBladeWaiting(graph);
            else if (stage == 2)
                BuildConflux(graph);
            else if (stage == 1)
                BuildAccepted(graph);
            else
                BuildIntro(graph);

            // Logs the stage that was read before the build, together with the final node count.
            Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": rebuilt for stage " + stage + " (" + RelicHunterQuest.StageName(stage) + "), " + graph.allNodes.Count + " nodes.");
        }

        // A conversation, not a single click: optional greeting -> question menu -> once the questions
        // run out, the send-off choice (or handing over the weapon already found), which completes the intro.
        private void BuildIntro(Graph graph)
        {
            // The fallback ending is a bare CompleteIntro action, with recipes granted and no
            // pledge. It is used when the player has no gavel and SendOffs is empty.
            Node branch = MakeQuestActionNode(graph, QuestActionType.CompleteIntro);

            // Holding the gavel replaces the send-off choice. The one option plays FoundItLines,
            // then the pledged closing, then CompleteIntroAlreadyFound.
            if (RelicHunterQuest.PlayerHasGavel())
            {
                var resolveAction = MakeQuestActionNode(graph, QuestActionType.CompleteIntroAlreadyFound);
                var closing = NpcDialogue.MakeVoicedLine(graph, Name, ClosingPledged, "take these records monsoons scribes", 1.1f);
                var closingEntry = closing.Entry;
                NpcDialogue.ChainNodes(graph, closing.Tail, resolveAction);

                // When FoundItLines is empty, the choice leads straight to the closing line.
                var entry = BuildStatementChain(graph, FoundItLines, closingEntry, CaberVoice.FoundIt) ?? closingEntry;

                var alreadyFound = NpcDialogue.MakeMultipleChoiceNode(graph, new[] { AlreadyFoundLabel });
                NpcDialogue.ConnectMultipleChoices(graph, alreadyFound, new[] { entry });
                branch = alreadyFound;
            }
            else if (SendOffs != null && SendOffs.Length != 0)
            {
                // prompts and entries line up by index, so choice i in the menu leads to the reply
                // of SendOffs[i].
                var prompts = new string[SendOffs.Length];
                var entries = new Node[SendOffs.Length];
                for (int i = 0; i < SendOffs.Length; i++)
                {
                    var sendOff = SendOffs[i];
                    prompts[i] = sendOff.Prompt;
                    var reply = NpcDialogue.MakeVoicedLine(graph, Name, sendOff.Response, sendOff.Audio, 1.1f);
                    var action = MakeQuestActionNode(graph, QuestActionType.CompleteIntro, sendOff.GrantsRecipes, sendOff.Pledges);
                    NpcDialogue.ChainNodes(graph, reply.Tail, action);
                    entries[i] = reply.Entry;
                }

                var sendOffChoice = NpcDialogue.MakeMultipleChoiceNode(graph, prompts);
                NpcDialogue.ConnectMultipleChoices(graph, sendOffChoice, entries);
                branch = sendOffChoice;
            }

            // One memo is used for the whole menu tree, so every set of asked questions gets
            // exactly one choices node.
            var memo = new Dictionary<int, MultipleChoiceNodeExt>();
            var root = BuildMenu(graph, 0, branch, memo);
            // Null means that no question can be offered when nothing has been asked yet. The
            // conversation then starts directly at the ending branch, so the intro can still be
            // completed.
            if (root == null)
            {
                Plugin.Log?.LogError("[QuestDlg] " + Name + ": no opening question is available - check the Requires lists (question 1 must require nothing).");
                graph.primeNode = branch;
                return;
            }

            // The greeting is optional. A null or empty DialogueGreeting makes the first question
            // menu the starting node.
            if (!string.IsNullOrEmpty(DialogueGreeting))
            {
                var greeting = NpcDialogue.MakeVoicedLine(graph, Name, DialogueGreeting, "well met", 1.1f);
                graph.primeNode = greeting.Entry;
                NpcDialogue.ChainNodes(graph, greeting.Tail, root);
            }
            else
                graph.primeNode = root;
        }

        /// <summary>A choices node listing every question that has not been asked (asked = bits set in
        /// 'asked'), gated by its Requires; each one plays its answer and loops back here with that bit
        /// added. 'whenDone' is where answers flow once nothing is left.</summary>
        private MultipleChoiceNodeExt BuildMenu(Graph graph, int asked, Node whenDone, Dictionary<int, MultipleChoiceNodeExt> memo)
        {
            // Different orders that ask the same questions reach the same 'asked' mask. Example:
            // asking 2 then 3 and asking 3 then 2 both give mask 7, and both reuse the one node
            // built for 7.
            if (memo.TryGetValue(asked, out var existing))
                return existing;

            // Builds the list by walking Questions in order, so the menu shows prompts in array
            // order and not by Id.
            var available = new List<SL_QuestGiver.Line>();
            foreach (var q in Questions)
            {
                // Null entries are skipped, as are questions whose bit is already set in 'asked'.
                if (q == null || IsAsked(asked, q.Id)) continue;
                if (!RequirementsMet(asked, q)) continue;
                available.Add(q);
            }

            // Null tells the caller that this set of asked questions has nothing left to offer,
            // and the caller then routes to whenDone.
            if (available.Count == 0)
                return null;

            var texts = new string[available.Count];
            for (int i = 0; i < available.Count; i++)
                texts[i] = available[i].Prompt;

            var choice = NpcDialogue.MakeMultipleChoiceNode(graph, texts);
            // The node is stored before its branches are built, so the recursive calls below find
            // it instead of building a second copy. The recursion always ends, because each call
            // adds one bit to 'asked' and the mask never shrinks.
            memo[asked] = choice;

            var branches = new Node[available.Count];
            for (int i = 0; i < available.Count; i++)
            {
                var q = available[i];
                // Example with the default questions: from mask 1 (question 1 asked), questions 2
                // and 3 are offered. Picking 2 recurses with mask 3. Once all seven are asked
                // (mask 127) nothing is left, and the answer flows into whenDone.
                var after = BuildMenu(graph, asked | Bit(q.Id), whenDone, memo) ?? whenDone;
                branches[i] = BuildResponseChain(graph, q, after);
            }

            NpcDialogue.ConnectMultipleChoices(graph, choice, branches);
            return choice;
        }

        private Node BuildResponseChain(Graph graph, SL_QuestGiver.Line q, Node next)
        {
            // No prompt-text fallback: a question without responses goes straight on to the next node.
            if (q.Responses == null || q.Responses.Length == 0)
            {
                Plugin.Log?.LogWarning("[QuestDlg] Question " + q.Id + " ('" + q.Prompt + "') has no response text - the player would pick it and hear nothing.");
                return next;
            }

            // Responses and Audio are passed together and are expected to line up by index, one
            // voice bundle per passage.
            var chain = NpcDialogue.MakeVoicedRun(graph, Name, q.Responses, q.Audio, 1.1f);
            NpcDialogue.ChainNodes(graph, chain.Tail, next);
            return chain.Entry;
        }

        /// <summary>Bits index by <see cref="SL_QuestGiver.Line.Id"/>, so Requires names the question an
        /// answer unlocks by the same number it is listed under - readable and order-independent.</summary>
        private static int Bit(int id) => 1 << (id - 1);
        /// <summary>
        /// Bit maps Id 1 to bit 0, so Ids are meant to stay in the range 1 to 32. C# uses only the
        /// low five bits of an int shift count, so Id 33 would land on the same bit as Id 1.
        /// </summary>
        private static bool IsAsked(int asked, int id) => (asked & Bit(id)) != 0;

        /// <summary>
        /// Checks every listed Id against 'asked'. A single missing one hides the question.
        /// </summary>
        private static bool RequirementsMet(int asked, SL_QuestGiver.Line line)
        {
            // A null Requires and an empty array both mean the question is offered from the start.
            if (line.Requires == null) return true;

            for (int i = 0; i < line.Requires.Length; i++)
            {
                if (!IsAsked(asked, line.Requires[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Stage 1 menu. labels and targets are kept in step, so each label is connected to the
        /// node at the same index.
        /// </summary>
        private void BuildAccepted(Graph graph)
        {
            var labels = new System.Collections.Generic.List<string>();
            var targets = new System.Collections.Generic.List<Node>();

            // While escorting this character, the only option is "Wait here", which ends the
            // escort. Otherwise "Wait here" does nothing and "Let's go" starts the escort.
            if (QuestEscort.IsEscorting("ChampionsOfElatt_CandleKnight"))
            {
                labels.Add(WaitHereLabel);
                targets.Add(MakeQuestActionNode(graph, QuestActionType.EndEscort));
            }
            else
            {
                labels.Add(WaitHereLabel);
                targets.Add(MakeQuestActionNode(graph, QuestActionType.None));

                labels.Add(LetsGoLabel);
                targets.Add(MakeQuestActionNode(graph, QuestActionType.BeginEscort));
            }

            // Turning in the gavel is offered as an extra option, added after the escort options.
            if (RelicHunterQuest.PlayerHasGavel())
            {
                var resolveAction = MakeQuestActionNode(graph, QuestActionType.TurnInFirstWeapon);

                // The closing line depends on whether the player pledged during the intro. Only
                // the pledged version has a voice bundle; the unpledged one passes null audio.
                var closingLine = RelicHunterQuest.HasPledged
                    ? ClosingPledged
                    : ClosingUnpledged;
                var closing = NpcDialogue.MakeVoicedLine(graph, Name, closingLine,
                    RelicHunterQuest.HasPledged ? "take these records monsoons scribes" : null, 1.1f);
                var closingEntry = closing.Entry;
                NpcDialogue.ChainNodes(graph, closing.Tail, resolveAction);

                var entry = BuildStatementChain(graph, FoundItLines, closingEntry, CaberVoice.FoundIt) ?? closingEntry;

                labels.Add(FoundItLabel);
                targets.Add(entry);
            }

            var question = NpcDialogue.MakeMultipleChoiceNode(graph, labels.ToArray());
            NpcDialogue.ConnectMultipleChoices(graph, question, targets.ToArray());

            // The full speech plays only in the AntiqueField_Dungeon8 scene, and only while
            // HasMetAtDungeon is false. Anywhere else, or after that first meeting, the short
            // "What is it?" line plays.
            bool firstVisit = SceneManagerHelper.ActiveSceneName == "AntiqueField_Dungeon8"
                              && !RelicHunterQuest.HasMetAtDungeon;

            // The full speech on the first meeting in the dungeon, the short one otherwise
            var opener = NpcDialogue.MakeVoicedLine(graph, Name,
                firstVisit ? DungeonGreeting : DungeonGreetingAgain,
                firstVisit ? "youre here i’m grateful you came" : null, 1.1f);
            Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": stage-1 greeting is " + (firstVisit ? "the full dungeon speech" : "the short version") + " (scene=" + SceneManagerHelper.ActiveSceneName + ", metBefore=" + RelicHunterQuest.HasMetAtDungeon + ").");

            NpcDialogue.ChainNodes(graph, opener.Tail, question);
            graph.primeNode = opener.Entry;
        }

        /// <summary>
        /// The leyline question always offers a single answer. Its label and target depend on
        /// whether all the relics have been restored.
        /// </summary>
        private void BuildConflux(Graph graph)
        {
            Node branch;
            string yesLabel = ConfluxYesLabel;

            // With every relic restored, "Yes" plays ConfluxYesLines and then completes the relic
            // hunt. If those lines are empty, it goes straight to the action.
            if (RelicRestoration.AllRestored)
            {
                // The acknowledgement chain, split by bundle so each line is voiced
                var yesResolve = MakeQuestActionNode(graph, QuestActionType.CompleteRelicHunt);
                var yesEntry = BuildStatementChain(graph, ConfluxYesLines, yesResolve, CaberVoice.ConfluxYes);
                branch = yesEntry ?? yesResolve;
            }
            else
            {
                // With relics still missing, the one option is relabelled "No" and leads to a
                // waiting line that has no quest action, so the stage stays unchanged.
                yesLabel = ConfluxNoLabel;
                branch = NpcDialogue.MakeVoicedLine(graph, Name, ConfluxNoLine,
                    "i will remain here while you seek the rest", 1.1f).Entry;
                Plugin.Log?.LogMessage("[QuestDlg] " + Name + ": leyline conversation offers 'No' only - " + RelicRestoration.RestoredCount + "/" + RelicRestoration.Relics.Length + " weapons restored (" + RelicRestoration.Describe() + ").");
            }

            // The label and branch arrays each have one element, so the choice has exactly one
            // option.
            var question = NpcDialogue.MakeMultipleChoiceNode(graph, new[] { yesLabel });
            NpcDialogue.ConnectMultipleChoices(graph, question, new[] { branch });

            var greeting = NpcDialogue.MakeVoicedLine(graph, Name, ConfluxGreeting, CaberVoice.ConfluxGreeting, 1.1f);
            NpcDialogue.ChainNodes(graph, greeting.Tail, question);
            graph.primeNode = greeting.Entry;
        }

        /// <summary>
        /// The aftermath lines play, then RiteAftermathComplete runs.
        /// </summary>
        private void BuildAftermath(Graph graph)
        {
            var action = MakeQuestActionNode(graph, QuestActionType.RiteAftermathComplete);
            var entry = BuildStatementChain(graph, AftermathLines, action, CaberVoice.Aftermath);
            // If AftermathLines is empty, the action node is the start, and talking to the
            // character completes the aftermath at once.
            graph.primeNode = entry ?? action;
        }

        private void BuildAfterRite(Graph graph)
        {
            // After the rite, the conversation is a single statement with no choices and no quest
            // action.
            graph.primeNode = NpcDialogue.MakeStatementNode(graph, Name, AfterRiteLine);
        }

        private void BuildExaltedBladeWaiting(Graph graph)
        {
            var labels = new System.Collections.Generic.List<string>();
            var targets = new System.Collections.Generic.List<Node>();

            // Each item check adds one option. The player can hold both items, one of them, or
            // neither.
            bool hasCatalyst = RelicHunterQuest.PlayerHasItem(2000151);
            bool hasAscension = RelicHunterQuest.PlayerHasItem(RitualDirector.CatalystItemID);

            // Bringing the unrestored sword plays an explanation followed by the waiting line,
            // with no quest action, so the stage stays unchanged.
            if (hasCatalyst)
            {
                var waiting = NpcDialogue.MakeVoicedLine(graph, Name, ExaltedBladeWaitingLine, "restore the sword and bring it here", 1.1f).Entry;
                var rustedReply = NpcDialogue.MakeStatementNode(graph, Name, RustedCatalystLine);
                NpcDialogue.ChainNodes(graph, rustedReply, waiting);
                labels.Add(RustedCatalystLabel);
                targets.Add(rustedReply);
            }

            if (hasAscension)
            {
                labels.Add(RestoredCatalystLabel);
                targets.Add(BuildRitualBranch(graph));
            }

            // With neither item, there is no greeting and no menu; only the waiting line plays.
            if (labels.Count == 0)
            {
                graph.primeNode = NpcDialogue.MakeVoicedLine(graph, Name, ExaltedBladeWaitingLine, "restore the sword and bring it here", 1.1f).Entry;
                return;
            }

            var question = NpcDialogue.MakeMultipleChoiceNode(graph, labels.ToArray());
            NpcDialogue.ConnectMultipleChoices(graph, question, targets.ToArray());

            var greeting = NpcDialogue.MakeVoicedLine(graph, Name, ExaltedBladeGreetingLine,
                "well met friend have you restored", 1.1f);
            NpcDialogue.ChainNodes(graph, greeting.Tail, question);
            graph.primeNode = greeting.Entry;
        }

        /// <summary>
        /// Built from the ends back toward the start: the leaf lines and actions first, then the
        /// menus that lead to them. The node returned is the restored-catalyst line, which leads
        /// into the top menu.
        /// </summary>
        private Node BuildRitualBranch(Graph graph)
        {
            var confirm = NpcDialogue.MakeVoicedLine(graph, Name, RitualConfirmLine,
                "you are a true friend and a disciplined warrior i will stay close", 1.1f);
            NpcDialogue.ChainNodes(graph, confirm.Tail,
                MakeQuestActionNode(graph, QuestActionType.PlayerPerformsRitual));
            var reconsider = NpcDialogue.MakeStatementNode(graph, Name, RitualReconsiderLine);
            NpcDialogue.ChainNodes(graph, reconsider,
                MakeQuestActionNode(graph, QuestActionType.CaberPerformsRitual));

            var confirmChoice = NpcDialogue.MakeMultipleChoiceNode(graph, new[] { RitualConfirmLabel, RitualReconsiderLabel });
            NpcDialogue.ConnectMultipleChoices(graph, confirmChoice, new Node[] { confirm.Entry, reconsider });

            var performPrompt = NpcDialogue.MakeVoicedLine(graph, Name, PerformRitualLine, "are you sure whatever happens", 1.1f);
            NpcDialogue.ChainNodes(graph, performPrompt.Tail, confirmChoice);

            var standWithYou = NpcDialogue.MakeVoicedLine(graph, Name, StandWithYouLine,
                "you are a true friend and a disciplined warrior stay close we will only have but a moment", 1.1f);
            NpcDialogue.ChainNodes(graph, standWithYou.Tail,
                MakeQuestActionNode(graph, QuestActionType.CaberPerformsRitual));

            // "Not yet" runs an action node with no quest effect, so the conversation ends and the
            // stage stays unchanged.
            var notYetAction = MakeQuestActionNode(graph, QuestActionType.None);

            // Three options: standing guard leads straight to CaberPerformsRitual, performing it
            // leads to the confirmation prompt, and "Not yet" leads to the no-op action.
            var top = NpcDialogue.MakeMultipleChoiceNode(graph, new[] { StandWithYouLabel, PerformRitualLabel, RitualNotYetLabel });
            NpcDialogue.ConnectMultipleChoices(graph, top, new Node[] { standWithYou.Entry, performPrompt.Entry, notYetAction });

            var restored = NpcDialogue.MakeVoicedLine(graph, Name, RestoredCatalystLine,
                "youve done it the catalyst is ready", 1.1f);
            NpcDialogue.ChainNodes(graph, restored.Tail, top);

            return restored.Entry;
        }

        // A voiced run of lines (one bundle per line) leading into 'next'; null when there are no lines.
        private Node BuildStatementChain(Graph graph, string[] lines, Node next, string[] bundles = null)
        {
            // Returning null instead of 'next' lets callers tell that there were no lines and
            // choose their own fallback with ??.
            if (lines == null || lines.Length == 0)
                return null;

            // Lines and bundles line up by index. Bundles may be null, as in the default argument.
            var chain = NpcDialogue.MakeVoicedRun(graph, Name, lines, bundles, 1.1f);
            NpcDialogue.ChainNodes(graph, chain.Tail, next);
            return chain.Entry;
        }

        /// <summary>
        /// By default the action grants recipes and does not pledge; only the intro send-offs
        /// override these defaults.
        /// </summary>
        private static ActionNode MakeQuestActionNode(Graph graph, QuestActionType action, bool grantRecipes = true, bool pledged = false)
        {
            var node = graph.AddNode<ActionNode>();
            // The dialogue action carries the quest action type and both flags, and acts on them
            // when the node is reached.
            node.action = new QuestDialogueAction { Action = action, GrantRecipes = grantRecipes, Pledged = pledged };
            return node;
        }

        /// <summary>
        /// The hiring conversation as an open-ended list of questions. "Requires" names the other
        /// question(s) that must already be asked before this one is offered - empty for a question the
        /// player always sees.
        /// </summary>
        public Line[] Questions = {
            new Line
            {
                // Ids are the bit positions used by BuildMenu and are referenced by Requires. With
                // these lists, the player can only ever start with question 1, questions 5 and 6
                // wait for 1 to 4, and question 7 closes the set.
                Id = 1,
                Requires = new int[0],
                Prompt = "Who are you?",
                Audio = new[] { "i am paladin caber" },
                Responses = new[]
                {
                    "I am Paladin Caber, last of Elatt's relic hunters. We scoured Aurai for tools to turn the Scourge's tide. My order is gone. I remain.",
                }
            },
            new Line
            {
                Id = 2,
                Requires = new[] { 1 },
                Prompt = "What did you find?",
                Audio = new[] { "we uncovered truths about elatts origin" },
                Responses = new[]
                {
                    "We uncovered truths about Elatt's origin... knowledge with the potential to shift the war against the Scourge.",
                }
            },
            new Line
            {
                Id = 3,
                Requires = new[] { 1 },
                Prompt = "Why are you here?",
                Audio = new[] { "with my order fallen the mission rests on me" },
                Responses = new[]
                {
                    "With my order fallen, the mission rests on me. I volunteered to escort our scholars to the Antique Field... and to face the place where one of my brothers fell.",
                }
            },
            new Line
            {
                Id = 4,
                Requires = new[] { 1, 2 },
                Prompt = "What was this knowledge?",
                Audio = new[] { "insight into elatt’s ascension" },
                Responses = new[]
                {
                    "Insight into Elatt's ascension... a foundation of power that could grant us an edge against the Scourge.",
                }
            },
            new Line
            {
                Id = 5,
                Requires = new[] { 1, 2, 3, 4 },
                Prompt = "How did you make these weapons?",
                Audio = CaberVoice.HowMade,
                Responses = new[]
                {
                    "Through disciplined study, we refined a method echoing Elatt's ascension. We already could wound the Scourge... but these forged armaments truly destroy them, purifying the ground with every strike.",
                    "Ascension demands a focused mana blast and absolute will. Weapons lack both, so the wielder must sacrifice life‑essence to imbue the weapon with their will and absorb the leaking corrupt mana. It is... perilous.",
                }
            },
            new Line
            {
                Id = 6,
                Requires = new[] { 1, 2, 3, 4 },
                Prompt = "What happened to your Order?",
                Audio = new[] { "we split across aurai" },
                Responses = new[]
                {
                    "We split across Aurai, each performing the ritual at separate leylines. The process enraged the Scourge and drew an Immaculate beyond Elatt's protection. It hunted my order down, one by one. My own blade shattered mid-ritual... that failure is the only reason I survived.",
                }
            },
            new Line
            {
                Id = 7,
                Requires = new[] { 1, 2, 3, 4, 5, 6 },
                Prompt = "What now?",
                Audio = new[] { "i seek now to avenge my fallen" },
                Responses = new[]
                {
                    "I seek now to avenge my fallen brothers and sisters. This immaculate of incomprehensible power... whatever it is... needs taken down. I believe I know how to draw it out and end things once and for all",
                }
            },
        };

        /// <summary>
        /// The closing choice of the intro: each prompt leads to its own voiced response, then completes
        /// the intro with its own recipe grant and pledge.
        /// </summary>
        public SendOff[] SendOffs =
        {
            new SendOff
            {
                // Each entry becomes one option in the intro's final choice. Audio is a single
                // bundle for the whole response.
                GrantsRecipes = false,
                Pledges = true,
                Prompt = "I want to help",
                Audio = "then help me avenge them",
                Response = "Then help me avenge them. First, we recover the first of the four holy weapons. Meet me at the Compromised Mana Transfer Station. I'll be taking the mana train there. You should do the same. Meet me when you step off and come well armed."
            },
            new SendOff
            {
                GrantsRecipes = true,
                Pledges = false,
                Prompt = "Good luck",
                Audio = "before you depart take these records",
                Response = "Before you depart, take these records. Monsoon's scribes tracked every mission my order undertook, I stole the final accounts. I leave soon, and I may not return. If I fall, bring these back to Monsoon and pray someone else read them... and carry my vengeance forward."
            },
        };

        /// <summary>
        /// Used for every stage-1 greeting except the first one in the dungeon.
        /// </summary>
        public string DungeonGreetingAgain = "What is it?";

        public string DungeonGreeting =
            "You're here... I'm grateful you came. You carry yourself with honor. The Scourge is just ahead... this is where one of my brothers was supposed to perform the ritual. Let's try and find him.";

        public string WaitHereLabel = "Wait here";
        public string LetsGoLabel = "Let's go";

        /// <summary>
        /// Label used in stage 1; the intro uses AlreadyFoundLabel for the same hand-in.
        /// </summary>
        public string FoundItLabel = "I found this...";
        public string AlreadyFoundLabel = "I think I already found it";

        /// <summary>
        /// Spoken before the closing line in both places where the gavel is handed in.
        /// </summary>
        public string[] FoundItLines =
        {
            "It's done. The weapon... even tainted, still carries the echo of our ritual. My brother paid dearly for this. Discipline held him to the end.",
            "Keep it close. Its power is dormant, but its purpose remains."
        };

        /// <summary>
        /// Used for both the intro hand-in and the pledged stage-1 hand-in. Its voice bundle is
        /// chosen in code.
        /// </summary>
        public string ClosingPledged =
            "Take these records. Monsoon's scribes tracked our missions... I stole the last accounts. Restore the four relic weapons my order forged. I'll meet you at the leyline under Conflux Mountain once you've done the impossible, and we'll plan the final step.";

        public string ClosingUnpledged =
            "Restore the four relic weapons my order forged. I'll meet you at the leyline under Conflux Mountain once you've done the impossible, and we'll plan the final step.";

        public string ConfluxGreeting = "Well met. I'm glad you still breathe. Do you carry the four restored holy weapons?";

        /// <summary>
        /// The one option shown at the leyline while relics are still missing.
        /// </summary>
        public string ConfluxNoLabel = "No";

        public string ConfluxNoLine =
            "I will remain here while you seek the rest. Discipline demands patience.";

        public string ConfluxYesLabel = "Yes";

        /// <summary>
        /// Each entry is voiced through the bundle at the same index in CaberVoice.ConfluxYes.
        /// </summary>
        public string[] ConfluxYesLines =
        {
            "I never thought I'd see our work gathered again. You've done the impossible, friend. Now... the final step. We perform the rites of ascension, draw out the Scourge, and forge a blade capable of killing the Immaculate. For that, we need a perfect catalyst.",
            "I recall a sword atop the mountain... once legendary, now petrified in stone. It may serve as the catalyst, but its condition is dire. If it can be restored to its prime, we can use it to forge Elatt's blade of legend. Then everything falls into place.",
            "Restore the sword and bring it here. I will be here when you return."
        };

        /// <summary>
        /// The same text is also the last entry of ConfluxYesLines.
        /// </summary>
        public string ExaltedBladeWaitingLine = "Restore the sword and bring it here. I will be here when you return.";

        public string ExaltedBladeGreetingLine = "Well met friend. Have you restored the mountain blade?";
        public string RustedCatalystLabel = "I retrieved the sword.";
        public string RustedCatalystLine = "It isn't good enough in its current condition. It needs restored to its former glory to withstand the ritual of ascension.";
        public string RestoredCatalystLabel = "I retrieved and restored the sword.";
        public string RestoredCatalystLine = "You've done it. The catalyst is ready... but I must ask... are you? The ritual is perilous. I would not have reached this point without you. Will you stand with me as I perform it? Together, we may stand a chance against what comes next.";
        public string StandWithYouLabel = "I will stand guard while you perform the ritual.";
        public string StandWithYouLine = "You are a true friend and a disciplined warrior. Stay close. We will only have but a moment before the Immaculate appears";
        public string PerformRitualLabel = "I'll perform the ritual";
        public string PerformRitualLine = "Are... you sure? Whatever happens to you cannot be undone... I don't fault you if you change your mind";
        public string RitualConfirmLabel = "I'm sure";
        public string RitualConfirmLine = "You are a true friend and a disciplined warrior. I shall stay close. We will only have but a moment before the Immaculate appears. Perform the ritual up on the ledge when you're ready.";
        public string RitualReconsiderLabel = "On second thought, you should perform the ritual.";
        public string RitualReconsiderLine = "Stay close. We will only have but a moment before the Immaculate appears";
        public string RitualNotYetLabel = "Not yet.";

        public string[] AftermathLines =
        {
            "By Elatt... we've done it. The blade lives. Our order's purpose endures through us.",
            "Hold fast... celebration must wait. The ascension's light has already drawn attention.",
            "The air shifts... the Scourge feels this power.",
            "Stay close... This weapon is our triumph, but it is also a beacon. Steel yourself. The Immaculate approaches."
        };

        public string AfterRiteLine = "Let's end this.";

        public string CompletedLabel = "That hammer treating you well?";
        public string CompletedLine = "Better than it treated its last owner. Our business is settled, friend.";
        /// <summary>
        /// XmlSerializer skips these fields, so they are not read from a template's XML and have to
        /// be set in code. The -1 values are passed to FollowerStats.Apply as they are.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public float FollowerHealth = -1f;
        [System.Xml.Serialization.XmlIgnore]
        public float FollowerStamina = -1f;
        [System.Xml.Serialization.XmlIgnore]
        public float FollowerMana = -1f;
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<int> SkillIDs = new System.Collections.Generic.List<int>();
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<string> SkillNames = new System.Collections.Generic.List<string>();
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<int> SelfCastSkillIDs = new System.Collections.Generic.List<int>();
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<int> RangedSkillIDs = new System.Collections.Generic.List<int>();
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<string> PermanentStatusIdentifiers = new System.Collections.Generic.List<string>();
        [System.Xml.Serialization.XmlIgnore]
        public bool Unkillable = true;

        public class Line
        {
            /// <summary>
            /// Must be unique among Questions, because it selects the bit that marks the question
            /// as asked.
            /// </summary>
            public int Id;
            public string Prompt;
            /// <summary>What Caber says in answer - one <i>passage</i> per entry.</summary>
            public string[] Responses;

            /// <summary>Question Ids that must already have been asked before this one is offered at all - an empty
            /// array asks for nothing first.</summary>
            public int[] Requires;

            /// <summary>The voice bundle each response line is spoken through, index-aligned with
            /// <see cref="Responses"/>.</summary>
            public string[] Audio;
        }

        /// <summary>
        /// One option in the intro's closing choice, with the flags that are passed to
        /// CompleteIntro.
        /// </summary>
        public class SendOff
        {
            public string Prompt;
            public string Response;
            public string Audio;
            public bool Pledges;
            /// <summary>
            /// Defaults to true, so a send-off grants recipes unless it says otherwise; Pledges
            /// defaults to false.
            /// </summary>
            public bool GrantsRecipes = true;
        }
    }
}
