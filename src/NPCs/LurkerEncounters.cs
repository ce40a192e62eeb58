/*
 * Places one-time enemy encounters from a fixed table and records the ones that have been beaten
 * through quest-event flags. Init registers a kill flag for each table row and asks EnemyTemplates
 * for the bodies. SpawnAllRoutine, on the host only, builds each unbeaten row for the active
 * scene, grounds it and announces its uid and view ids, so guests run ReceiveRoutine and build a
 * matching copy. Each row's Live field links the placed character to LurkerWatcher, which polls on
 * the host and calls MarkKilled once the character is dead. ResetAll clears the flags and destroys
 * standing copies, while DespawnLocal destroys only this machine's copies.
 */
using System.Collections;
using System.Collections.Generic;
using SideLoader.Managers;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    // One-time encounters placed in specific scenes.
    //
    // The host places each one and announces its body and network ids; every guest builds the same character by the
    // same route. Once beaten, an encounter is recorded and never placed again.
    public static class LurkerEncounters
    {
        /// <summary>
        /// Passed to BuildOne on both the host route and the guest route.
        /// </summary>
        public const string SpawnPrefix = "ElattLurker_";

        // ----- The Shell Horror -----
        public const string EmercarShellHorror     = "ShellHorror_NIxgJCDhDE2HlcU1YhW0Ww";
        /// <summary>
        /// The UID half of the body key above; RegisterWants requests the body by this pair.
        /// </summary>
        public const string EmercarShellHorrorUID  = "NIxgJCDhDE2HlcU1YhW0Ww";
        public const string EmercarShellHorrorScene = "Emercar_Dungeon3";

        // Quest family the kill flags are registered under.
        const string FamilyName = "ChampionsOfElatt";

        // Set once an encounter has been beaten, so it never returns. Each lurker gets its own flag, so beating one
        // does not remove the others.
        static string FlagUID(Lurker lurker) => "championsofelatt.lurker." + lurker.Key;

        // How long a guest waits for a body before giving up, and how long the host lets the scene settle before grounding.
        const float TemplateWaitSeconds = 10f;
        /// <summary>
        /// Pause between Place and Ground in SpawnAllRoutine.
        /// </summary>
        const float GroundDelaySeconds  = 0.5f;

        // ============================================================================
        // THE TABLE. One row per encounter.
        // ============================================================================
        public static readonly Lurker[] Lurkers =
        {
            new Lurker
            {
                // Key must be unique: it names the kill flag, and guests find the row by it in
                // Find. The four rows share one body, but each has its own Key and its own flag.
                Key      = "hallowed1.shellhorror",
                Label    = "Shell Horror",
                Body     = EmercarShellHorror,
                Scene    = "Hallowed_Dungeon1",
                Position = new Vector3(33.132f, 26.752f, 476.283f)
            },
            new Lurker
            {
                Key      = "emercar3.shellhorror",
                Label    = "Shell Horror",
                Body     = EmercarShellHorror,
                Scene    = "Emercar_Dungeon3",
                Position = new Vector3(20.069f, 0.03f, 16.787f)
            },
            new Lurker
            {
                Key      = "antiquefield8.shellhorror",
                Label    = "Shell Horror",
                Body     = EmercarShellHorror,
                Scene    = "AntiqueField_Dungeon8",
                Position = new Vector3(-7.606f, -4.843f, 48.348f)
            },
            new Lurker
            {
                Key      = "abrassar4.shellhorror",
                Label    = "Shell Horror",
                Body     = EmercarShellHorror,
                Scene    = "Abrassar_Dungeon4",
                Position = new Vector3(-70.348f, -20.964f, -60.504f)
            },
        };

        /// <summary>
        /// One table row plus its runtime state. Rotation is Euler angles in degrees, used when
        /// building and again by Ground.
        /// </summary>
        public class Lurker
        {
            public string   Key;
            public string   Label;
            public string   Body;
            public string   Scene;
            public Vector3  Position;
            public Vector3  Rotation     = Vector3.zero;
            /// <summary>
            /// Added on top of the floor height found in Ground; 0 stands the body on the floor.
            /// </summary>
            public float    GroundOffset = 0f;

            // Runtime state only; rebuilt every session.
            [System.NonSerialized] public QuestEventSignature Flag;
            /// <summary>
            /// The character this machine placed or built for the row, or null. LurkerWatcher,
            /// ResetAll and DespawnLocal read it.
            /// </summary>
            [System.NonSerialized] public Character Live;
        }

        // ============================================================================
        // INIT - registers the kill flags and the bodies needed.
        // ============================================================================
        public static void Init()
        {
            foreach (var lurker in Lurkers)
            {
                // The returned signature is kept on the row so MarkKilled can add a stack to it
                // later.
                lurker.Flag = CustomQuests.CreateQuestEvent(
                    FlagUID(lurker), false, false, true, FamilyName,
                    "Lurker killed - " + lurker.Key,
                    "Set once this one-time encounter has been defeated, so it never returns.");

                if (lurker.Flag == null)
                    Plugin.Log?.LogError("[Lurker] Could not register the kill flag for '" + lurker.Key + "' - that "
                        + "encounter will come back every time the area is loaded.");
            }

            RegisterWants();
        }

        public static void RegisterWants()
        {
            EnemyTemplates.WantByUID(EmercarShellHorror, EmercarShellHorrorUID);
        }

        // Every body that any lurker needs, once each.
        public static System.Collections.Generic.IEnumerable<string> RequiredBodies()
        {
            // Duplicates are skipped, so with all four rows on EmercarShellHorror this returns a
            // single entry.
            var bodies = new System.Collections.Generic.List<string>();

            foreach (var lurker in Lurkers)
                if (!bodies.Contains(lurker.Body)) bodies.Add(lurker.Body);

            return bodies;
        }

        // True while at least one un-beaten lurker belongs in the scene that is loaded.
        public static bool AnyBelongsInActiveScene()
        {
            var active = SceneManagerHelper.ActiveSceneName;

            foreach (var lurker in Lurkers)
                if (lurker.Scene == active && !HasBeenKilled(lurker)) return true;

            return false;
        }

        // ============================================================================
        // PLACEMENT - host only.
        // ============================================================================

        // Host only: the ids and the body travel to the guests in the announcement.
        public static IEnumerator SpawnAllRoutine()
        {
            // Checked before any work, and again after the calm wait below, because authority can
            // change while the routine is paused.
            if (!CoopGate.HasHostAuthority()) yield break;

            var scene = SceneManagerHelper.ActiveSceneName;

            foreach (var lurker in Lurkers)
            {
                if (lurker.Scene != scene) continue;

                if (HasBeenKilled(lurker))
                {
                    Plugin.Log?.LogMessage("[Lurker] '" + lurker.Key + "' was beaten in an earlier visit - not placing it again. "
                        + "Resetting the questline from the F5 menu is what brings it back.");
                    continue;
                }
                // A row that is already standing and alive is left alone, so running the routine
                // twice does not double the encounter.
                if (lurker.Live != null && !lurker.Live.IsDead) continue;

                // Without a cached body nothing is placed and nothing is sent to the guests, and the log says so.
                var template = EnemyTemplates.Get(lurker.Body);
                if (template == null)
                {
                    Plugin.Log?.LogWarning("[Lurker] No cached body for '" + lurker.Body + "' (" + lurker.Key + ") - "
                        + "nothing placed, and nothing sent to the guests either. The menu fetch either did not run "
                        + "or could not find it; see the [Ambush] donor lines from the main menu.");
                    continue;
                }

                // If the scene or host authority changes during this wait, the checks after it end
                // the whole routine, not just this row.
                yield return NpcPacing.WaitForCalm("placing lurker '" + lurker.Key + "'");

                if (SceneManagerHelper.ActiveSceneName != lurker.Scene) yield break;
                if (!CoopGate.HasHostAuthority()) yield break;

                // Sets lurker.Live when the build succeeds; Ground below works on that character.
                Place(lurker, template);
                yield return new WaitForSeconds(GroundDelaySeconds);

                if (lurker.Live != null) Ground(lurker);
                yield return null;
            }
        }

        static void Place(Lurker lurker, GameObject template)
        {
            // View ids are minted before the body is built.
            var viewIDs = AmbushNetwork.MintViewIDs("[Lurker]", lurker.Label, template);
            // A fresh uid for each placement; guests receive it in the announcement.
            var uid = UID.Generate().ToString();

            // markAlive is true on the host, while the guest build in ReceiveRoutine passes false.
            var host = RitualEnemySpawner.BuildOne("[Lurker]", lurker.Label, SpawnPrefix, lurker.Body,
                uid, viewIDs, lurker.Position, lurker.Rotation, markAlive: true);

            if (host == null)
            {
                Plugin.Log?.LogWarning("[Lurker] '" + lurker.Key + "' had a body but could not be built.");
                return;
            }

            lurker.Live = host;
            // These three calls run only on the host route; ReceiveRoutine builds without them.
            RitualEnemySpawner.ReportAiWiring(host);
            RitualEnemySpawner.TeachOwnSkills(host);
            RitualEnemySpawner.GiveTargetsIfEmpty(host);

            // Sent only after a successful build, so guests never hear of a body the host failed
            // to make.
            Announce(lurker, uid, viewIDs);

            Plugin.Log?.LogMessage("[Lurker] Placed '" + lurker.Key + "' (" + lurker.Body + ") in " + lurker.Scene
                + " at " + host.transform.position + ", uid " + uid + ", view " + AmbushNetwork.Describe(viewIDs) + ".");
        }

        static void Ground(Lurker lurker)
        {
            if (lurker.Live == null) return;

            try
            {
                // The foot level under the table position, raised by GroundOffset. For example, a
                // floor found at y 26.1 with an offset of 0.2 stands the body at y 26.3.
                var settled = RitualEnemySpawner.FootLevel(lurker.Live, lurker.Position) + Vector3.up * lurker.GroundOffset;
                lurker.Live.Teleport(settled, Quaternion.Euler(lurker.Rotation));
            }
            catch (System.Exception e)
            {
                // Prefers the inner exception's type and message when one is present.
                var detail = e.InnerException ?? e;
                Plugin.Log?.LogWarning("[Lurker] Could not ground '" + lurker.Key + "': " + detail.GetType().Name
                    + ": " + detail.Message + " | it is standing at " + lurker.Live.transform.position + " rather than on "
                    + "the floor under " + lurker.Position + ".");
            }
        }

        // ============================================================================
        // NETWORK - the host announces each placement; guests build the same body with the same ids.
        // ============================================================================
        static void Announce(Lurker lurker, string uid, int[] viewIDs)
        {
            CoopVFX.SpawnLurker(lurker.Key, lurker.Body, uid, viewIDs, lurker.Position, lurker.Rotation);
        }

        // Guest side: waits for the body to be cached, then builds it with the host's ids.
        public static IEnumerator ReceiveRoutine(string key, string body, string uid, int[] viewIDs,
            Vector3 position, Vector3 rotation)
        {
            // The key picks the local row so Live is set on it. The label comes from this client's
            // table, while the body, ids and placement come from the host.
            var lurker = Find(key);
            if (lurker == null)
            {
                Plugin.Log?.LogWarning("[Lurker] Told to build '" + key + "', which is not in this client's table - the "
                    + "host is running a different version of this mod.");
                yield break;
            }

            var start = Time.realtimeSinceStartup;

            // Polls once a frame, for up to TemplateWaitSeconds of real time.
            while (!EnemyTemplates.Has(body))
            {
                if (Time.realtimeSinceStartup - start > TemplateWaitSeconds)
                {
                    Plugin.Log?.LogError("[Lurker] NEVER GOT A BODY for '" + body + "' (" + key + ") after "
                        + TemplateWaitSeconds + "s. This client has " + EnemyTemplates.CachedCount + " body/bodies "
                        + "cached and that is not one of them, so this encounter will be missing HERE while it "
                        + "stands on the host.");
                    yield break;
                }

                yield return null;
            }

            // Uses the host's position as sent; there is no grounding step on this side.
            var live = RitualEnemySpawner.BuildOne("[Lurker]", lurker.Label, SpawnPrefix, body,
                uid, viewIDs, position, rotation, markAlive: false);
            if (live == null) yield break;

            lurker.Live = live;
            Plugin.Log?.LogMessage("[Lurker] Built the host's '" + key + "' (" + body + ") here, uid " + uid
                + ", view " + AmbushNetwork.Describe(viewIDs) + ".");
        }

        public static Lurker Find(string key)
        {
            foreach (var lurker in Lurkers)
                if (lurker.Key == key) return lurker;

            return null;
        }

        // ----- Kill detection, so a beaten encounter does not come back -----

        public static bool HasBeenKilled(Lurker lurker)
        {
            // With no event manager, every lurker reads as not beaten.
            var events = QuestEventManager.Instance;
            if (events == null) return false;

            // Any positive stack counts as killed.
            return events.GetEventCurrentStack(FlagUID(lurker)) > 0;
        }

        // Host only.
        public static void MarkKilled(Lurker lurker)
        {
            if (!CoopGate.HasHostAuthority()) return;

            // An already flagged lurker is skipped, so the stack is never added twice.
            if (HasBeenKilled(lurker)) return;

            var events = QuestEventManager.Instance;
            if (events == null || lurker.Flag == null)
            {
                // A failure here means the next visit simply spawns the encounter again.
                Plugin.Log?.LogError("[Lurker] '" + lurker.Key + "' was killed but the flag could not be saved "
                    + "(manager=" + (events != null) + ", flag=" + (lurker.Flag != null)
                    + ") - it will be back the next time this area is loaded.");
                return;
            }

            events.AddEvent(lurker.Flag, 1);
            Plugin.Log?.LogMessage("[Lurker] '" + lurker.Key + "' has been beaten - recorded, and it will not "
                + "return unless the questline is reset from the F5 menu.");
        }

        // ============================================================================
        // RESET and removal.
        // ============================================================================
        public static void ResetAll()
        {
            var events = QuestEventManager.Instance;
            var cleared = 0;
            var removed = 0;

            foreach (var lurker in Lurkers)
            {
                // Flags are cleared on whichever machine calls this, but only the host tells
                // guests to despawn their copies.
                if (events != null && HasBeenKilled(lurker)) { events.RemoveEvent(FlagUID(lurker), true); cleared++; }

                if (lurker.Live != null)
                {
                    // Errors from Destroy are swallowed, and Live is cleared either way.
                    try { Object.Destroy(lurker.Live.gameObject); removed++; } catch { }
                    lurker.Live = null;
                }
            }

            if (CoopGate.HasHostAuthority()) CoopVFX.DespawnLurkers();

            Plugin.Log?.LogMessage("[Lurker] Reset - " + cleared + " kill record(s) forgotten, " + removed
                + " standing encounter(s) removed. They are all due again.");
        }

        // Removes this machine's own copies, at the host's request.
        public static void DespawnLocal()
        {
            var removed = 0;

            foreach (var lurker in Lurkers)
            {
                if (lurker.Live == null) continue;

                try { Object.Destroy(lurker.Live.gameObject); removed++; } catch { }
                lurker.Live = null;
            }

            Plugin.Log?.LogMessage("[Lurker] Removed " + removed + " encounter(s) here at the host's request.");
        }
    }

    // ---------------------------------------------------------------------------
    // THE WATCHER - notices a lurking encounter being killed and records it.
    //
    // Polls every half second on the host.
    // ---------------------------------------------------------------------------
    public class LurkerWatcher : MonoBehaviour
    {
        const float CheckIntervalSeconds = 0.5f;

        float _nextCheck;

        void Update()
        {
            // Throttles the check to once per half second of scaled game time. _nextCheck starts
            // at 0, so the first frame checks.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            CoopGate.Guard("LurkerWatcher", () =>
            {
                if (!CoopGate.HasHostAuthority()) return;

                foreach (var lurker in LurkerEncounters.Lurkers)
                {
                    var live = lurker.Live;
                    if (live == null) continue;

                    // Clearing Live after MarkKilled means a dead lurker is reported only once,
                    // and MarkKilled itself ignores an already flagged one.
                    if (live.IsDead)
                    {
                        LurkerEncounters.MarkKilled(lurker);

                        // Dropped so it is not checked again.
                        lurker.Live = null;
                    }
                }
            });
        }
    }
}
