using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// The ambush at the Conflux Chamber, placed once the rite is done.
    ///
    /// The host builds one enemy per Spot from the bodies EnemyTemplates holds, leaves each one
    /// dormant - AI switched off - until Wake, and announces every placement through AmbushNetwork
    /// so each guest builds the same character with the same uid and view ids. A guest's copy is a
    /// puppet (AmbushPuppet) that follows the host's.
    ///
    /// BuildOne and the small helpers after it are shared with LurkerEncounters.
    /// </summary>
    public static class RitualEnemySpawner
    {
        /// <summary>One row of the ambush table.</summary>
        public class Spot
        {
            /// <summary>The EnemyTemplates key the enemy is built from.</summary>
            public string Body;
            /// <summary>What the logs call it.</summary>
            public string Enemy;
            public Vector3 Position;
            public Vector3 Rotation;
        }

        /// <summary>The scene the chamber is in.</summary>
        public const string Scene = CandleKnightNpc.ConfluxScene;

        /// <summary>Put before the body key in the built character's object name.</summary>
        private const string SpawnPrefix = "ElattAmbush_";

        /// <summary>Pause after a build so the scene settles before the body is put on the floor.</summary>
        private const float GroundDelaySeconds = 0.5f;

        /// <summary>How far round a new enemy other characters are named in the log.</summary>
        private const float NeighbourRadius = 3f;

        /// <summary>The floor probe starts this far above the spot and reaches this far below it.</summary>
        private const float FootProbeAbove = 1.5f;
        private const float FootProbeBelow = 5f;

        /// <summary>The kill blow KillAll deals before the explicit death.</summary>
        private const float KillDamage = 10000f;

        /// <summary>
        /// The ambush table. The order is part of the network protocol: placements travel as an
        /// index into it, so host and guests must list the same rows in the same order.
        /// All face the altar, where Caber and the heralds stand.
        /// </summary>
        public static readonly Spot[] Spots =
        {
            new Spot { Body = "EliteImmaculate",       Enemy = "Shape of Nightmares",     Position = new Vector3(-356.0f, -19.95f, -85.8f), Rotation = new Vector3(0f, 270f, 0f) },
            new Spot { Body = "ImmaculateMace",        Enemy = "Immaculate (mace)",       Position = new Vector3(-358.6f, -19.95f, -82.4f), Rotation = new Vector3(0f, 255f, 0f) },
            new Spot { Body = "ImmaculateSword",       Enemy = "Immaculate (sword)",      Position = new Vector3(-358.6f, -19.95f, -89.2f), Rotation = new Vector3(0f, 285f, 0f) },
            new Spot { Body = "IlluminatorHorror (1)", Enemy = "Illuminator Horror 1",    Position = new Vector3(-361.8f, -19.95f, -80.6f), Rotation = new Vector3(0f, 240f, 0f) },
            new Spot { Body = "IlluminatorHorror (2)", Enemy = "Illuminator Horror 2",    Position = new Vector3(-361.8f, -19.95f, -91.0f), Rotation = new Vector3(0f, 300f, 0f) },
            new Spot { Body = "IlluminatorHorror (3)", Enemy = "Illuminator Horror 3",    Position = new Vector3(-354.2f, -19.95f, -79.8f), Rotation = new Vector3(0f, 250f, 0f) },
            new Spot { Body = "IlluminatorHorror (4)", Enemy = "Illuminator Horror 4",    Position = new Vector3(-354.2f, -19.95f, -91.8f), Rotation = new Vector3(0f, 290f, 0f) },
            new Spot { Body = "ShellHorror (2)",       Enemy = "Shell Horror 1",          Position = new Vector3(-362.4f, -19.95f, -84.0f), Rotation = new Vector3(0f, 270f, 0f) },
            new Spot { Body = "ShellHorror (3)",       Enemy = "Shell Horror 2",          Position = new Vector3(-362.4f, -19.95f, -87.6f), Rotation = new Vector3(0f, 270f, 0f) },
        };

        /// <summary>Every enemy built on this machine, in build order. Entries may be destroyed since.</summary>
        private static readonly List<Character> _spawned = new List<Character>();

        /// <summary>Which enemy stands at which spot, so a second spawn fills only the gaps.</summary>
        private static readonly Dictionary<Spot, Character> _bySpot = new Dictionary<Spot, Character>();

        /// <summary>Host: the AI parts each dormant enemy had switched off, to be switched back on by Wake.</summary>
        private static readonly Dictionary<Character, List<Behaviour>> _asleep = new Dictionary<Character, List<Behaviour>>();

        public static IReadOnlyList<Character> Spawned => _spawned;

        /// <summary>
        /// True once nothing spawned is alive and at least one lies dead. Enemies that were only
        /// removed - despawned or unloaded with the scene - do not make a win on their own.
        /// </summary>
        public static bool AllDead
        {
            get
            {
                int dead = 0;
                foreach (Character npc in _spawned)
                {
                    if (npc == null) continue;
                    if (!npc.IsDead) return false;
                    dead++;
                }
                return dead > 0;
            }
        }

        // ============================================================================
        // PLACEMENT - host only.
        // ============================================================================

        /// <summary>
        /// Host: place every spot that has nobody standing on it, dormant. Bodies not cached yet
        /// are looked for in the loaded scenes, then fetched if the donor fetch may run now.
        /// </summary>
        public static IEnumerator SpawnAllRoutine()
        {
            // Guests never place; they build only what the host announces.
            if (!CoopGate.HasHostAuthority()) yield break;

            if (SceneManagerHelper.ActiveSceneName != Scene)
            {
                Plugin.Log?.LogWarning("[Ambush] Not placing the ambush - it belongs in '" + Scene + "' and this is '"
                    + SceneManagerHelper.ActiveSceneName + "'.");
                yield break;
            }

            List<string> missing = MissingBodies();
            if (missing.Count > 0)
            {
                // The bodies may be standing in this very scene.
                EnemyTemplates.Harvest();
                missing = MissingBodies();
            }
            if (missing.Count > 0)
            {
                Plugin.Log?.LogMessage("[Ambush] " + missing.Count + " body/bodies not cached (" + string.Join(", ", missing.ToArray())
                    + ") - trying the donor fetch before placing.");
                yield return EnemyDonorHarvest.FetchMissing(missing);
                if (SceneManagerHelper.ActiveSceneName != Scene || !CoopGate.HasHostAuthority()) yield break;
            }

            AmbushNetwork.RollCall();

            int placed = 0;
            int lacking = 0;
            for (int i = 0; i < Spots.Length; i++)
            {
                Spot spot = Spots[i];
                if (spot == null || IsStanding(spot)) continue;

                GameObject template = EnemyTemplates.Get(spot.Body);
                if (template == null)
                {
                    lacking++;
                    Plugin.Log?.LogWarning("[Ambush] No cached body for '" + spot.Body + "' (" + spot.Enemy + ") - that spot "
                        + "stays empty, here and for every guest.");
                    continue;
                }

                yield return NpcPacing.WaitForCalm("placing ambush '" + spot.Enemy + "'");

                // The scene or the host role may have changed during the wait, and another
                // placement run may have filled the spot.
                if (SceneManagerHelper.ActiveSceneName != Scene || !CoopGate.HasHostAuthority()) yield break;
                if (IsStanding(spot)) continue;

                AmbushNetwork.Placement placement = AmbushNetwork.Reserve(i, spot, template);
                Character npc = BuildOne("[Ambush]", spot.Enemy, SpawnPrefix, spot.Body, placement.Uid, placement.ViewIDs,
                    spot.Position, spot.Rotation, markAlive: true);
                if (npc == null)
                {
                    Plugin.Log?.LogWarning("[Ambush] '" + spot.Enemy + "' had a body but could not be built.");
                    continue;
                }

                Register(spot, npc);
                Sleep(npc);
                ReportAiWiring(npc);
                TeachOwnSkills(npc);
                GiveTargetsIfEmpty(npc);

                // Sent only after the host's own copy stands, with the same ids.
                AmbushNetwork.Announce(placement);
                placed++;

                yield return new WaitForSeconds(GroundDelaySeconds);
                Ground(spot, npc);
            }

            Plugin.Log?.LogMessage("[Ambush] Placed " + placed + " enemy/enemies, dormant until woken"
                + (lacking > 0 ? "; " + lacking + " spot(s) left empty for want of a body." : "."));
            // The ritual site's scenery stands with the ambush, here and for every guest.
            SceneFX.Show("Conflux");
        }

        private static List<string> MissingBodies()
        {
            var missing = new List<string>();
            foreach (Spot spot in Spots)
            {
                if (spot == null) continue;
                EnemyTemplates.Want(spot.Body);
                if (!EnemyTemplates.Has(spot.Body) && !missing.Contains(spot.Body)) missing.Add(spot.Body);
            }
            return missing;
        }

        private static bool IsStanding(Spot spot)
        {
            return _bySpot.TryGetValue(spot, out Character npc) && npc != null && !npc.IsDead;
        }

        /// <summary>Counts a built enemy as this machine's, at its spot.</summary>
        public static void Register(Spot spot, Character npc)
        {
            if (npc == null) return;
            if (spot != null) _bySpot[spot] = npc;
            if (!_spawned.Contains(npc)) _spawned.Add(npc);
        }

        private static void Ground(Spot spot, Character npc)
        {
            if (npc == null) return;
            try
            {
                npc.Teleport(FootLevel(npc, spot.Position), Quaternion.Euler(spot.Rotation));
            }
            catch (Exception e)
            {
                Exception detail = e.InnerException ?? e;
                Plugin.Log?.LogWarning("[Ambush] Could not ground '" + spot.Enemy + "': " + detail.GetType().Name + ": "
                    + detail.Message + " - it stands where it was built, " + npc.transform.position + ".");
            }
        }

        // ============================================================================
        // DORMANCY, the kill and removal.
        // ============================================================================

        /// <summary>Host: switch an enemy's AI off so it stands where it was placed until Wake.</summary>
        private static void Sleep(Character npc)
        {
            var off = new List<Behaviour>();

            foreach (CharacterAI ai in npc.GetComponentsInChildren<CharacterAI>(true))
            {
                try { ai.StopMovement(); } catch { }
                if (ai.enabled) { ai.enabled = false; off.Add(ai); }
            }
            foreach (AIState state in npc.GetComponentsInChildren<AIState>(true))
            {
                if (state != null && state.enabled) { state.enabled = false; off.Add(state); }
            }

            _asleep[npc] = off;
        }

        /// <summary>Let every dormant enemy move and fight - the cue the encounter starts on.</summary>
        public static void Wake()
        {
            int woken = 0;
            foreach (KeyValuePair<Character, List<Behaviour>> entry in _asleep)
            {
                Character npc = entry.Key;
                if (npc == null || npc.IsDead) continue;

                // Only what Sleep switched off comes back on.
                foreach (Behaviour part in entry.Value)
                    if (part != null) part.enabled = true;

                CharacterAI ai = npc.GetComponent<CharacterAI>();
                if (ai != null)
                {
                    // Anchored where it was grounded, and sent to its first state so it looks for
                    // targets at once.
                    try { ai.InitStartPos(); ai.SwitchAiState(0); } catch { }
                }
                GiveTargetsIfEmpty(npc);
                woken++;
            }
            _asleep.Clear();

            Plugin.Log?.LogMessage("[Ambush] Woke " + woken + " enemy/enemies.");
        }

        /// <summary>Host: kill every spawned enemy where it stands, leaving corpses and loot.</summary>
        public static void KillAll()
        {
            if (!CoopGate.HasHostAuthority())
            {
                Plugin.Log?.LogMessage("[Ambush] Only the host can kill the ambush - the guests' copies follow it.");
                return;
            }

            int killed = 0;
            foreach (Character npc in _spawned.ToArray())
            {
                if (npc == null || npc.IsDead) continue;
                try
                {
                    // The game's own damage first, then an explicit death in case it was resisted.
                    npc.ReceiveDamage(KillDamage, Vector3.down, true);
                    if (!npc.IsDead) npc.Die(Vector3.down, false);
                    killed++;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage("[Ambush] Could not kill '" + npc.name + "': " + ex.Message);
                }
            }

            Plugin.Log?.LogMessage("[Ambush] Killed " + killed + " enemy/enemies.");
        }

        /// <summary>
        /// Remove every spawned enemy with no trace. The host also clears the guests' copies and
        /// forgets the placements, so the next ambush starts clean.
        /// </summary>
        public static void DespawnAll()
        {
            if (CoopGate.HasHostAuthority())
            {
                if (AmbushNetwork.PlacedCount > 0) CoopVFX.DespawnAmbush();
                AmbushNetwork.Forget();
            }
            DespawnLocal();
        }

        /// <summary>Remove this machine's own copies.</summary>
        public static void DespawnLocal()
        {
            int removed = 0;
            foreach (Character npc in _spawned)
            {
                if (npc == null) continue;
                // A failing Destroy is ignored so the rest are still removed.
                try { Object.Destroy(npc.gameObject); removed++; } catch { }
            }
            _spawned.Clear();
            _bySpot.Clear();
            _asleep.Clear();

            if (removed > 0) Plugin.Log?.LogMessage("[Ambush] Removed " + removed + " enemy/enemies here.");
        }

        // ============================================================================
        // BUILDING - shared with LurkerEncounters.
        // ============================================================================

        /// <summary>
        /// Build one enemy from a cached body with the uid and view ids the host minted.
        /// <paramref name="markAlive"/> is true for the host's own copy, which its AI runs; false
        /// builds a guest's puppet, with its AI taken out, that follows the host's copy.
        /// A character already standing under that uid - a placement replayed to this machine -
        /// is returned as it is. Null when the body is not cached or the build fails.
        /// </summary>
        public static Character BuildOne(string tag, string label, string sceneObjectPrefix, string body, string uid,
            int[] viewIDs, Vector3 position, Vector3 rotation, bool markAlive = false, bool logNeighbours = true)
        {
            Character existing = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
            if (existing != null)
            {
                Plugin.Log?.LogMessage(tag + " '" + label + "' (uid " + uid + ") already stands here - not building it twice.");
                return existing;
            }

            GameObject template = EnemyTemplates.Get(body);
            if (template == null)
            {
                Plugin.Log?.LogWarning(tag + " No cached body for '" + body + "' (" + label + ") - nothing built.");
                return null;
            }

            GameObject go = null;
            try
            {
                // The template is inactive, so the copy is too: nothing on it wakes until it has
                // its own identity.
                go = Object.Instantiate(template, position, Quaternion.Euler(rotation));
                go.name = sceneObjectPrefix + body;

                Character npc = go.GetComponent<Character>();
                if (npc == null)
                {
                    Plugin.Log?.LogWarning(tag + " The body '" + body + "' holds no Character - nothing built.");
                    Object.Destroy(go);
                    return null;
                }

                SideLoader.At.SetField(npc, "m_uid", new UID(uid));
                StampViewIDs(tag, label, go, viewIDs);
                if (!markAlive) StripAI(npc);

                go.SetActive(true);

                if (!markAlive)
                {
                    AmbushPuppet puppet = go.AddComponent<AmbushPuppet>();
                    puppet.Label = label;
                }

                ImmaculateWards.Apply(npc, body);

                Plugin.Log?.LogMessage(tag + " Built '" + label + "' (" + body + ") at " + position + ", uid " + uid
                    + ", view " + AmbushNetwork.Describe(viewIDs) + (markAlive ? " - this machine runs it." : " - a puppet of the host's."));

                if (logNeighbours) LogNeighbours(tag, label, npc, position);
                return npc;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(tag + " Building '" + label + "' (" + body + ") failed: " + ex.Message);
                if (go != null) Object.Destroy(go);
                return null;
            }
        }

        /// <summary>
        /// Gives the copy's views the host's ids, in the order AmbushNetwork.MintViewIDs counted
        /// them. A view left without an id gets 0 rather than keeping the donor's.
        /// </summary>
        private static void StampViewIDs(string tag, string label, GameObject go, int[] viewIDs)
        {
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            int given = viewIDs != null ? viewIDs.Length : 0;

            if (views.Length != given && !(views.Length == 0 && given == 1))
            {
                Plugin.Log?.LogWarning(tag + " '" + label + "' holds " + views.Length + " view(s) but was given " + given
                    + " id(s) - the body differs between machines, so some of it will not sync.");
            }

            for (int i = 0; i < views.Length; i++)
                views[i].viewID = i < given ? viewIDs[i] : 0;
        }

        /// <summary>A puppet is moved by the network, not by its own AI: the AI goes, a network control takes over.</summary>
        private static void StripAI(Character npc)
        {
            foreach (AIState state in npc.GetComponentsInChildren<AIState>(true))
                Object.DestroyImmediate(state);
            foreach (CharacterAI ai in npc.GetComponentsInChildren<CharacterAI>(true))
                Object.DestroyImmediate(ai);

            if (npc.GetComponentInChildren<CharacterControl>(true) == null)
                npc.gameObject.AddComponent<NetworkCharacterControl>();
        }

        /// <summary>Names the other characters close to a new enemy's spot - two on one spot is a double spawn.</summary>
        private static void LogNeighbours(string tag, string label, Character npc, Vector3 position)
        {
            if (CharacterManager.Instance == null) return;

            var near = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(position, NeighbourRadius, ref near);

            var names = new List<string>();
            foreach (Character other in near)
            {
                if (other == null || other == npc) continue;
                names.Add("'" + other.name + "' " + Vector3.Distance(other.transform.position, position).ToString("F1") + "m");
            }
            if (names.Count == 0) return;

            Plugin.Log?.LogMessage(tag + " '" + label + "' has " + names.Count + " other character(s) within " + NeighbourRadius
                + "m: " + string.Join(", ", names.ToArray()) + ".");
        }

        /// <summary>One line on how an enemy's AI is put together, and a warning if it has none to fight with.</summary>
        public static void ReportAiWiring(Character npc)
        {
            if (npc == null) return;
            try
            {
                CharacterAI ai = npc.GetComponentInChildren<CharacterAI>(true);
                AIState[] states = npc.GetComponentsInChildren<AIState>(true);
                int statesOn = 0;
                foreach (AIState state in states)
                    if (state != null && state.enabled) statesOn++;

                TargetingSystem targeting = npc.TargetingSystem;
                NavMeshAgent agent = npc.GetComponent<NavMeshAgent>();
                PhotonView view = npc.photonView;
                CharacterControl control = npc.CharacterControl;

                var targets = new List<string>();
                if (targeting != null && targeting.TargetableFactions != null)
                    foreach (Character.Factions f in targeting.TargetableFactions) targets.Add(f.ToString());

                Plugin.Log?.LogMessage("[Ambush] AI '" + npc.name + "' | control=" + (control != null ? control.GetType().Name : "NONE")
                    + " | ai=" + (ai != null ? (ai.enabled ? "on" : "off") : "NONE")
                    + " | states=" + statesOn + "/" + states.Length
                    + " | current=" + (ai != null && ai.CurrentAiState != null ? ai.CurrentAiState.GetType().Name : "none")
                    + " | isAI=" + npc.IsAI
                    + " | faction=" + npc.Faction
                    + " | targets=" + (targets.Count > 0 ? string.Join("/", targets.ToArray()) : "NONE")
                    + " | agent=" + (agent != null ? (agent.enabled ? "on" : "off") : "none")
                    + " | view=" + (view != null ? view.viewID.ToString() : "NONE"));

                if (ai == null || states.Length == 0)
                    Plugin.Log?.LogWarning("[Ambush] '" + npc.name + "' has " + (ai == null ? "no CharacterAI" : "no AI states")
                        + " - it will stand and never fight. The body was harvested without its AI.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] Could not report the AI of '" + npc.name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the enemy's skill knowledge hold the skills its body carries. A copy made from an
        /// inactive template never registered them, and its AI can only use what it knows.
        /// </summary>
        public static void TeachOwnSkills(Character npc)
        {
            if (npc == null || npc.Inventory == null) return;
            CharacterSkillKnowledge knowledge = npc.Inventory.SkillKnowledge;
            if (knowledge == null) return;

            int carried = 0;
            int taught = 0;
            foreach (Skill skill in npc.GetComponentsInChildren<Skill>(true))
            {
                if (skill == null) continue;
                carried++;
                if (knowledge.IsItemLearned(skill.ItemID)) continue;

                try
                {
                    // Already under the knowledge: register it there. Anywhere else: move it in.
                    if (skill.transform.parent == knowledge.transform) skill.ForceUpdateParentChange();
                    else knowledge.AddItem(skill);
                    taught++;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage("[Ambush] Could not teach '" + npc.name + "' its skill " + skill.ItemID + ": " + ex.Message);
                }
            }

            if (carried > 0)
                Plugin.Log?.LogMessage("[Ambush] '" + npc.name + "' carries " + carried + " skill(s); " + taught + " newly taught.");
        }

        /// <summary>A body harvested with no targetable factions would never pick a fight: give it the players.</summary>
        public static void GiveTargetsIfEmpty(Character npc)
        {
            if (npc == null) return;
            TargetingSystem targeting = npc.TargetingSystem;
            if (targeting == null) return;
            if (targeting.TargetableFactions != null && targeting.TargetableFactions.Length > 0) return;

            targeting.TargetableFactions = new[] { Character.Factions.Player };
            Plugin.Log?.LogMessage("[Ambush] '" + npc.name + "' had nothing to target - it now targets the players.");
        }

        /// <summary>
        /// The floor under a point, found with a ray cast down past the character's own colliders;
        /// the point itself when no floor is found.
        /// </summary>
        public static Vector3 FootLevel(Character npc, Vector3 position)
        {
            // The character's own colliders are switched off for the probe, or it would find its
            // own head.
            var own = new List<Collider>();
            if (npc != null)
            {
                foreach (Collider c in npc.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || !c.enabled) continue;
                    c.enabled = false;
                    own.Add(c);
                }
            }

            try
            {
                if (Physics.Raycast(position + Vector3.up * FootProbeAbove, Vector3.down, out RaycastHit hit,
                    FootProbeAbove + FootProbeBelow))
                    return hit.point;
                return position;
            }
            finally
            {
                foreach (Collider c in own) c.enabled = true;
            }
        }
    }
}
