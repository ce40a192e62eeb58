/*
 * Builds NodeCanvas dialogue for NPCs from the game's trainer and merchant templates. A template
 * is cloned under a parent, its graph is fetched and its actor renamed, then action, statement and
 * choice nodes are added and linked with ChainNodes or ConnectMultipleChoices. Voiced pairs an
 * entry node with a tail node, so a voice node plus its statement chains as one unit. At runtime,
 * ForceDialogue finds the NPC's DialogueStarter, blocks the player's input, starts the
 * conversation and polls IsTalking against deadlines. WaitWhileTalking uses the same check with a
 * settle window.
 */
namespace Champions_of_Elatt.NPCs;

using System;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Tasks.Actions;
using NodeCanvas.Framework;
using System.Collections;
using UnityEngine;
using SideLoader;

internal static class NpcDialogue
{
    public class Voiced
    {
        /// <summary>
        /// The node that incoming links connect to; for an unvoiced line it is the statement
        /// itself, the same as Tail.
        /// </summary>
        public Node Entry;
        /// <summary>
        /// The node that outgoing links leave from; always the statement.
        /// </summary>
        public Node Tail;
    }

    public static GameObject AssignTrainerTemplate(Transform parent)
    {
        GameObject template = UnityEngine.Object.Instantiate<GameObject>(Resources.Load<GameObject>("editor/templates/TrainerTemplate"));
        // Parent is set first, then the world position and rotation are copied, so the clone sits
        // exactly at the parent's origin.
        template.transform.parent = parent;
        template.transform.position = parent.position;
        template.transform.rotation = parent.rotation;
        return template;
    }

    public static GameObject AssignMerchantTemplate(Transform parent)
    {
        GameObject template = UnityEngine.Object.Instantiate<GameObject>(Resources.Load<GameObject>("editor/templates/MerchantTemplate"));
        template.transform.parent = parent;
        template.transform.position = parent.position;
        template.transform.rotation = parent.rotation;
        return template;
    }

    public static Graph GetDialogueGraph(GameObject template)
    {
        return template.GetComponentInChildren<DialogueTreeController>().graph;
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeTrainNode(Graph graph, Trainer trainer)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        TrainDialogueAction action = new TrainDialogueAction()
        {
            Trainer = new BBParameter<Trainer>(trainer),
            PlayerCharacter = new BBParameter<Character>() { name = "gInstigator" }
        };
        node.action = action;
        return node;
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeShopNode(Graph graph, Merchant merchant)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        ShopDialogueAction action = new ShopDialogueAction()
        {
            Merchant = new BBParameter<Merchant>(merchant),
            PlayerCharacter = new BBParameter<Character>() { name = "gInstigator" }
        };
        node.action = action;
        return node;
    }

    public static void SetupActor(GameObject template, Graph graph, string name)
    {
        DialogueActor actor = template.GetComponentInChildren<DialogueActor>();
        actor.SetName(name);

        // Reads the private _actorParameters list through SideLoader reflection; if the graph is
        // not a DialogueTree or the field is not that list, only the DialogueActor is renamed.
        if (SideLoader.At.GetField(graph as DialogueTree, "_actorParameters") is not List<DialogueTree.ActorParameter> parameters)
        {
            return;
        }

        // Only the first actor parameter is rebound; an empty list leaves the graph unchanged.
        if (parameters.Count > 0)
        {
            parameters[0].actor = actor;
            parameters[0].name = name;
        }
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeAudioNode(Graph graph, string bundleName)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        PlayDialogueAudioAction action = new PlayDialogueAudioAction();
        // Volume is left at the action's own default.
        action.Bundle = bundleName;
        node.action = action;
        return node;
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeVoiceNode(Graph graph, string bundleName, float volume)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        PlayDialogueAudioAction action = new PlayDialogueAudioAction();
        action.Bundle = bundleName;
        action.Volume = volume;
        node.action = action;
        return node;
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeVoiceNode(Graph graph, string[] bundleNames, float volume)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        node.action = new PlayDialogueAudioAction { Bundles = bundleNames, Volume = volume };
        return node;
    }

