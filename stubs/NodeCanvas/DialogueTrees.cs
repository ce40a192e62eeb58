// Stand-in for NodeCanvas so the plug-in can run here: dialogue trees (actors, statements, multiple choices, action nodes, the controller).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    /// <summary>
    /// Unlike NodeCanvas, whose actor interface also gives a portrait, a portrait sprite, a
    /// dialogue colour and a dialogue position, this stub's actors have only a name and a
    /// transform.
    /// </summary>
    public interface IDialogueActor
    {
        string name { get; }

        Transform transform { get; }
    }

    /// <summary>
    /// In NodeCanvas a statement also has an audio clip and a meta string; in this stub it has text
    /// only.
    /// </summary>
    public interface IStatement
    {
        string text { get; }
    }

    public class Statement : IStatement
    {
        public Statement(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class DialogueActor : MonoBehaviour, IDialogueActor
    {
        private string actorName;

        string IDialogueActor.name => string.IsNullOrEmpty(actorName) ? name : actorName;

        public void SetName(string name)
        {
            actorName = name;
        }
    }

    internal sealed class NamedActor : IDialogueActor
    {
        internal NamedActor(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public Transform transform => null;
    }

    public class SubtitlesRequestInfo
    {
        public IDialogueActor actor;
        public IStatement statement;
        public Action Continue;

        public SubtitlesRequestInfo(IDialogueActor actor, IStatement statement, Action callback)
        {
            this.actor = actor;
            this.statement = statement;
            Continue = callback;
        }
    }

    /// <summary>
    /// NodeCanvas's choice request also has an available time and a flag for showing the last
    /// statement; this stub's request has neither.
    /// </summary>
    public class MultipleChoiceRequestInfo
    {
        public IDialogueActor actor;
        public Dictionary<IStatement, int> options;
        public Action<int> SelectOption;

        public MultipleChoiceRequestInfo(IDialogueActor actor, Dictionary<IStatement, int> options, Action<int> callback)
        {
            this.actor = actor;
            this.options = options;
            SelectOption = callback;
        }
    }

    public class DialogueTree : Graph
    {
        public class ActorParameter
        {
            public string name;
            public IDialogueActor actor;
        }

        // Whoever shows the conversation (the player's UI, a test) listens here and answers through the info's callback.
        public static event Action<SubtitlesRequestInfo> OnSubtitlesRequest;
        /// <summary>
        /// NodeCanvas's dialogue tree also raises static events when a dialogue starts, pauses and
        /// finishes; this stub raises only the subtitle and multiple-choice requests.
        /// </summary>
        public static event Action<MultipleChoiceRequestInfo> OnMultipleChoiceRequest;

        // Glue: the conversations now open, for the game's dialogue UI.
        internal static readonly List<DialogueTree> running = new List<DialogueTree>();

        internal List<ActorParameter> _actorParameters = new List<ActorParameter>();
        internal IDialogueActor instigator;
        internal DTNode currentNode;
        internal int step;
        private Node pending;
        private bool hasPending;
        private bool pumping;

        protected override void OnGraphStarted()
        {
            running.Add(this);
            blackboard.variables["gInstigator"] = instigator;
            MoveTo(primeNode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnGraphStoped()
        {
            running.Remove(this);
            currentNode = null;
            hasPending = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RequestSubtitles(SubtitlesRequestInfo info)
        {
            OnSubtitlesRequest?.Invoke(info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RequestMultipleChoices(MultipleChoiceRequestInfo info)
        {
            OnMultipleChoiceRequest?.Invoke(info);
        }

        // Nodes that answer at once queue the next one instead of nesting, so long chains stay flat.
        internal void MoveTo(Node node)
        {
            pending = node;
            hasPending = true;
            if (pumping)
            {
                return;
            }
            pumping = true;
            try
            {
                while (hasPending && isRunning)
                {
                    hasPending = false;
                    currentNode = pending as DTNode;
                    step++;
                    if (currentNode == null)
                    {
                        Stop(true);
                        continue;
                    }
                    currentNode.Enter(this);
                }
            }
            finally
            {
                pumping = false;
            }
        }

        // Only the node that is current, on the visit that asked, may move the tree on.
        internal void Continue(DTNode from, int port, int visit)
        {
            if (!isRunning || currentNode != from || step != visit)
            {
                return;
            }
            MoveTo(port >= 0 && port < from.children.Count ? from.children[port] : null);
        }

        internal IDialogueActor GetActor(string actorName)
        {
            foreach (ActorParameter p in _actorParameters)
            {
                bool alive = p.actor is UnityEngine.Object o ? o != null : p.actor != null;
                if (alive && (actorName == null || p.name == actorName))
                {
                    return p.actor;
                }
            }
            return actorName == null ? null : new NamedActor(actorName);
        }

        internal override void OnInstantiated()
        {
            _actorParameters = _actorParameters.ConvertAll(p => new ActorParameter { name = p.name, actor = p.actor });
            instigator = null;
            currentNode = null;
            pending = null;
            hasPending = false;
            pumping = false;
        }
    }

    public class DialogueTreeExt : DialogueTree
    {
    }

    public class DialogueTreeController : GraphOwner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartDialogue(IDialogueActor instigator, Action<bool> callback)
        {
            if (!(graph is DialogueTree tree))
            {
                callback?.Invoke(false);
                return;
            }
            if (tree.isRunning)
            {
                tree.Stop(false);
            }
            tree.instigator = instigator;
            tree.StartGraph(this, callback);
        }

        // Glue for the game's NPC templates: an empty tree whose first actor is the given one.
        internal DialogueTreeExt MakeTree(IDialogueActor owner)
        {
            DialogueTreeExt tree = ScriptableObject.CreateInstance<DialogueTreeExt>();
            tree._actorParameters.Add(new DialogueTree.ActorParameter { name = owner?.name, actor = owner });
            graph = tree;
            return tree;
        }
    }

    public abstract class DTNode : Node
    {
        internal string actorName;

        internal abstract void Enter(DialogueTree tree);
    }

    public class ActionNode : DTNode
    {
        public ActionTask action;

        internal override void Enter(DialogueTree tree)
        {
            int visit = tree.step;
            if (action == null)
            {
                tree.Continue(this, 0, visit);
                return;
            }
            action.Execute(tree.agent, tree.blackboard, success => tree.Continue(this, 0, visit));
        }

        internal override Node Duplicate(Graph owner)
        {
            ActionNode copy = (ActionNode)base.Duplicate(owner);
            copy.action = action?.Duplicate();
            return copy;
        }
    }

    public class StatementNodeExt : DTNode
    {
        public Statement statement;

        public void SetActorName(string name)
        {
            actorName = name;
        }

        internal override void Enter(DialogueTree tree)
        {
            int visit = tree.step;
            tree.RequestSubtitles(new SubtitlesRequestInfo(tree.GetActor(actorName), statement, () => tree.Continue(this, 0, visit)));
        }
    }

    public class MultipleChoiceNodeExt : DTNode
    {
        public class Choice
        {
            public Statement statement;

            public Choice(Statement statement)
            {
                this.statement = statement;
            }
        }

        public List<Choice> availableChoices = new List<Choice>();

        internal override void Enter(DialogueTree tree)
        {
            int visit = tree.step;
            if (availableChoices.Count == 0)
            {
                tree.Continue(this, 0, visit);
                return;
            }
            Dictionary<IStatement, int> options = new Dictionary<IStatement, int>();
            for (int i = 0; i < availableChoices.Count; i++)
            {
                options[availableChoices[i].statement] = i;
            }
            tree.RequestMultipleChoices(new MultipleChoiceRequestInfo(tree.GetActor(actorName), options, index => tree.Continue(this, index, visit)));
        }

        internal override Node Duplicate(Graph owner)
        {
            MultipleChoiceNodeExt copy = (MultipleChoiceNodeExt)base.Duplicate(owner);
            copy.availableChoices = new List<Choice>(availableChoices);
            return copy;
        }
    }
}
