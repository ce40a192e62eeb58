using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// The over-the-wire half of RitualEnemySpawner's ambushes.
    ///
    /// Everything that ties one character together is minted ONCE, on the host, and then rebuilt -
    /// identically - everywhere:
    ///
    ///   uid       the lurker's id
    ///   viewIDs   the host's PhotonView ids, one for every view the character holds
    ///   pose      position and rotation
    ///
    /// A body the remote has not fetched yet is waited for rather than refused.
    /// </summary>
    public static class AmbushNetwork
    {
        /// <summary>
        /// Built once on the host and sent unchanged, so every client builds the same uid, views
        /// and pose.
        /// </summary>
        public class Placement
        {
            public int SpotIndex;
            public string Body;
            public string Uid;
            public int[] ViewIDs;

            public Vector3 Position;
            public Vector3 Rotation;
        }

        /// <summary>
        /// How long a guest waits for a body it has been asked to build.
        /// </summary>
        private const float TemplateWaitSeconds = 10f;

        /// <summary>
        /// Every placement this session has, in the order it happened - resent to anyone who joins later,
        /// because the RPCs are not buffered.
        /// </summary>
        private static readonly List<Placement> _placed = new List<Placement>();

        /// <summary>
        /// Host: mint the uid and view ids for one lurker at one spot.
        /// </summary>
        public static Placement Reserve(int spotIndex, RitualEnemySpawner.Spot spot, GameObject template)
        {
            // Every call mints a fresh uid and fresh view ids, so reserving the same spot twice
            // gives two distinct characters.
            return new Placement
            {
                SpotIndex = spotIndex,
                Body = spot.Body,
                Uid = UID.Generate().ToString(),
                ViewIDs = MintViewIDs("[Ambush]", spot.Enemy, template),
                Position = spot.Position,
                Rotation = spot.Rotation,
            };
        }

        /// <summary>
        /// Mint one lurker's worth of view ids, preferring SCENE ids and falling back to player-owned ones.
        /// </summary>
        public static int[] MintViewIDs(string tag, string label, GameObject template)
        {
            // Ask for every view the clone will hold, not just the root.
            int needed = template != null ? template.GetComponentsInChildren<PhotonView>(true).Length : 1;
            // A null template, or one without any PhotonView, still gets one id.
            if (needed < 1) needed = 1;

            var ids = new int[needed];
            int scene = 0;
            int owned = 0;

            // Ids are handed out in order, one per view. Each slot tries a scene id first, then a
            // player-owned one, and ends up 0 if both fail. With 3 views, 2 scene and 1 owned, the
            // log reads "got 2 (1 player-owned, 0 none)".
            for (int i = 0; i < needed; i++)
            {
                ids[i] = MintOne(tag, label, ref scene, ref owned);
            }

            if (scene < needed)
            {
                // A player-owned id still spawns the lurker on THIS machine, but a guest will not register it.
                Plugin.Log?.LogWarning(tag + " '" + label + "' wanted " + needed + " SCENE view id(s) and got " +
                    scene + " (" + owned + " player-owned, " + (needed - scene - owned) + " none). A player-owned " +
                    "id still works on this machine but a guest will refuse to register the character - " +
                    "Character.ProcessInit only calls AddCharacter for a scene view - so it would be visible and " +
                    "unfindable.");
            }

            return ids;
        }

        private static int MintOne(string tag, string label, ref int scene, ref int owned)
        {
            try
            {
                int id = PhotonNetwork.AllocateSceneViewID();
                // A non-positive id is treated as a failure, the same as an exception.
                if (id > 0)
                {
                    scene++;
                    return id;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage(tag + " AllocateSceneViewID threw for '" + label + "': " + e.Message);
            }

            try
            {
                int id = PhotonNetwork.AllocateViewID();
                if (id > 0)
                {
                    owned++;
                    return id;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage(tag + " AllocateViewID threw for '" + label + "': " + e.Message);
            }

            // 0 stands for no id; it is left in the array rather than dropping the slot.
            return 0;
        }

        /// <summary>
        /// Host: tell every other client one of these was just built here.
        /// </summary>
        public static void Announce(Placement placement)
        {
            if (placement == null) return;

            // Remember it for anyone who joins later - see _placed.
            _placed.Add(placement);

            CoopVFX.SpawnAmbushEnemy(
                placement.SpotIndex,
                placement.Body,
                placement.Uid,
                placement.ViewIDs,
                placement.Position,
                placement.Rotation);
        }

        /// <summary>
        /// Host: replay every placement this session to one player who has just arrived.
        /// </summary>
        public static void ResendTo(PhotonPlayer player)
        {
            if (player == null || _placed.Count == 0) return;

            Plugin.Log?.LogMessage("[Ambush] Replaying " + _placed.Count + " placement(s) to player " +
                player.ID + " - they joined after the ambush was staged, and these RPCs are not buffered.");

            // Replayed in the order the placements happened.
            foreach (Placement p in _placed)
            {
                CoopVFX.SpawnAmbushEnemyTo(player, p.SpotIndex, p.Body, p.Uid, p.ViewIDs, p.Position, p.Rotation);
            }
        }

        /// <summary>The ambush is over, the next one starts clean.</summary>
        public static void Forget()
        {
            // After this, PlacedCount is 0, so AmbushJoinRelay stops replaying and ResendTo sends
            // nothing.
            _placed.Clear();
        }

        public static int PlacedCount
        {
            get { return _placed.Count; }
        }

        /// <summary>
        /// Guest: rebuild a lurker the host just built, wherever it actually is.
        /// </summary>
        public static IEnumerator ReceiveRoutine(
            int spotIndex, string body, string uid, int[] viewIDs, Vector3 position, Vector3 rotation)
        {
            // The index is only meaningful if both ends list the same Spots in the same order.
            if (spotIndex < 0 || spotIndex >= RitualEnemySpawner.Spots.Length)
            {
                // A different version of the mod on the other end - say so rather than throwing.
                Plugin.Log?.LogWarning("[Ambush] Told to build spot " + spotIndex +
                    ", which does not exist here - the host is running a different version of this mod.");
                yield break;
            }

            RitualEnemySpawner.Spot spot = RitualEnemySpawner.Spots[spotIndex];

            // Measured in real time, so time scale or a pause cannot stretch or shrink the
            // 10-second wait.
            float start = Time.realtimeSinceStartup;
            bool announcedWait = false;

            // Checked once per frame until the body is cached or the wait runs out.
            while (!EnemyTemplates.Has(body))
            {
                if (Time.realtimeSinceStartup - start > TemplateWaitSeconds)
                {
                    Plugin.Log?.LogError("[Ambush] NEVER GOT A BODY for '" + body + "' (" + spot.Enemy + ") after " +
                        TemplateWaitSeconds + "s. This client has " + EnemyTemplates.CachedCount + " body/bodies " +
                        "cached; that one is not among them, so this enemy will be missing HERE while it stands on " +
                        "the host. The menu fetch did not run or did not complete on this machine - see [Ambush] " +
                        "lines from the main menu.");
                    yield break;
                }

                if (!announcedWait)
                {
                    announcedWait = true;
                    Plugin.Log?.LogMessage("[Ambush] Asked to build '" + body + "' before it was cached here - " +
                        "waiting up to " + TemplateWaitSeconds + "s for the fetch to reach it.");
                }

                yield return null;
            }

            // Built with the host's uid and view ids, so both machines refer to the same
            // character.
            Character npc = RitualEnemySpawner.BuildOne(
                tag: "[Ambush]",
                label: spot.Enemy,
                sceneObjectPrefix: "ElattAmbush_",
                body: body,
                uid: uid,
                viewIDs: viewIDs,
                position: position,
                rotation: rotation,
                logNeighbours: false);

            if (npc == null)
            {
                Plugin.Log?.LogWarning("[Ambush] Had the body for '" + body + "' but could not build it.");
                yield break;
            }

            // Registered only after a successful build, so a failed build leaves nothing behind
            // for DespawnLocal to find.
            RitualEnemySpawner.Register(spot, npc);

            Plugin.Log?.LogMessage("[Ambush] Built the host's '" + spot.Enemy + "' (" + body + ") here, uid " +
                uid + ", view " + Describe(viewIDs) + ".");
        }

        /// <summary>Guest: the host has cleared the ambush - take ours down too.</summary>
        public static void ReceiveDespawn()
        {
            Plugin.Log?.LogMessage("[Ambush] The host has cleared the ambush - removing this client's copies.");
            RitualEnemySpawner.DespawnLocal();
        }

        /// <summary>
        /// Host: find out whether every participant actually has every ambush body.
        /// </summary>
        public static void RollCall()
        {
            var bodies = new List<string>();
            foreach (RitualEnemySpawner.Spot spot in RitualEnemySpawner.Spots)
            {
                // Each body is listed once, in first-seen order, even when several spots share it.
                if (!bodies.Contains(spot.Body)) bodies.Add(spot.Body);
            }

            string[] all = bodies.ToArray();

            // The host reports its own inventory before asking the guests for theirs.
            ReportInventory(all, "host");
            CoopVFX.AmbushRollCall(all);
        }

        /// <summary>
        /// Name the bodies this machine is missing.
        ///
        /// Every participant runs this - the host against the whole roster, a guest against whatever the
        /// host proposes.
        /// </summary>
        public static void ReportInventory(string[] bodies, string who)
        {
            if (bodies == null) return;

            var missing = new List<string>();
            var present = new List<string>();
            foreach (string b in bodies)
            {
                (EnemyTemplates.Has(b) ? present : missing).Add(b);
            }

            if (missing.Count == 0)
            {
                Plugin.Log?.LogMessage("[Ambush] ROLL CALL (" + who + "): all " + present.Count + " ambush " +
                    "body/bodies are cached here.");
                return;
            }

            Plugin.Log?.LogError("[Ambush] ROLL CALL (" + who + "): " + missing.Count + " of " + bodies.Length +
                " ambush body/bodies are NOT cached on this machine (" + string.Join(", ", missing.ToArray()) +
                "). Those enemies cannot be built here, so they will be missing from this screen however well " +
                "the rest of the encounter works. The main-menu fetch is what fills this - look for " +
                "'[Ambush] Menu fetch done' above.");
        }

        public static string Describe(int[] viewIDs)
        {
            // For example, {1001, 1002} becomes "1001/1002"; null or empty becomes "none".
            if (viewIDs == null || viewIDs.Length == 0) return "none";

            var sb = new System.Text.StringBuilder();
            foreach (int id in viewIDs)
            {
                if (sb.Length > 0) sb.Append('/');
                sb.Append(id);
            }
            return sb.ToString();
        }
    }
}
