/*
 * Sets up a trainer NPC and builds its dialogue graph. ApplyToCharacter runs the base trainer
 * setup, keeps the character from falling, hides its health bar and attaches a
 * TrainerDialogueRebuilder that holds this template and the character. That component later calls
 * RebuildDialogueWithChoices. The rebuild clears the graph and wires it in this order: an optional
 * greeting audio node, then the greeting, then a menu. The menu's first choice leads to the train
 * node and each other choice leads to a question's answer. After an answer, the player gets a menu
 * without that question. Row, Slot and Breakthrough are small builders for skill tree rows.
 */
using SideLoader;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// A question and answer pair shown as one menu choice. A non-empty AudioBundle puts an audio
    /// node before the answer statement.
    /// </summary>
    public class DialogueQA
    {
        public string Question;
        public string Answer;
        public string AudioBundle;
        public DialogueQA() { }
        public DialogueQA(string question, string answer, string audioBundle = null)
        {
            Question = question;
            Answer = answer;
            AudioBundle = audioBundle;
        }
    }

    public class SL_DialogueTrainer : SL_CharacterTrainer
    {
        /// <summary>
        /// These three fields are kept out of the template's XML serialization.
        /// </summary>
        [XmlIgnore]
        public string TrainOptionLabel = "I would like to train with you.";

        [XmlIgnore]
        public List<DialogueQA> ExtraDialogue = new List<DialogueQA>();

        [XmlIgnore]
        public string GreetingAudioBundle;

        /// <summary>A row of a trainer's skill tree.</summary>
        internal static SL_SkillRow Row(int index, params SL_SkillSlot[] slots)
        {
            // The slots are copied into a new list, so later changes to the params array do not
            // reach the row.
            return new SL_SkillRow { RowIndex = index, Slots = new List<SL_BaseSkillSlot>(slots) };
        }

        /// <summary>A slot; a requirement is the (row, column) of the skill it builds on.</summary>
        internal static SL_SkillSlot Slot(int column, int skillID, int cost, Vector2? requires = null)
        {
            var slot = new SL_SkillSlot { ColumnIndex = column, SkillID = skillID, SilverCost = cost };
            // RequiredSkillSlot is only written when a requirement is given, so a slot with no
            // requirement keeps the SL_SkillSlot default.
            if (requires.HasValue) slot.RequiredSkillSlot = requires.Value;
            return slot;
        }

        /// <summary>
        /// Same as Slot but flagged Breakthrough, and it takes no requirement argument.
        /// </summary>
        internal static SL_SkillSlot Breakthrough(int column, int skillID, int cost)
        {
            var slot = Slot(column, skillID, cost);
            slot.Breakthrough = true;
            return slot;
        }

        /// <summary>
        /// The dialogue is not built here: the base setup runs first, and the added component
        /// starts the rebuild once its Start runs.
        /// </summary>
        public override void ApplyToCharacter(Character character, bool loadingFromSave)
        {
            Plugin.Log?.LogMessage($"[NpcPerf] {NpcPerf.Role} ARRIVED trainer '{Name}' (frame {Time.frameCount})");
            NpcPerf.Time($"SL_CharacterTrainer base '{Name}'",
                () => base.ApplyToCharacter(character, loadingFromSave));

            character.NoFall = true;
            NpcHealthBarSuppressor.Suppress(character);

            // Template and Owner are set right after AddComponent. Rebuild returns early while
            // either is null, and Start runs after this method returns.
            var rebuilder = character.gameObject.AddComponent<TrainerDialogueRebuilder>();
            rebuilder.Template = this;
            rebuilder.Owner = character;
        }

        public void RebuildDialogueWithChoices(Character character)
        {
            // Both components are looked up among the children. If either is missing, or the graph
            // is null, the method logs and leaves the graph untouched.
            var controller = character.GetComponentInChildren<DialogueTreeController>();
            var trainer = character.GetComponentInChildren<Trainer>();

            if (controller == null || trainer == null)
            {
                Plugin.Log?.LogMessage($"[TrainerDlg] {Name}: ABORT - controller={controller != null} trainer={trainer != null} (charGO={character.gameObject.GetInstanceID()})");
                return;
            }

            var graph = controller.graph;
            if (graph == null)
            {
                Plugin.Log?.LogMessage($"[TrainerDlg] {Name}: ABORT - graph null (charGO={character.gameObject.GetInstanceID()})");
                return;
            }

            Plugin.Log?.LogMessage($"[TrainerDlg] {Name}: rebuild START charGO={character.gameObject.GetInstanceID()} controllerGO={controller.gameObject.GetInstanceID()} graphID={graph.GetInstanceID()} nodesBefore={graph.allNodes.Count}");

            // Every existing node is dropped, so all nodes used below, including the train node,
            // are created fresh on this graph.
            graph.allNodes.Clear();

            var trainNode = NpcDialogue.MakeTrainNode(graph, trainer);
            // A null ExtraDialogue counts as zero questions, so every menu then holds only the
            // train option.
            int questionCount = ExtraDialogue != null ? ExtraDialogue.Count : 0;
            // entries[i] is where a menu choice for question i jumps: the audio node when the
            // question has audio, otherwise the answer statement. answerStatements[i] is always
            // the statement, and the follow-up menu hangs from it.
            Node[] entries = new Node[questionCount];
            StatementNodeExt[] answerStatements = new StatementNodeExt[questionCount];
            for (int i = 0; i < questionCount; i++)
            {
                var qa = ExtraDialogue[i];
                answerStatements[i] = NpcDialogue.MakeStatementNode(graph, Name, qa.Answer);

                if (!string.IsNullOrEmpty(qa.AudioBundle))
                {
                    var entry = NpcDialogue.MakeAudioNode(graph, qa.AudioBundle);
                    NpcDialogue.ChainNodes(graph, entry, answerStatements[i]);
                    entries[i] = entry;
                }
                else
                {
                    entries[i] = answerStatements[i];
                }
            }

            // -1 matches no index, so the root menu lists every question.
            MultipleChoiceNodeExt rootMenu = BuildMenu(graph, trainNode, entries, exclude: -1);

            // Each answer chains to its own menu with that question left out, giving one menu per
            // question plus the root. For example, with questions A, B and C, the menu after A's
            // answer reads train, B, C, and picking B jumps to entries[1].
            for (int i = 0; i < questionCount; i++)
            {
                var replyMenu = BuildMenu(graph, trainNode, entries, exclude: i);
                NpcDialogue.ChainNodes(graph, answerStatements[i], replyMenu);
            }

            // InitialDialogue comes from the base trainer template and is used as the greeting
            // text.
            var greeting = NpcDialogue.MakeStatementNode(graph, Name, InitialDialogue);

            // With greeting audio, the audio node becomes the prime node and plays before the
            // greeting. Otherwise the greeting itself is the prime node.
            if (!string.IsNullOrEmpty(GreetingAudioBundle))
            {
                var audioNode = NpcDialogue.MakeAudioNode(graph, GreetingAudioBundle);
                graph.primeNode = audioNode;
                NpcDialogue.ChainNodes(graph, audioNode, greeting, rootMenu);
            }
            else
            {
                graph.primeNode = greeting;
                NpcDialogue.ChainNodes(graph, greeting, rootMenu);
            }

            Plugin.Log?.LogMessage($"[TrainerDlg] {Name}: rebuild DONE graphID={graph.GetInstanceID()} nodesAfter={graph.allNodes.Count} prime={(graph.primeNode != null ? graph.primeNode.GetType().Name : "null")}");
        }

        /// <summary>
        /// The train option is always first; question labels follow in ExtraDialogue order, and the
        /// entries array must line up index for index with ExtraDialogue.
        /// </summary>
        private MultipleChoiceNodeExt BuildMenu(Graph graph, Node trainNode, Node[] entries, int exclude)
        {
            // labels and targets are filled in step, so label k leads to targets[k]. Skipping the
            // excluded index in both lists keeps them aligned. For example, with 3 questions and
            // exclude 1, labels are [train, Q0, Q2] and targets are [trainNode, entries[0],
            // entries[2]].
            var labels = new List<string> { TrainOptionLabel };
            var targets = new List<Node> { trainNode };
            for (int i = 0; i < entries.Length; i++)
            {
                if (i == exclude) continue;
                labels.Add(ExtraDialogue[i].Question);
                targets.Add(entries[i]);
            }

            var menu = NpcDialogue.MakeMultipleChoiceNode(graph, labels.ToArray());
            NpcDialogue.ConnectMultipleChoices(graph, menu, targets.ToArray());
            return menu;
        }
    }
}
