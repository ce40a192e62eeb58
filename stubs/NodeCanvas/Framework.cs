// Stand-in for NodeCanvas so the plug-in can run here: graphs, nodes, connections, owners, action tasks and blackboard parameters.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public class Graph : ScriptableObject
    {
        public List<Node> allNodes = new List<Node>();
        public Node primeNode;
        internal Blackboard blackboard = new Blackboard();
        internal Component agent;
        internal bool isRunning;
        private Action<bool> onFinish;

        public T AddNode<T>() where T : Node, new()
        {
            T node = new T();
            node.graph = this;
            allNodes.Add(node);
            return node;
        }

        public void ConnectNodes(Node sourceNode, Node targetNode, int indexToInsert, int targetIndex)
        {
            if (sourceNode == null || targetNode == null)
            {
                return;
            }
            List<Node> outs = sourceNode.children;
            // The targetIndex argument is ignored, and the target node keeps no record of the
            // incoming link. NodeCanvas instead creates a Connection object here and returns it.
            outs.Insert(indexToInsert < 0 || indexToInsert > outs.Count ? outs.Count : indexToInsert, targetNode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGraph(Component agent, Action<bool> callback)
        {
            if (isRunning)
            {
                Stop(false);
            }
            this.agent = agent;
            onFinish = callback;
            isRunning = true;
            OnGraphStarted();
        }

        internal void Stop(bool success = true)
        {
            if (!isRunning)
            {
                return;
            }
            isRunning = false;
            OnGraphStoped();
            Action<bool> callback = onFinish;
            onFinish = null;
            callback?.Invoke(success);
        }

        protected virtual void OnGraphStarted()
        {
        }

        protected virtual void OnGraphStoped()
        {
        }

        // A separate copy for one owner: nodes, their connections, tasks and variables are duplicated.
        internal Graph Instantiate()
        {
            Graph copy = (Graph)CloneShallow();
            copy.allNodes = new List<Node>();
            copy.blackboard = new Blackboard();
            foreach (KeyValuePair<string, object> kv in blackboard.variables)
            {
                copy.blackboard.variables[kv.Key] = kv.Value;
            }
            copy.isRunning = false;
            copy.onFinish = null;
            copy.agent = null;
            Dictionary<Node, Node> map = new Dictionary<Node, Node>();
            foreach (Node n in allNodes)
            {
                Node c = n.Duplicate(copy);
                map[n] = c;
                copy.allNodes.Add(c);
            }
            foreach (Node c in copy.allNodes)
            {
                c.children = c.children.ConvertAll(t => map.TryGetValue(t, out Node m) ? m : t);
            }
            copy.primeNode = primeNode != null && map.TryGetValue(primeNode, out Node p) ? p : null;
            copy.OnInstantiated();
            return copy;
        }

        internal virtual void OnInstantiated()
        {
        }
    }

    public abstract class Node
    {
        internal Graph graph;
        internal List<Node> children = new List<Node>();

        internal virtual Node Duplicate(Graph owner)
        {
            Node copy = (Node)MemberwiseClone();
            copy.graph = owner;
            copy.children = new List<Node>(children);
            return copy;
        }
    }

    public class GraphOwner : MonoBehaviour
    {
        private Dictionary<Graph, Graph> instances = new Dictionary<Graph, Graph>();
        private Graph assigned;
        private int boundTo;

        public Graph graph
        {
            get
            {
                // A copied owner (Instantiate) still holds the original's graph: give it its own instance.
                if (assigned != null && boundTo != GetInstanceID())
                {
                    instances = new Dictionary<Graph, Graph>();
                    Graph original = assigned;
                    assigned = original.Instantiate();
                    instances[original] = assigned;
                    boundTo = GetInstanceID();
                }
                return assigned;
            }
            set
            {
                assigned = value;
                boundTo = GetInstanceID();
            }
        }

        public bool isRunning => graph != null && graph.isRunning;

        private void OnDestroy()
        {
            if (assigned != null && boundTo == GetInstanceID())
            {
                assigned.Stop(false);
            }
        }
    }

    public abstract class ActionTask
    {
        private Action<bool> onEnd;
        internal bool running;

        public Component agent { get; private set; }

        public Blackboard blackboard { get; private set; }

        public virtual void OnExecute()
        {
        }

        public void EndAction(bool success = true)
        {
            if (!running)
            {
                return;
            }
            running = false;
            Action<bool> callback = onEnd;
            onEnd = null;
            callback?.Invoke(success);
        }

        internal void Execute(Component agent, Blackboard bb, Action<bool> callback)
        {
            this.agent = agent;
            blackboard = bb;
            onEnd = callback;
            running = true;
            for (Type t = GetType(); t != null && t != typeof(ActionTask); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(this) is BBParameter p)
                    {
                        p.bb = bb;
                    }
                }
            }
            OnExecute();
        }

        internal ActionTask Duplicate()
        {
            return (ActionTask)MemberwiseClone();
        }
    }

    public class Blackboard
    {
        internal readonly Dictionary<string, object> variables = new Dictionary<string, object>();
    }

    public abstract class BBParameter
    {
        public string name;
        internal Blackboard bb;
    }

    public class BBParameter<T> : BBParameter
    {
        private T stored;

        public BBParameter()
        {
        }

        public BBParameter(T value)
        {
            stored = value;
        }

        // Named parameters read the bound blackboard's variable; a component or actor there is looked up for T.
        public T value
        {
            get
            {
                if (string.IsNullOrEmpty(name) || bb == null || !bb.variables.TryGetValue(name, out object v))
                {
                    return stored;
                }
                if (v is T t)
                {
                    return t;
                }
                Component c = v as Component ?? (v as DialogueTrees.IDialogueActor)?.transform;
                return c != null ? c.GetComponentInParent<T>() : default;
            }
            set
            {
                if (!string.IsNullOrEmpty(name) && bb != null)
                {
                    bb.variables[name] = value;
                }
                else
                {
                    stored = value;
                }
            }
        }
    }
}
