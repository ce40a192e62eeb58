using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Fixed ambient effects standing at known spots in one scene.
    ///
    /// It is purely ambient and local to whoever is there: no RPC, no host authority, no saving. Each client
    /// spawns their own copy when they enter the area.
    ///
    /// Spawned directly rather than through the CoopVFX dispatch, because this is a fixed effect at a fixed
    /// place, with nothing to synchronise across players.
    /// </summary>
    public class AmbientVFX : MonoBehaviour
    {
        /// <summary>
        /// One effect at one place.
        /// </summary>
        public class Spot
        {
            public string VFXName;
            public Vector3 Position;

            public Vector3 Rotation = Vector3.zero;
            public float Scale = 1f;

            /// <summary>
            /// Hex colour ("#RRGGBB") multiplied into the effect, or empty for none.
            /// </summary>
            public string TintHex;
            public float TintIntensity = 1f;

            /// <summary>
            /// Runtime only, so it starts null and the first spawn pass creates the effect.
            /// </summary>
            [System.NonSerialized] public GameObject Live;

            /// <summary>
            /// The name resolved to nothing, so say so once instead of every watchdog tick.
            /// </summary>
            [System.NonSerialized] public bool ResolveFailed;
        }

        /// <summary>
        /// Every spot in the session.
        /// </summary>
        private static readonly Spot[] Spots = new[]
        {
            new Spot { VFXName = "NewGhostOneHandedWill_v_VFXDeathGhost",
                       Position = new Vector3(1580.966f, 30.0985f, 730.7558f),
                       TintHex = null, TintIntensity = 1f },
        };

        /// <summary>
        /// The watchdog runs at most once every 2 seconds, so a missing effect reappears within
        /// about that long.
        /// </summary>
        private const float WatchdogIntervalSeconds = 2f;

        /// <summary>
        /// A lingering emitter eventually halts, so the watchdog restarts it rather than relying on its
        /// lifetime.
        /// </summary>
        private float _nextCheck = 0f;

        private static string TargetScene
        {
            get { return "AntiqueField"; }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps a disabled or destroyed component
        /// from being called on scene loads.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private bool _pending = false;

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CoopGate.Guard("AmbientVFX.OnSceneLoaded", () =>
            {
                if (CoopGate.BackgroundSceneLoad) return; // see CoopGate.BackgroundSceneLoad - a prefetch is not an arrival
                // Only one spawn coroutine runs at a time; a load that arrives while one is
                // pending is dropped, and the watchdog covers anything it would have spawned.
                if (_pending) return;
                _pending = true;
                StartCoroutine(SpawnWhenReady());
                return;
            });
        }

        private IEnumerator SpawnWhenReady()
        {
            try
            {
                if (SceneManagerHelper.ActiveSceneName != TargetScene)
                {
                    // Leaving the scene removes the effects now instead of waiting for the next
                    // watchdog tick.
                    DespawnAll();
                    yield break;
                }

                yield return CoopGate.WaitForLoadComplete(30f);

                // Checked again, because the wait can last up to 30 seconds and the scene may have
                // changed in that time.
                if (SceneManagerHelper.ActiveSceneName != TargetScene) yield break;

                foreach (Spot spot in Spots)
                {
                    // Each arrival gives a name that failed earlier one more try.
                    spot.ResolveFailed = false;
                    Spawn(spot);
                }
            }
            finally
            {
                // The finally runs on every exit, early yield breaks included, so _pending cannot
                // stay set and block later loads.
                _pending = false;
            }
        }

        private void Update()
        {
            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + WatchdogIntervalSeconds;

            CoopGate.Guard("AmbientVFX.Watchdog", Watchdog);

            return;
        }

        private void Watchdog()
        {
            bool inScene = SceneManagerHelper.ActiveSceneName == TargetScene;

            foreach (Spot spot in Spots)
            {
                if (!inScene)
                {
                    Despawn(spot);
                }
                else if (spot.Live == null)
                {
                    // Brings back an effect that was destroyed some other way; Spawn skips spots
                    // already marked ResolveFailed.
                    Spawn(spot);
                }
                else
                {
                    EndlessVFX.Restart(spot.Live);
                }
            }
        }

        private static void Spawn(Spot spot)
        {
            // Spawn does nothing for a spot that is already live or has already failed, so calling
            // it again is harmless.
            if (spot == null || spot.Live != null || spot.ResolveFailed) return;

            Color? tint = null;
            if (!string.IsNullOrEmpty(spot.TintHex))
            {
                Color c = ItemVisualCleanup.Hex(spot.TintHex);
                // TintIntensity goes into alpha: "#FF8000" at 0.5 becomes that colour with alpha
                // 0.5.
                c.a = spot.TintIntensity;
                tint = c;
            }

            GameObject go = EndlessVFX.SpawnAt(spot.VFXName, spot.Position, Quaternion.Euler(spot.Rotation), spot.Scale, tint);

            if (go == null)
            {
                spot.ResolveFailed = true; // see Spot.ResolveFailed
                Plugin.Log?.LogMessage(
                    "[AmbientVFX] Could not resolve '" + spot.VFXName + "' - it isn't in SideLoader's " +
                    "VFX/Blast cache or loaded in memory. Not retrying until the next scene load.");
                return;
            }

            spot.Live = go;
            Plugin.Log?.LogMessage("[AmbientVFX] Spawned '" + spot.VFXName + "' at " + spot.Position + ".");
        }

        private static void Despawn(Spot spot)
        {
            if (spot == null || spot.Live == null) return;

            Destroy(spot.Live);
            // Destroy takes effect at the end of the frame, so Live is cleared now and the next
            // Spawn makes a fresh copy.
            spot.Live = null;
        }

        private static void DespawnAll()
        {
            foreach (Spot spot in Spots)
            {
                Despawn(spot);
            }
        }
    }
}
