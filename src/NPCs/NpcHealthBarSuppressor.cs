namespace Champions_of_Elatt.NPCs;

using UnityEngine;

// Blanks the vanilla over-head health bar on the mod's story NPCs, and periodically clears bar
// listeners left behind by characters that no longer exist.

public class NpcHealthBarSuppressor : MonoBehaviour
{
    private const float SweepIntervalSeconds = 5f;

    private float _nextSweep;
    private static CharacterBarDisplayHolder[] _holders;

    public static void Suppress(Character character)
    {
        if (character == null) { return; }
        CharacterBarManager bars = character.GetComponent<CharacterBarManager>();
        if (bars == null) { return; }
        // The prefab is cleared as well as the manager being disabled, so a later re-enable does
        // not rebuild the bar.
        bars.BarDisplayPrefab = null;
        bars.enabled = false;
    }

    private void Update()
    {
        if (Time.time < _nextSweep) { return; }
        _nextSweep = Time.time + SweepIntervalSeconds;
        CoopGate.Guard("NpcHealthBarSuppressor.Sweep", Sweep);
    }

    // A bar listener whose target is gone on two consecutive sweeps is an orphan and is destroyed;
    // requiring two sweeps keeps clear of a transient teardown.
    private static readonly System.Collections.Generic.HashSet<int> _emptyLastTime = new System.Collections.Generic.HashSet<int>();
    private static float _nextHolderScan;
    private const float HolderRetrySeconds = 30f;

    private static bool HoldersReady()
    {
        if (_holders != null)
        {
            for (int i = 0; i < _holders.Length; i++) { if (_holders[i] != null) { return true; } }
        }
        // The search for holders is throttled to once every 30 s while none are live, because
        // FindObjectsOfType is costly.
        if (Time.time < _nextHolderScan) { return false; }
        _nextHolderScan = Time.time + HolderRetrySeconds;
        _holders = UnityEngine.Object.FindObjectsOfType<CharacterBarDisplayHolder>();
        return _holders != null && _holders.Length != 0;
    }

    private static void Sweep()
    {
        if (!HoldersReady()) { return; }   // no holders exist: nothing to sweep

        var nowEmpty = new System.Collections.Generic.HashSet<int>();
        int cleared = 0;
        foreach (CharacterBarDisplayHolder holder in _holders)
        {
            if (holder == null) { continue; }
            Transform ht = holder.transform;
            // Iterates backwards because children may be destroyed within the loop.
            for (int i = ht.childCount - 1; i >= 0; i--)
            {
                Transform child = ht.GetChild(i);
                if (child == null) { continue; }
                CharacterBarListener listener = child.GetComponent<CharacterBarListener>();
                if (listener == null) { continue; }                  // not a bar
                if (listener.TargetCharacter != null) { continue; }  // target alive: not an orphan
                // Instance ids are used so the orphan set holds no references to destroyed
                // objects.
                int key = listener.GetInstanceID();
                nowEmpty.Add(key);
                if (_emptyLastTime.Contains(key))
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                    cleared++;
                }
            }
        }
        // Only listeners empty on this sweep are kept. A listener that regains a target drops out
        // of the set.
        _emptyLastTime.Clear();
        foreach (int key in nowEmpty) { _emptyLastTime.Add(key); }
        if (cleared > 0) { Plugin.Log?.LogMessage($"[NpcBars] Cleared {cleared} health bar(s) left behind by a character that no longer exists."); }
    }
}