    // Waits for a conversation to begin (up to startTimeout), then until it has stayed closed for
    // the settle time, so a brief close-and-reopen is not taken as the end of it.
    private const float CloseSettleSeconds = 0.4f;
    /// <summary>
    /// If no conversation begins within startTimeout, it still enters the settle loop. With the
    /// defaults of 5 s and 0.4 s, a dialogue that never opens ends the wait about 5.4 s after the
    /// call.
    /// </summary>
    public static IEnumerator WaitWhileTalking(Character player, GraphOwner controller,
        float startTimeout = 5f, float settleSeconds = -1f)
    {
        // Real time is used so that a change in Time.timeScale does not stretch or stall the
        // deadlines.
        float start = Time.realtimeSinceStartup;
        while (!IsTalking(player, controller) && Time.realtimeSinceStartup - start < startTimeout)
        { yield return null; }

        // A negative value, the default -1, selects CloseSettleSeconds; 0 ends the wait on the
        // first closed frame.
        float settle = settleSeconds >= 0f ? settleSeconds : CloseSettleSeconds;
        float shutSince = -1f;
        while (true)
        {
            // Any talking frame resets the timer, so a close of 0.2 s followed by a reopen does
            // not end the wait.
            if (IsTalking(player, controller)) { shutSince = -1f; }
            else
            {
                if (shutSince < 0f) { shutSince = Time.realtimeSinceStartup; }
                if (Time.realtimeSinceStartup - shutSince >= settle) { yield break; }
            }
            yield return null;
        }
    }

    private static bool IsTalking(Character player, GraphOwner controller)
    {
        // The player's dialogue UI decides when there is one; the controller only otherwise.
        try
        {
            // An exception while reading the UI falls through to the controller check.
            if (player != null && player.CharacterUI != null)
            { return player.CharacterUI.IsDialogueInProgress; }
        }
        catch { }
        return controller != null && controller.isRunning;
    }

    public static Voiced MakeVoicedLine(Graph graph, string speaker, string text, string bundle, float volume)
    {
        // A null or empty bundle becomes a null array, which yields an unvoiced line.
        return MakeVoicedLine(graph, speaker, text, string.IsNullOrEmpty(bundle) ? null : new string[] { bundle }, volume);
    }

    // A statement, preceded by a voice node when there is audio for it.
    public static Voiced MakeVoicedLine(Graph graph, string speaker, string text, string[] bundles, float volume)
    {
        StatementNodeExt statement = MakeStatementNode(graph, speaker, text);
        // With no bundles, both Entry and Tail are the statement; otherwise the chain is voice
        // node then statement, with the voice node as Entry.
        if (bundles == null || bundles.Length == 0)
        {
            return new Voiced { Entry = statement, Tail = statement };
        }
        NodeCanvas.DialogueTrees.ActionNode voice = MakeVoiceNode(graph, bundles, volume);
        ChainNodes(graph, new Node[] { voice, statement });
        return new Voiced { Entry = voice, Tail = statement };
    }

    public static Voiced MakeVoicedRun(Graph graph, string speaker, string[] texts, string[] bundles, float volume)
    {
        // Returns null for no texts, so callers must check before using Entry or Tail.
        if (texts == null || texts.Length == 0) { return null; }

        Voiced first = null;
        Voiced last = null;
        for (int i = 0; i < texts.Length; i++)
        {
            // A missing bundle leaves that line unvoiced; with 3 texts and 1 bundle, only the
            // first line has a voice node.
            string bundle = bundles != null && i < bundles.Length ? bundles[i] : null;
            Voiced line = MakeVoicedLine(graph, speaker, texts[i], bundle, volume);
            if (first == null) { first = line; }
            else { ChainNodes(graph, new Node[] { last.Tail, line.Entry }); }
            last = line;
        }
        return new Voiced { Entry = first.Entry, Tail = last.Tail };
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeChatterNode(Graph graph, string npcUID)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        node.action = new NpcChatterAction { NpcUID = npcUID };
        return node;
    }

    // Deadlines are measured in real seconds.
    private const float ForceDialogueTimeout = 8f;
    private const float DialogueOpenTimeout = 5f;
    private const float MaxDialogueSeconds = 600f;

