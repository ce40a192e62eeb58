/*
 * Template for an ordinary talking NPC. ApplyToCharacter runs the SideLoader base setup, keeps the
 * character from falling and hides its health bar. If a backpack is set, it attaches
 * NpcBackpackEquip. It then queues the interaction build on NpcBuildQueue. When that queued job
 * runs and a greeting is set, BuildDialogue takes a talker from the trainer template, clears its
 * graph and makes the greeting the prime node. If there are option labels, a menu follows the
 * greeting, with one response statement per option. SetStats disables the CharacterStats component
 * instead of applying stats.
 */
using SideLoader;
using System.Xml.Serialization;
using UnityEngine;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace Champions_of_Elatt.NPCs
{
    public class SL_NpcCharacter : SL_Character
    {
        /// <summary>
        /// Both IDs start as NoItem, so no backpack component is added unless code sets them.
        /// </summary>
        [XmlIgnore]
        public int NpcBackpackID = NoItem;
        [XmlIgnore]
        public int NpcBackpackLanternID = NoItem;

        public string DialogueGreeting;
        public string[] DialogueOptionLabels;
        public string[] DialogueOptionResponses;

        public const int NoItem = -1;

        /// <summary>
        /// Both NoItem (-1) and 0 count as no item.
        /// </summary>
        protected static bool HasItem(int itemID) => itemID != NoItem && itemID != 0;

        /// <summary>
        /// The base SetStats is not called. If a CharacterStats component exists, it is simply
        /// disabled.
        /// </summary>
        public override void SetStats(Character character)
        {
            CharacterStats characterStats = character.GetComponent<CharacterStats>();
            if (characterStats)
            {
                characterStats.enabled = false;
            }
        }

        public override void ApplyToCharacter(Character character, bool loadingFromSave)
        {
            Plugin.Log?.LogMessage($"[NpcPerf] {NpcPerf.Role} ARRIVED '{Name}' (frame {Time.frameCount})");
            NpcPerf.Time($"SL base ApplyToCharacter '{Name}'", () => base.ApplyToCharacter(character, loadingFromSave));

            character.NoFall = true;
            NpcHealthBarSuppressor.Suppress(character);

            if (HasItem(NpcBackpackID))
            {
                var equip = character.gameObject.AddComponent<NpcBackpackEquip>();
                equip.Owner = character;
                equip.BackpackID = NpcBackpackID;
                equip.LanternID = NpcBackpackLanternID;
            }

            // The job runs later, so the closure re-checks the character. Unity's null check is
            // also true for a destroyed object, so a character destroyed before the job runs is
            // skipped.
            NpcBuildQueue.Enqueue($"interaction:{Name}", () =>
            {
                if (character != null)
                {
                    BuildInteraction(character);
                }
            });
        }

        /// <summary>
        /// Without a greeting, no dialogue is built and the GameObject is not activated here.
        /// </summary>
        protected virtual void BuildInteraction(Character character)
        {
            if (!string.IsNullOrEmpty(DialogueGreeting))
            {
                BuildDialogue(character);
            }
        }

        private void BuildDialogue(Character character)
        {
            var talkerGO = NpcDialogue.AssignTrainerTemplate(character.transform);
            var graph = NpcDialogue.GetDialogueGraph(talkerGO);
            NpcDialogue.SetupActor(talkerGO, graph, Name);
            // Existing nodes are cleared before the greeting is created, so the new prime node is
            // the first node of a fresh graph.
            graph.allNodes.Clear();
            var prime = NpcDialogue.MakeStatementNode(graph, Name, DialogueGreeting);
            graph.primeNode = prime;

            if (DialogueOptionLabels != null && DialogueOptionLabels.Length > 0)
            {
                var menu = NpcDialogue.MakeMultipleChoiceNode(graph, DialogueOptionLabels);

                Node[] responseNodes = new Node[DialogueOptionLabels.Length];
                for (int i = 0; i < DialogueOptionLabels.Length; i++)
                {
                    // Responses are matched to labels by index. Labels without a response get
                    // "...", and extra responses are ignored. For example, 3 labels with 2
                    // responses gives a third option that answers "...".
                    string response = (DialogueOptionResponses != null && i < DialogueOptionResponses.Length)
                        ? DialogueOptionResponses[i]
                        : "...";
                    responseNodes[i] = NpcDialogue.MakeStatementNode(graph, Name, response);
                }

                NpcDialogue.ChainNodes(graph, prime, menu);
                NpcDialogue.ConnectMultipleChoices(graph, menu, responseNodes);
            }

            // The character's GameObject is activated only after its dialogue graph is wired.
            character.gameObject.SetActive(true);
        }
    }
}
