// Stand-in for NodeCanvas and ParadoxNotion so the plug-in can run here: the plug-in names these
// namespaces in `using` lines without using a type from them, and a namespace needs a type to exist.
namespace NodeCanvas { internal static class NamespaceMarker { } }
namespace NodeCanvas.Behaviours { internal static class NamespaceMarker { } }
namespace NodeCanvas.BehaviourTrees { internal static class NamespaceMarker { } }
namespace NodeCanvas.Tasks.Actions { internal static class NamespaceMarker { } }
namespace ParadoxNotion { internal static class NamespaceMarker { } }
namespace ParadoxNotion.Serialization { internal static class NamespaceMarker { } }
namespace ParadoxNotion.Events { internal static class NamespaceMarker { } }