    // Opens a dialogue with a specific NPC and holds the player's input while it runs. The
    // dialogue host is resolved once and kept; if no conversation opens, or one never closes,
    // the player is released.
    public static IEnumerator ForceDialogue(Character npc, Character player, Action<bool> onFinished = null)
    {
        if (npc == null || player == null) { yield break; }

        DialogueStarter starter = null;
        GraphOwner controller = null;
        float resolveStart = Time.realtimeSinceStartup;
        // Polls every frame for up to 8 s for a DialogueStarter, including inactive children,
        // whose DialogueController is set.
        while (Time.realtimeSinceStartup - resolveStart < ForceDialogueTimeout)
        {
            // If the NPC is destroyed while resolving, the routine exits before any input is
            // blocked.
            if (npc == null) { yield break; }
            starter = npc.GetComponentInChildren<DialogueStarter>(true);
            if (starter != null && starter.DialogueController != null) { controller = starter.DialogueController; break; }
            yield return null;
        }

        if (starter == null || controller == null)
        {
            Plugin.Log?.LogWarning($"[Dialogue] '{npc.Name}' has no dialogue host - not opening.");
            yield break;
        }

        // Block before opening; every exit past this point unblocks.
        player.BlockInput(true);
        try
        {
            // onFinished is passed to StartDialogue and is never invoked by this routine itself.
            starter.StartDialogue(player, onFinished, true);

            // Did anything actually open? If not, holding the player for the full deadline is a freeze.
            float openDeadline = Time.realtimeSinceStartup + DialogueOpenTimeout;
            bool opened = false;
            while (Time.realtimeSinceStartup < openDeadline)
            {
                if (IsTalking(player, controller)) { opened = true; break; }
                yield return null;
            }
            if (!opened)
            {
                Plugin.Log?.LogWarning(
                    $"[Dialogue] '{npc.Name}' never opened a conversation within {DialogueOpenTimeout}s - " +
                    "releasing the player rather than holding them.");
                yield break;
            }

            // Absolute ceiling against a runaway dialogue graph.
            float ceiling = Time.realtimeSinceStartup + MaxDialogueSeconds;
            // Ends when the conversation closes or when the 600 s ceiling passes; the check below
            // tells the two apart.
            while (IsTalking(player, controller) && Time.realtimeSinceStartup < ceiling)
            { yield return null; }
            if (Time.realtimeSinceStartup >= ceiling)
            {
                Plugin.Log?.LogWarning(
                    $"[Dialogue] '{npc.Name}' was still holding the player after {MaxDialogueSeconds}s - releasing them. Something did not close the panel.");
            }
        }
        finally
        {
            if (player != null) { player.BlockInput(false); }          // Always unblock; permanent freeze is unacceptable
        }
    }

    /// <summary>NodeCanvas ActionNode playing a game sound.</summary>
    public static NodeCanvas.DialogueTrees.ActionNode MakeGameSoundNode(Graph graph, string soundName)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        node.action = new PlayGameSoundAction { SoundName = soundName };
        return node;
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeMusicNode(Graph graph, string trackName)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        node.action = new PlayMusicAction { TrackName = trackName };
        return node;
    }

    public static NodeCanvas.DialogueTrees.ActionNode MakeNpcActNode(Graph graph, string npcUID, NpcActAction.Act what,
        Character.SpellCastType pose = Character.SpellCastType.NONE)
    {
        NodeCanvas.DialogueTrees.ActionNode node = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
        // Pose defaults to NONE unless the caller sets one.
        node.action = new NpcActAction { NpcUID = npcUID, What = what, Pose = pose };
        return node;
    }

    public static StatementNodeExt MakeStatementNode(Graph graph, string name, string text)
    {
        StatementNodeExt node = graph.AddNode<StatementNodeExt>();
        node.statement = new Statement(text);
        // The speaker is set by actor name, so it must match a name given to SetupActor for the
        // line to bind to that actor.
        node.SetActorName(name);
        return node;
    }

    public static MultipleChoiceNodeExt MakeMultipleChoiceNode(Graph graph, string[] texts)
    {
        MultipleChoiceNodeExt node = graph.AddNode<MultipleChoiceNodeExt>();
        // Choices are added in array order; that index is the output port ConnectMultipleChoices
        // uses.
        foreach (string text in texts)
        {
            node.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(text)));
        }
        return node;
    }

    public static void ChainNodes(Graph graph, params Node[] nodes)
    {
        Node previous = null;
        foreach (Node node in nodes)
        {
            // Links consecutive nodes a→b→c with -1 port indices; one node or none makes no
            // connection.
            if (previous is not null) { graph.ConnectNodes(previous, node, -1, -1); }
            previous = node;
        }
    }

    public static void ConnectMultipleChoices(Graph graph, Node baseNode, Node[] nodes)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            // Connects output port i of baseNode to nodes[i], so this array must follow the order
            // of the choice texts.
            graph.ConnectNodes(baseNode, nodes[i], i, -1);
        }
    }
}
