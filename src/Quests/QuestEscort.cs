using SideLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Makes an NPC stop living his schedule and follow a player around, for quests like
    /// "escort X to Y".
    ///
    /// He uses the game's own follower AI (AISWander in Follow mode) set to the player's
    /// transform, so he walks with you, customised to stay close rather than wander.
    /// </summary>
    public class QuestEscort : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach; Update falls back to the Character on the same GameObject if this is
        /// still null.
        /// </summary>
        public Character Npc;
        /// <summary>
        /// Compared as the string form of the owner's UID; when empty or unresolved, ResolveOwner
        /// falls back to the first local character.
        /// </summary>
        public string OwnerUID;
        public bool Escorting;

        /// <summary>
        /// While on, the NPC keeps following but will not defend himself.
        /// </summary>
        public bool Docile;

        /// <summary>
        /// Saved on the first Pacify only and cleared by Unpacify, so repeated Pacify calls every
        /// tick never overwrite the originals with the empty array.
        /// </summary>
        private Character.Factions[] _targetsBeforePacified;

        /// <summary>
        /// The NPC is being driven by something else right now, so leave his brain alone.
        /// </summary>
        public bool Suspended;

        /// <summary>
        /// Checked after Suspended and before Escorting in Update, so a suspended wanderer stays
        /// untouched and a wandering NPC is never led by the follow path.
        /// </summary>
        public bool Wandering;

        /// <summary>
        /// Checked after the follow is re-applied each tick; he lands one unit behind the player,
        /// facing the player's way.
        /// </summary>
        public const float TeleportDistance = 30f;

        /// <summary>How often the follow target is refreshed.</summary>
        public const float FollowRefreshTime = 0.25f;

        /// <summary>Beyond this distance from the player he drops his fight and follows again.</summary>
        public const float LeashDistance = 20f;

        /// <summary>
        /// Keeps him to one flank of the player, just behind.
        /// x = side, z = back.
        /// </summary>
        public static readonly Vector3 FollowOffset = new Vector3(1.2f, 0f, -1.2f);

        /// <summary>
        /// He keeps up by walking faster the further he falls behind - vanilla
        /// `AISWander.SpeedAtRanges` (speed multiplier, distance).
        /// </summary>
        public static readonly Vector2[] FollowSpeedAtRanges = new Vector2[]
        {
            new Vector2(0.55f, 0f), new Vector2(1f, 3f), new Vector2(1.6f, 9f),
        };

        /// <summary>
        /// False when the character manager is missing, the NPC is not loaded, or he has no
        /// QuestEscort component.
        /// </summary>
        public static bool IsEscorting(string npcUID)
        {
            Character npc = (CharacterManager.Instance != null) ? CharacterManager.Instance.GetCharacter(npcUID) : null;
            if (npc == null) return false;
            QuestEscort escort = npc.gameObject.GetComponent<QuestEscort>();
            return escort != null && escort.Escorting;
        }

        /// <summary>
        /// Attaches the escort/hold behaviour to an NPC without telling him to follow anyone.
        /// The NPC then holds until <see cref="Begin"/> is called.
        /// </summary>
        public static QuestEscort Attach(Character npc)
        {
            // Returns null for a null NPC; callers treat that as failure.
            if (npc == null) return null;

            // Reuses an existing component, so calling Attach twice never stacks two brains on one
            // NPC.
            QuestEscort escort = npc.gameObject.GetComponent<QuestEscort>();
            if (escort == null) escort = npc.gameObject.AddComponent<QuestEscort>();

            escort.Npc = npc;
            escort.Escorting = false;
            // A zero tick time makes the next Update run at once instead of waiting up to
            // TickSeconds.
            escort._nextTick = 0f;                 // force an immediate pass
            // Attach always leaves him held, even if he was following or wandering before.
            escort.ApplyHold();

            return escort;
        }

        /// <summary>
        /// Starts following <paramref name="owner"/>. The NPC's own AI brain is switched on,
        /// so he paths and fights like a hired follower.
        /// </summary>
        public static bool Begin(string npcUID, Character owner)
        {
            // A null owner returns false before anything is attached or changed.
            if (owner == null) return false;
            // Host-authoritative.
            if (PhotonNetwork.isNonMasterClientInRoom) return false;

            CharacterManager cm = CharacterManager.Instance;
            Character npc = (cm != null) ? cm.GetCharacter(npcUID) : null;
            if (npc == null)
            {
                Plugin.Log?.LogWarning($"[QuestEscort] '{npcUID}' is not in the world - cannot escort.");
                return false;
            }

            // Attach puts him on hold first; the follow below then turns his states back on.
            QuestEscort escort = Attach(npc);
            if (escort == null) return false;

            // Stored as a string so ResolveOwner can look the owner up again each tick.
            escort.OwnerUID = owner.UID.ToString();
            escort.Escorting = true;
            escort.ApplyFollow(owner);

            Plugin.Log?.LogMessage($"[QuestEscort] '{npc.Name}' is now following {owner.Name}.");
            return true;
        }

        // ------------------------------------------------------------------
        // Docile + wander
        //
        // Two behaviours the plain "follow" preset cannot give:
        //   • docile follow - the NPC keeps walking with the player but will not defend himself.
        //   • wander        - the NPC stays within a radius of an anchor point.
        // ------------------------------------------------------------------

        /// <summary>Follow, but defenceless. The NPC stays targetable and killable.</summary>
        public static bool BeginDocile(string npcUID, Character owner)
        {
            // Docile is set even when Begin failed, as long as the component already exists;
            // Pacify only runs from ApplyFollow on a later follow tick.
            bool followed = Begin(npcUID, owner);

            QuestEscort escort = Find(npcUID);
            if (escort != null) escort.Docile = true;

            return followed;
        }

        /// <summary>Restores normal combat for an NPC that was following docile.</summary>
        public static void EndDocile(string npcUID)
        {
            QuestEscort escort = Find(npcUID);
            if (escort == null) return;

            escort.Docile = false;
            // Turns back on every disabled AIState, not only the combat ones Pacify switched off.
            escort.Unpacify();
            Plugin.Log?.LogMessage($"[QuestEscort] '{npcUID}' is no longer docile - it can fight.");
        }

        /// <summary>
        /// Defaults; BeginWander always overwrites both with its arguments.
        /// </summary>
        private float _wanderRadius = 6f;
        private float _wanderSpeed = 0.35f;

        /// <summary>
        /// Holds an NPC around a point he can walk but not leave. His own AI is left on
        /// (so he can defend), and AISWander keeps him within <paramref name="radius"/> of
        /// <paramref name="anchor"/>.
        /// </summary>
        public static bool BeginWander(string npcUID, Vector3 anchor, float radius, float speed)
        {
            // Host only; clients return false and leave the NPC alone.
            if (PhotonNetwork.isNonMasterClientInRoom) return false;

            CharacterManager cm = CharacterManager.Instance;
            Character npc = (cm != null) ? cm.GetCharacter(npcUID) : null;
            if (npc == null)
            {
                Plugin.Log?.LogWarning($"[QuestEscort] '{npcUID}' is not in the world - cannot wander.");
                return false;
            }

            QuestEscort escort = Attach(npc);
            if (escort == null) return false;

            // Clears both so Update goes straight to the wander branch.
            escort.Escorting = false;
            escort.Suspended = false;
            escort.Wandering = true;
            escort._wanderAnchor = anchor;
            escort._wanderRadius = radius;
            escort._wanderSpeed = speed;

            // Applied at once; Update re-applies it each tick on the host.
            escort.ApplyWander();

            Plugin.Log?.LogMessage($"[QuestEscort] '{npc.Name}' is wandering within {radius}m of {anchor}.");
            return true;
        }

        /// <summary>
        /// Stops wandering and puts the NPC back on his hold.
        /// </summary>
        public static void EndWander(string npcUID)
        {
            QuestEscort escort = Find(npcUID);
            if (escort == null) return;

            escort.Wandering = false;
            // Anchor, radius and speed are kept, so a later BeginWander must pass them again.
            escort.ApplyHold();
        }

        /// <summary>
        /// Null when the manager, the NPC or the component is missing; every caller returns quietly
        /// on null.
        /// </summary>
        private static QuestEscort Find(string npcUID)
        {
            CharacterManager cm = CharacterManager.Instance;
            Character npc = (cm != null) ? cm.GetCharacter(npcUID) : null;
            if (npc == null) return null;

            return npc.gameObject.GetComponent<QuestEscort>();
        }

        /// <summary>
        /// Hands the NPC's AI over to something else. The component survives and
        /// <see cref="End"/> still releases him.
        /// </summary>
        public static void Suspend(string npcUID)
        {
            QuestEscort escort = Find(npcUID);
            if (escort == null) return;

            // Escorting is cleared, so Resume goes to wander or hold, never back to following;
            // call Begin again for that.
            escort.Escorting = false;
            escort.Suspended = true;
            Plugin.Log?.LogMessage($"[QuestEscort] '{npcUID}' suspended - something else is driving.");
        }

        public static void Resume(string npcUID)
        {
            QuestEscort escort = Find(npcUID);
            if (escort == null) return;

            escort.Suspended = false;
            // Wander settings survive a suspend, so a suspended wanderer resumes wandering.
            if (escort.Wandering) escort.ApplyWander(); else escort.ApplyHold();
            Plugin.Log?.LogMessage($"[QuestEscort] '{npcUID}' resumed - " +
                                   (escort.Wandering ? "wandering again." : "holding position."));
        }

        public static void End(string npcUID)
        {
            CharacterManager cm = CharacterManager.Instance;
            Character npc = (cm != null) ? cm.GetCharacter(npcUID) : null;
            if (npc == null) return;

            QuestEscort escort = npc.gameObject.GetComponent<QuestEscort>();
            if (escort == null) return;

            // All three flags are cleared so no branch of Update drives him; the component stays
            // and keeps re-applying hold.
            escort.Escorting = false;
            escort.Suspended = false;
            escort.Wandering = false;
            if (escort.Docile) { escort.Docile = false; escort.Unpacify(); }
            escort.ApplyHold();

            Plugin.Log?.LogMessage($"[QuestEscort] '{npc.Name}' has stopped following.");
        }

        private void Update()
        {
            // Runs once per TickSeconds (1 s), not every frame.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + TickSeconds;

            if (Npc == null) Npc = GetComponent<Character>();
            if (Npc == null) return;

            // Checked before every other branch, so while suspended not even hold is re-applied.
            if (Suspended) return;   // someone else is driving him

            if (Wandering)
            {
                // Host only, like the escort.
                if (!PhotonNetwork.isNonMasterClientInRoom) ApplyWander();
                return;
            }

            // The hold is re-applied every tick, which undoes anything that turned his AI back on.
            if (!Escorting) { ApplyHold(); return; }

            // Movement is host-side only. In multiplayer a client must not fight the
            // host's AI over position.
            if (PhotonNetwork.isNonMasterClientInRoom) return;

            Character owner = ResolveOwner();
            if (owner == null) return;

            // Re-assert the follow in case something put him back on his schedule.
            ApplyFollow(owner);
            // Runs after the follow so a leash break-off switches into the freshly set follow
            // state.
            KeepOnLeash(owner);

            // Measured after the leash; beyond 30 m he is moved regardless of fighting.
            float dist = Vector3.Distance(Npc.transform.position, owner.transform.position);
            if (dist > TeleportDistance)
            {
                // Owner position minus his forward vector: one unit behind the player.
                Npc.Teleport(owner.transform.position + owner.transform.forward * -1f, owner.transform.rotation);
                Plugin.Log?.LogMessage($"[QuestEscort] '{Npc.Name}' was {dist:0}m behind - brought forward to the player.");
            }
        }

        // --- AI surgery -------------------------------------------------------

        private bool _loggedAi;
        private Vector3 _wanderAnchor;
        private float _nextTick;

        private const float TickSeconds = 1f;

        /// <summary>
        /// Logs the NPC's AI roots and states once, to show which brain is driving him.
        /// </summary>
        private void LogAiOnce()
        {
            // Only the first call logs; the flag is never reset.
            if (_loggedAi) return;
            _loggedAi = true;

            AIState[] states = Npc.GetComponentsInChildren<AIState>(true);
            AIRoot[] roots = Npc.GetComponentsInChildren<AIRoot>(true);

            var sb = new System.Text.StringBuilder();
            sb.Append($"[QuestEscort] '{Npc.Name}' AI: {(roots != null ? roots.Length : 0)} AIRoot(s), {(states != null ? states.Length : 0)} state(s) ->");

            if (states != null)
            {
                foreach (AIState s in states)
                {
                    if (s == null) continue;
                    sb.Append($" [{s.GetType().Name} on '{s.name}' active={s.gameObject.activeInHierarchy}]");
                }
            }

            Plugin.Log?.LogMessage(sb.ToString());
        }

        /// <summary>
        /// Stops the NPC fighting while leaving him targetable and killable: his combat
        /// states are switched off and he is given no factions to target.
        /// </summary>
        private void Pacify()
        {
            // Matched by type name: any enabled state whose name contains "Combat" or "Fight", in
            // any case, is turned off.
            foreach (AIState st in Npc.GetComponentsInChildren<AIState>(true))
            {
                if (st == null || !st.enabled) continue;
                string nm = st.GetType().Name;
                if (nm.IndexOf("Combat", StringComparison.OrdinalIgnoreCase) >= 0
                 || nm.IndexOf("Fight",  StringComparison.OrdinalIgnoreCase) >= 0)
                    st.enabled = false;
            }

            // With no factions to target he has nothing to decide to fight.
            try
            {
                // Returning here also skips saving the factions, so Unpacify will have nothing to
                // restore.
                if (Npc.TargetingSystem == null) return;
                // Only saved when nothing is saved yet.
                if (_targetsBeforePacified == null) _targetsBeforePacified = Npc.TargetingSystem.TargetableFactions;
                Npc.TargetingSystem.TargetableFactions = new Character.Factions[0];
            }
            catch { }
        }

        private void Unpacify()
        {
            foreach (AIState st in Npc.GetComponentsInChildren<AIState>(true))
            {
                if (st != null && !st.enabled) st.enabled = true;
            }

            try
            {
                // An empty or missing saved list leaves the current (empty) factions in place.
                if (Npc.TargetingSystem != null && _targetsBeforePacified != null && _targetsBeforePacified.Length > 0)
                    Npc.TargetingSystem.TargetableFactions = _targetsBeforePacified;
            }
            catch { }

            _targetsBeforePacified = null;
        }

        /// <summary>
        /// Holds him in place: his AI states are switched off, the follow component is
        /// cleared and his movement is stopped.
        /// </summary>
        internal void ApplyHold()
        {
            // Hold is the first thing Attach does, so the AI layout is logged before any change.
            LogAiOnce();

            // Every AIState, including those on inactive children, is turned off.
            AIState[] states = Npc.GetComponentsInChildren<AIState>(true);
            for (int i = 0; i < states.Length; i++)
            {
                if (states[i] != null && states[i].enabled) states[i].enabled = false;
            }

            // Neutralise the follow component in place.
            foreach (AISWander s in Npc.GetComponentsInChildren<AISWander>(true))
            {
                if (s == null) continue;
                s.FollowTransform = null;
                s.AutoFollowPlayer = false;
                // A zero range together with no follow target leaves the wander component nothing
                // to move toward.
                s.Range = 0f;
            }

            // Fetched with GetComponent here, while KeepOnLeash casts CharacterControl.
            CharacterAI ai = Npc.GetComponent<CharacterAI>();
            if (ai != null)
            {
                try { ai.StopMovement(); } catch { }
            }
        }

        /// <summary>
        /// Like following, but held within a radius of an anchor instead of on a player.
        /// AISWander's wander mode keeps the NPC inside <c>Range</c> of its start position,
        /// which is set to the anchor.
        /// </summary>
        internal void ApplyWander()
        {
            // All states are turned back on so he can move and defend himself.
            AIState[] states = Npc.GetComponentsInChildren<AIState>(true);
            for (int i = 0; i < states.Length; i++)
            {
                if (states[i] != null && !states[i].enabled) states[i].enabled = true;
            }

            foreach (AISWander s in Npc.GetComponentsInChildren<AISWander>(true))
            {
                if (s == null) continue;
                if (!s.enabled) s.enabled = true;

                // Back to wander, anchored at the given point.
                At.SetField(s, "m_wanderType", AISWander.WanderType.Normal);
                At.SetField(s, "m_startPos", _wanderAnchor);
                s.WanderFar = false;
                s.Range = _wanderRadius;
                s.SpeedModif = _wanderSpeed;
                // Clears the follow speed curve so the follow catch-up speeds are not kept while
                // wandering.
                s.SpeedAtRanges = null;
                s.FollowTransform = null;     // nobody to follow - stay within Range of the anchor
                s.AutoFollowPlayer = false;
            }
        }

        private void ApplyFollow(Character owner)
        {
            // Switch the NPC's own AI brain back on so he actually paths with the game's
            // agent-based navigation.
            foreach (AIState state in Npc.GetComponentsInChildren<AIState>(true))
            {
                // Turns on every state, including combat states a docile Pacify disabled; Pacify
                // below runs again right after.
                if (state != null && !state.enabled) state.enabled = true;
            }

            // A docile NPC's own AI is on (so he walks), with his ability to fight taken off him.
            if (Docile) Pacify();

            AISWander[] followers = Npc.GetComponentsInChildren<AISWander>(true);
            // With no AISWander there is nothing to point at the owner, though his states stay on.
            if (followers == null || followers.Length == 0) return;

            foreach (AISWander s in followers)
            {
                if (s == null) continue;
                if (!s.enabled) s.enabled = true;

                // Put him back into Follow mode.
                At.SetField(s, "m_wanderType", AISWander.WanderType.Follow);

                s.FollowTransform = owner.transform;
                // Same value on every re-apply each tick, so repeat calls change nothing once set.
                s.FollowMaxRange = -1f;
                s.FollowOffset = FollowOffset;
                s.RefreshTime = FollowRefreshTime;
                s.SpeedAtRanges = FollowSpeedAtRanges;
                s.AutoFollowPlayer = false;
            }
        }

        // ------------------------------------------------------------------
        // Leash
        // ------------------------------------------------------------------

        /// <summary>
        /// Stops him chasing a fight a long way from the player, and moves him onto a nearer
        /// hostile when his current target is much further away.
        /// </summary>
        private void KeepOnLeash(Character owner)
        {
            // Only an AI-controlled NPC is leashed; a player-driven one is left alone.
            CharacterAI ai = Npc.CharacterControl as CharacterAI;
            if (ai == null) return;
            TargetingSystem targeting = ai.TargetingSystem;

            float dist = Vector3.Distance(Npc.transform.position, owner.transform.position);

            // Beyond 20 m the fight is dropped even if he is winning it.
            if (dist > LeashDistance)
            {
                // Too far away is too far away regardless of what he is attacking.
                if (ai.IsFighting || (targeting != null && targeting.LockedCharacter != null))
                {
                    if (targeting != null) targeting.ReleaseTarget();
                    SwitchToFollowState(ai);
                    Plugin.Log?.LogMessage($"[QuestEscort] '{Npc.Name}' broke off (player {dist:0}m away) and is following again.");
                }
                // Returns here even when he was not fighting, so the retarget check only runs
                // within the leash.
                return;
            }

            if (targeting == null) return;
            Character locked = targeting.LockedCharacter;
            if (locked == null || !locked.Alive) return;

            // Drop a far target when a hostile is much closer to him.
            Character nearest = FindNearestHostile();
            if (nearest == null || nearest == locked) return;

            float dLocked = Vector3.Distance(Npc.transform.position, locked.transform.position);
            float dNearest = Vector3.Distance(Npc.transform.position, nearest.transform.position);
            // Only switches when the locked target is more than 8 m further than the nearest
            // hostile, e.g. 15 m locked vs 6 m nearest; 13 m vs 6 m keeps it.
            if (dLocked > dNearest + RetargetMargin)
            {
                // Only releases; picking the nearer hostile is left to his own AI.
                targeting.ReleaseTarget();
                Plugin.Log?.LogMessage($"[QuestEscort] '{Npc.Name}' dropped a target {dLocked:0}m away for one {dNearest:0}m away.");
            }
        }

        public const float RetargetMargin = 8f;

        /// <summary>
        /// Shared by every instance and refilled on each call to avoid allocating a list per tick.
        /// </summary>
        private static List<Character> _nearby = new List<Character>();

        private Character FindNearestHostile()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return null;

            // Searched within the leash radius around the NPC, not the player.
            cm.FindCharactersInRange(Npc.transform.position, LeashDistance, ref _nearby);

            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character c in _nearby)
            {
                if (!CombatTargeting.IsValidHostileTarget(Npc, c)) continue;
                // Squared distance is enough for the comparison and avoids a square root.
                float d = (c.transform.position - Npc.transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        /// <summary>Back to the follow (AISWander) state.</summary>
        private static void SwitchToFollowState(CharacterAI ai)
        {
            // Selects the first AISWander by index; with none he stays in his current state.
            AIState[] states = ai.AiStates;
            if (states == null) return;
            for (int i = 0; i < states.Length; i++)
            {
                if (states[i] is AISWander) { ai.SwitchAiState(i); return; }
            }
        }

        /// <summary>The player he escorts; falls back to the first local character.</summary>
        private Character ResolveOwner()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return null;

            if (!string.IsNullOrEmpty(OwnerUID))
            {
                Character owner = cm.GetCharacter(OwnerUID);
                // Falls through to the local character when the stored UID no longer resolves.
                if (owner != null) return owner;
            }

            // Can be null, in which case Update does nothing that tick.
            return cm.GetFirstLocalCharacter();
        }
    }
}
