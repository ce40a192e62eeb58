using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    // Hides a Character's mesh WITHOUT touching the Character itself, by switching off the
    // renderers underneath it and switching the same ones back on later.
    //
    // SAFETY NET: this map hides nobody for more than a few seconds - it will show the mesh back
    // regardless if nothing else has.
    public class CharacterVisibility : MonoBehaviour
    {
        /// <summary>
        /// Upper bound in seconds on how long a Hide call keeps the mesh off; the timer restarts on
        /// every Hide.
        /// </summary>
        private const float NeverHiddenLongerThan = 6f;
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private float _revealAt = -1f;
        private bool _sweeping;

        public static void Set(Character character, bool visible, bool keepSweeping = false)
        {
            if (character == null) return;

            var existing = character.gameObject.GetComponent<CharacterVisibility>();

            // Showing a character that was never hidden adds no component, so visible=true on a
            // fresh character does nothing.
            if (existing == null)
            {
                if (visible) return;
                existing = character.gameObject.AddComponent<CharacterVisibility>();
            }

            if (visible)
            {
                existing.Show();
                return;
            }

            // keepSweeping keeps hiding renderers that turn up after the first sweep, such as a
            // weapon attached a few frames late.
            existing.Hide(keepSweeping);
        }

        private void Hide(bool keepSweeping = false)
        {
            // Re-asserting "hidden" resets the clock.
            _revealAt = Time.time + NeverHiddenLongerThan;
            _sweeping = keepSweeping;
            Sweep();
        }

        private void Sweep()
        {
            // GetComponentsInChildren sees SkinnedMeshRenderer, MeshRenderer and whatever a custom
            // weapon comes in as, without having to enumerate anything.
            try
            {
                foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already disabled by something else are skipped, so Show never
                    // turns on a renderer this class did not switch off.
                    if (renderer == null || !renderer.enabled) continue;
                    renderer.enabled = false;
                    _hidden.Add(renderer);
                }
            }
            catch
            {
                // Never leave a character invisible just because our bookkeeping threw.
                Show();
            }
        }

        private void Show()
        {
            // -1 means "not hidden", which makes Update return straight away.
            _revealAt = -1f;
            _sweeping = false;

            for (int i = 0; i < _hidden.Count; i++)
            {
                // A renderer destroyed while hidden reads as null to Unity and is simply dropped.
                if (_hidden[i] == null) continue;
                try { _hidden[i].enabled = true; } catch { }
            }
            _hidden.Clear();
        }

        private void Update()
        {
            if (_revealAt < 0f) return;

            // While sweeping, every renderer that has been switched back on or has newly appeared
            // is hidden again each frame.
            if (_sweeping)
            {
                Sweep();
            }

            // With sweeping on, a repeated Hide is the only thing that pushes this deadline back.
            if (Time.time < _revealAt) return;

            Plugin.Log?.LogMessage($"[Visibility] '{name}' was still hidden after {NeverHiddenLongerThan}s - showing it anyway.");
            Show();
        }

        /// <summary>
        /// Disabling or destroying the component restores the mesh, so removing it cannot strand a
        /// character invisible.
        /// </summary>
        private void OnDisable() => Show();
    }
}
