/*
 * Starts a coroutine once per process, the first time gameplay resumes after a load, to prewarm
 * item visuals for the Herald equipment IDs.
 */
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs;

/// <summary>
/// Equipment prewarm for the Heralds
/// </summary>
public class RelicHeraldPreloader : MonoBehaviour
{
    /// <summary>
    /// Static, so every instance shares it and the warm-up never repeats.
    /// </summary>
    private static bool _warmed;

    private void Awake() => SL.OnGameplayResumedAfterLoading += OnGameplayResumed;
    private void OnDestroy() => SL.OnGameplayResumedAfterLoading -= OnGameplayResumed;

    private void OnGameplayResumed()
    {
        if (_warmed) return;
        _warmed = true;
        StartCoroutine(ItemVisualPreloader.WarmRoutine(RelicHeralds.AllEquipmentIDs(), "Heralds"));
    }
}
