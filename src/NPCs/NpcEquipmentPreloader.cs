namespace Champions_of_Elatt.NPCs;

using UnityEngine;
using SideLoader;

// Warms the visual prefabs of every NPC gear item once, the first time gameplay resumes after a
// load, so that cost is not paid later during play.
public class NpcEquipmentPreloader : MonoBehaviour
{
    /// <summary>
    /// The flag is static, so warming happens once per process even if the component is recreated
    /// or another load finishes.
    /// </summary>
    private static bool _warmed;

    private void Awake()
    {
        SL.OnGameplayResumedAfterLoading += OnGameplayResumed;
    }

    private void OnDestroy()
    {
        SL.OnGameplayResumedAfterLoading -= OnGameplayResumed;
    }

    private void OnGameplayResumed()
    {
        // The flag is set before the coroutine starts, so a second resume while warming does not
        // start another run.
        if (_warmed) { return; }
        _warmed = true;
        StartCoroutine(ItemVisualPreloader.WarmRoutine(NpcEquipment.AllIDs(), "NpcGear"));
    }
}
