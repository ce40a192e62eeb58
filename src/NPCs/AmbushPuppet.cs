using System.Collections;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Keeps a guest's copy of a host-owned ambush enemy following the host: it puts the
    /// network control back on the close-to-player branch, switches off the NavMeshAgent
    /// and root motion, and logs a one-time report plus warnings when the copy drifts
    /// from the host's position or moves without animating.
    /// </summary>
    public class AmbushPuppet : MonoBehaviour
    {
        const float ReportDelaySeconds = 2f;
        const float HeartbeatSeconds = 1f;

        /// <summary>
        /// How far from the host's position a guest's bandit may stand before a drift
        /// warning is counted.
        /// </summary>
        const float DriftWarnMetres = 2.5f;

        /// <summary>
        /// Drift warnings stop after this many for one enemy.
        /// </summary>
        const int MaxDriftWarnings = 5;

        /// <summary>
        /// Drift must hold for this many consecutive heartbeats before a warning is written.
        /// </summary>
        const int DriftSecondsBeforeWarning = 3;

        /// <summary>
        /// How far a guest's bandit must have travelled in a heartbeat before the
        /// animation check applies.
        /// </summary>
        const float MovedEnoughMetres = 0.3f;

        /// <summary>
        /// Below this sum of |moveForward| and |moveSide| the blend tree is deemed idle.
        /// </summary>
        const float AnimatingThreshold = 0.05f;

        /// <summary>
        /// Animation warnings stop after this many for one enemy.
        /// </summary>
        const int MaxAnimationWarnings = 3;

        public string Label = "?";

        Character _character;
        int _driftWarnings;
        int _driftSeconds;
        int _animationWarnings;
        bool _reported;
        Vector3 _lastPosition;

        void Start()
        {
            _character = GetComponent<Character>();
            StartCoroutine(Run());
        }

        // Waits a frame, adopts, reports once after the delay, then every heartbeat
        // adopts again and checks drift and animation for as long as the character exists.
        IEnumerator Run()
        {
            // Waiting one frame lets the character's other components run their own setup before
            // Adopt reads and changes them.
            yield return null;
            Adopt();
            yield return new WaitForSeconds(ReportDelaySeconds);
            Report();
            // Seeds the animation check so its first heartbeat measures one second of travel, not
            // the distance from the origin.
            _lastPosition = transform.position;
            // The loop stops only when the Character component is gone; a dead character keeps
            // looping, and the two checks skip themselves while it is not Alive.
            while (_character != null)
            {
                // Adopt runs on every heartbeat, not just once, because anything that turns the
                // agent, root motion or the far branch back on is undone within a second.
                Adopt();
                CheckDrift();
                CheckAnimation();
                yield return new WaitForSeconds(HeartbeatSeconds);
            }
        }

        /// <summary>
        /// Warns when this puppet has moved a real distance since the last heartbeat while
        /// its blend-tree inputs read as zero, i.e. it is sliding rather than walking.
        /// </summary>
        void CheckAnimation()
        {
            if (_character == null || !_character.Alive) return;
            if (_animationWarnings >= MaxAnimationWarnings) return;

            Vector3 now = transform.position;
            float moved = Vector3.Distance(now, _lastPosition);
            // The last position is updated before any early return, so each reading covers only
            // the heartbeat just passed, even when the animator could not be read.
            _lastPosition = now;

            // Example: a move of 0.2 m in one heartbeat is below 0.3 m and is ignored, because
            // standing still with idle inputs is normal.
            if (moved < MovedEnoughMetres) return;

            Animator animator = _character.Animator;
            if (animator == null || !_character.AnimatorInitialized) return;

            float forward;
            float side;
            try
            {
                forward = animator.GetFloat("moveForward");
                side = animator.GetFloat("moveSide");
            }
            catch
            {
                return; // The next heartbeat reads again.
            }

            // Example: forward 0.03 and side -0.01 sum to 0.04, which is under 0.05, so the move
            // counts as a slide.
            if (Mathf.Abs(forward) + Mathf.Abs(side) > AnimatingThreshold) return;

            _animationWarnings++;
            Plugin.Log?.LogWarning(
                "[Ambush] NOT ANIMATING: '" + Label + "' covered " + moved.ToString("F2")
                + "m in the last second with moveForward=" + forward.ToString("F2")
                + " and moveSide=" + side.ToString("F2")
                + " - it is sliding, not walking. Nothing is driving the blend tree, which means "
                + "NetworkCharacterControl is on its raw-transform branch: "
                + "check close and init on this one's PUPPET line." +
                (_animationWarnings >= MaxAnimationWarnings
                    ? " (last one for this enemy)"
                    : ""));
        }

        /// <summary>
        /// Puts a network control back on the close-to-player branch and switches off the
        /// NavMeshAgent and root motion, so the copy follows the host instead of moving itself.
        /// </summary>
        void Adopt()
        {
            CharacterControl control = _character != null ? _character.CharacterControl : null;

            // Only a NetworkCharacterControl has its branch forced; any other control type is left
            // unchanged.
            if (control is NetworkCharacterControl && !control.CloseToPlayer)
            {
                control.CloseToPlayer = true;
                Plugin.Log?.LogMessage(
                    "[Ambush] '" + Label + "' was on the raw-transform branch (CloseToPlayer false) - put back on the smoothed, colliding one.");
            }

            // The component is looked up again on every call, so an agent added after Start is
            // still caught.
            NavMeshAgent agent = GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled)
            {
                agent.enabled = false;
                Plugin.Log?.LogMessage(
                    "[Ambush] '" + Label + "' had its NavMeshAgent enabled - switched off. A "
                    + "guest's copy follows the host, it does not path.");
            }

            Animator animator = _character != null ? _character.Animator : null;
            if (animator != null && animator.applyRootMotion)
            {
                animator.applyRootMotion = false;
                Plugin.Log?.LogMessage(
                    "[Ambush] '" + Label + "' had root motion on - switched off so the animator "
                    + "stops fighting the position the host is sending.");
            }
        }

        // Writes the puppet's state once.
        void Report()
        {
            // The flag is set before the try, so a report that throws is never tried again.
            if (_reported || _character == null) return;
            _reported = true;
            try
            {
                CharacterControl control = _character.CharacterControl;
                PhotonView photon = _character.photonView;
                NavMeshAgent agent = GetComponent<NavMeshAgent>();
                CharAIDisable aiDisable = GetComponent<CharAIDisable>();
                bool stillAi = GetComponent<CharacterAI>() != null;

                Plugin.Log?.LogMessage(
                    "[Ambush] PUPPET '" + Label + "' | control=" + (control != null ? control.GetType().Name : "NONE")
                    + " | close=" + (control != null && control.CloseToPlayer)
                    + " | wantedInfo=" + (control != null && control.ReceivedWantedInfo)
                    + " | isAI=" + _character.IsAI
                    + " | init=" + _character.Initialized
                    + " | lateInit=" + _character.IsLateInitDone
                    + " | charCtrl=" + (_character.CharacterController != null && _character.CharacterController.enabled)
                    + " | active=" + gameObject.activeInHierarchy
                    + " | view=" + (photon != null ? photon.viewID.ToString() : "NONE")
                    + " | sync=" + (photon != null ? photon.synchronization.ToString() : "?")
                    + " | observed=" + (photon != null && photon.ObservedComponents != null ? photon.ObservedComponents.Count : 0)
                    + " | mine=" + (photon != null && photon.isMine)
                    + " | scene=" + (photon != null && photon.isSceneView)
                    + " | stillAi=" + stillAi
                    + " | agent=" + (agent != null ? (agent.enabled ? "ON" : "off") : "none")
                    + " | rootMotion=" + (_character.Animator != null && _character.Animator.applyRootMotion)
                    + " | animInit=" + _character.AnimatorInitialized
                    + " | aiDisableControl=" + DescribeCachedControl(aiDisable)
                    + " | drift=" + Drift().ToString("F2") + "m"
                    + " | hp=" + (_character.Stats != null ? _character.Stats.CurrentHealth.ToString("F0") + "/" + _character.Stats.MaxHealth.ToString("F0") : "?"));
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not report puppet '" + Label + "': " + ex.Message);
            }
        }

        /// <summary>
        /// The type of the control CharAIDisable holds in its private field, read through
        /// SideLoader.At.
        /// </summary>
        static string DescribeCachedControl(CharAIDisable aiDisable)
        {
            if (aiDisable == null) return "no-CharAIDisable";
            try
            {
                // The private field is read by name, and any failure to read it shows as
                // "unreadable" rather than stopping the report.
                CharacterControl cached = SideLoader.At.GetField<CharAIDisable>(aiDisable, "m_charControl") as CharacterControl;
                // The "as" cast also gives null when the field holds some other type, so
                // "unset-or-DEAD" covers that as well as an empty or destroyed control.
                if (cached == null) return "unset-or-DEAD";
                return cached.GetType().Name;
            }
            catch
            {
                return "unreadable";
            }
        }

        /// <summary>
        /// Metres between where this puppet is and the character's WantedPosition.
        /// </summary>
        float Drift()
        {
            if (_character == null) return 0f;
            // WantedPosition is the position the network control has received for this character;
            // the drift warning calls it the host's position.
            return Vector3.Distance(transform.position, _character.WantedPosition);
        }

        /// <summary>
        /// Warns once a bandit has stood at least DriftWarnMetres from the host's position
        /// for DriftSecondsBeforeWarning heartbeats running.
        /// </summary>
        void CheckDrift()
        {
            if (_character == null || !_character.Alive) return;
            if (_driftWarnings >= MaxDriftWarnings) return;

            float drift = Drift();

            if (drift < DriftWarnMetres)
            {
                // Any heartbeat within range resets the run, so only an unbroken stretch of drift
                // can produce a warning.
                _driftSeconds = 0;
                return;
            }
            // Example: drift of 2.5 m or more on three heartbeats in a row warns on the third,
            // then the count starts again, so a steady drift warns about every three seconds until
            // five warnings.
            if (++_driftSeconds < DriftSecondsBeforeWarning) return;

            _driftSeconds = 0;
            _driftWarnings++;
            Plugin.Log?.LogWarning(
                "[Ambush] DRIFT: '" + Label + "' is " + drift.ToString("F1")
                + "m behind where the host says it is, and has been for "
                + DriftSecondsBeforeWarning + "s - here " + transform.position
                + ", host " + _character.WantedPosition
                + (_driftWarnings >= MaxDriftWarnings
                    ? " (last drift warning for this one)"
                    : ""));
        }
    }
}
