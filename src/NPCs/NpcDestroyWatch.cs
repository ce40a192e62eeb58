namespace Champions_of_Elatt.NPCs;

// Names whatever destroys a mod-placed character during play: the character is stamped with a
// label, and its OnDestroy logs that label together with the stack that reaped it.

using UnityEngine;

public class NpcDestroyWatch : MonoBehaviour
{
    public const bool Enabled = true;
    public string Label;

    /// <summary>
    /// Safe to call repeatedly: an existing watch is reused and only its label changes.
    /// </summary>
    public static void AttachTo(Character character, string label)
    {
        if (character == null) { return; }
        NpcDestroyWatch w = character.gameObject.GetComponent<NpcDestroyWatch>();
        if (w == null) { w = character.gameObject.AddComponent<NpcDestroyWatch>(); }
        w.Label = label;
    }

    private void OnDestroy()
    {
        // Skips the teardown that comes with leaving play mode, where every object is destroyed.
        if (!Application.isPlaying) { return; }
        // Frame 1 is skipped so the stack starts at whatever caused the destroy.
        Plugin.Log?.LogWarning("[NpcWatch] '" + (Label ?? name) + "' IS BEING DESTROYED. "
            + "Stack:\n" + new System.Diagnostics.StackTrace(1, true)?.ToString());
    }
}
