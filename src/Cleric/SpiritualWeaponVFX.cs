/*
 * Plays a summon's repeating visuals and its one-time death explosion. Start hooks the summon's
 * OnDeath. Update plays two effects once a second each, half a second apart. PlayDeathExplosion
 * fires three effects once, whether it is called from OnDeath, SpiritualWeaponLifespan, the
 * manager's limit enforcement or OnDestroy.
 */
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SpiritualWeaponVFX : MonoBehaviour
    {
        public const string JuggernautVFX = "VFXJuggernaut";
        public const string LeapVFX = "VFXLeapAttack";
        public const float TickInterval = 1f;
        public const float LeapStagger = 0.5f;
        public const float RecurringCleanup = 2f;

        public const string DeathVFX = "MatriarchExplosion";
        public const string DeathBlastExtra = "HexTouchDoomBlast";
        public const string DeathVFXExtra = "VFXBoonBolt";

        // Set while a scene is being unloaded, so objects destroyed by the
        // unload don't play the death explosion from OnDestroy.
        private static bool s_sceneChanging;

        /// <summary>
        /// The static constructor subscribes once for the process. The flag is true from a scene
        /// unload until the next scene load, and it is shared by every instance.
        /// </summary>
        static SpiritualWeaponVFX()
        {
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded +=
                _ => s_sceneChanging = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded +=
                (_, __) => s_sceneChanging = false;
        }

        public Character Summon;

        /// <summary>
        /// Limits the explosion to once per component, whichever path calls it first.
        /// </summary>
        private bool _exploded;
        private bool _started;
        private float _elapsed;
        private float _nextJuggernaut;
        private float _nextLeap;

        private void Start()
        {
            if (Summon == null) Summon = GetComponent<Character>();
            if (Summon == null) { enabled = false; return; }

            // This subscription is removed again in OnDestroy.
            Summon.OnDeath += PlayDeathExplosion;

            _elapsed = 0f;
            _nextJuggernaut = 0f;
            // The first effect fires at 0 s and the second at 0.5 s, so they alternate at roughly
            // 0, 0.5, 1, 1.5 s.
            _nextLeap = LeapStagger;
            _started = true;
        }

        private void Update()
        {
            // Nothing plays before Start has run or once the summon is dead.
            if (!_started || Summon == null || !Summon.Alive) return;

            _elapsed += Time.deltaTime;

            if (_elapsed >= _nextJuggernaut)
            {
                VFXPlayer.Play(JuggernautVFX, Summon.transform.position,
                    Summon, 2f, null);
                // The next tick is scheduled from the current elapsed time, so a slow frame pushes
                // later ticks back instead of catching up.
                _nextJuggernaut = _elapsed + TickInterval;
            }

            if (_elapsed >= _nextLeap)
            {
                VFXPlayer.Play(LeapVFX, Summon.transform.position,
                    Summon, 2f, null);
                _nextLeap = _elapsed + TickInterval;
            }
        }

        public void PlayDeathExplosion()
        {
            // Also returns when Summon is gone, since its position is needed below.
            if (_exploded || Summon == null) return;
            _exploded = true;

            var pos = Summon.transform.position;
            // All three effects play unparented at the last position for 6 s.
            VFXPlayer.Play(DeathVFX, pos, null, 6f);
            VFXPlayer.Play(DeathBlastExtra, pos, null, 6f);
            VFXPlayer.Play(DeathVFXExtra, pos, null, 6f);
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps OnDeath from calling a destroyed component.
            if (Summon != null)
                Summon.OnDeath -= PlayDeathExplosion;

            // Skipped during any scene change.
            if (!s_sceneChanging)
                PlayDeathExplosion();
        }
    }
}
