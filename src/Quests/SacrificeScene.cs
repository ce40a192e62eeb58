/*
 * Stages the end of the questline in one of two outcomes, chosen by RitualPerformer.Performer.
 * BuildRoutine removes the combat barrier. On the host only, it then clears any existing Caber and
 * respawns him either as a dead body holding the blade or alive and kneeling. It also teleports
 * the local player and summons the heralds at outcome-specific spots, and only then sets
 * TriggerPoint and Standing. SpeakRoutine is started by SacrificeSceneWatcher when the player
 * comes near TriggerPoint. It plays either narration pages through the first summoned herald or
 * Caber's voiced farewell, then hands out items and completes the quest. The static flags
 * Standing, Spoken and FarewellRunning carry state between the build coroutine, the watcher and
 * TryBuildFarewell.
 */
using BepInEx;
using Champions_of_Elatt.NPCs;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using System;
using System.Collections;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    public static class SacrificeScene
    {
        /// <summary>
        /// Distance in world units from TriggerPoint within which the watcher starts the scene; the
        /// watcher compares squared distances, so 3 is checked as 9.
        /// </summary>
        public const float TriggerRadius = 3f;

        /// <summary>
        /// Seconds Caber takes to turn toward the player before his farewell opens.
        /// </summary>
        public const float TurnSeconds = 0.9f;

        /// <summary>
        /// Pose cast on the living Caber with Immobilized and passed to every summoned herald, so
        /// the whole vigil shares one pose.
        /// </summary>
        public const Character.SpellCastType VigilPose = CaberConversationPose.Kneel;

        /// <summary>
        /// Item IDs given to the player after Caber's farewell dialogue ends.
        /// </summary>
        public const int EverlightID = -1912;
        public const int BackpackID = -1937;
        /// <summary>
        /// Equipped on Caber's body during the build, given to the player after the narration, and
        /// found by this ID in TakeTheBladeFrom.
        /// </summary>
        public const int BodyBladeID = -1961;

        /// <summary>
        /// Passed as the speaker name of every narration page built in BuildPages.
        /// </summary>
        private const string NoSpeaker = " ";

        /// <summary>
        /// Seconds to poll for a freshly spawned Caber before logging an error and giving up.
        /// </summary>
        private const float BodyAppearTimeout = 4f;
        /// <summary>
        /// Pause between Caber finishing his turn and the farewell dialogue being forced.
        /// </summary>
        private const float FarewellOpeningDelay = 1.25f;
        /// <summary>
        /// Pause after NpcChatter.Rest before Caber is turned toward the player.
        /// </summary>
        private const float StandUpSeconds = 0.8f;
        /// <summary>
        /// Seconds to wait for the previous Caber to leave the character registry after its destroy
        /// RPC; running out only logs or continues, it does not stop the build.
        /// </summary>
        private const float OldBodyClearTimeout = 2f;

        /// <summary>
        /// One herald placement: FindHerald matches NameContains against herald names ignoring
        /// case, and Position and Rotation go unchanged to RelicHeralds.SummonUnarmedAt.
        /// </summary>
        public class Spot
        {
            public readonly string NameContains;
            public readonly Vector3 Position;
            public readonly Vector3 Rotation;

            public Spot(string nameContains, Vector3 position, Vector3 rotation)
            {
                NameContains = nameContains;
                Position = position;
                Rotation = rotation;
            }
        }

        /// <summary>
        /// Where the dead Caber is spawned in Caber's outcome; it also becomes TriggerPoint for
        /// that outcome.
        /// </summary>
        public static readonly Vector3 CaberBodyPosition = new Vector3(-368.452f, -18.696f, -90.182f);
        public static readonly Vector3 CaberBodyRotation = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Teleport target for the local player in Caber's outcome; the rotation is turned into a
        /// quaternion with Quaternion.Euler.
        /// </summary>
        public static readonly Vector3 CaberOutcomePlayerPosition = new Vector3(-359.295f, -19.970f, -90.712f);
        public static readonly Vector3 CaberOutcomePlayerRotation = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Where the living Caber is spawned in the player's outcome; it also becomes TriggerPoint
        /// for that outcome.
        /// </summary>
        public static readonly Vector3 LivingCaberPosition = new Vector3(-372.440f, -19.970f, -86.594f);
        public static readonly Vector3 LivingCaberRotation = new Vector3(0f, 280f, 0f);

        public static readonly Vector3 PlayerOutcomePlayerPosition = new Vector3(-358.531f, -19.715f, -85.080f);
        public static readonly Vector3 PlayerOutcomePlayerRotation = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Herald placements for Caber's outcome, summoned in array order; the first one that
        /// summons successfully becomes the dialogue host for the narration.
        /// </summary>
        public static readonly Spot[] CaberOutcomeHeraldSpots = new Spot[]
        {
            new Spot("Calpheon", new Vector3(-365.976f, -19.970f, -92.069f), new Vector3(0f, 330f, 0f)),
            new Spot("Velia",    new Vector3(-366.873f, -19.970f, -88.184f), new Vector3(0f,  180f, 0f)),
            new Spot("Muiquun",  new Vector3(-369.501f, -19.970f, -87.978f), new Vector3(0f,  160f, 0f)),
            new Spot("Heidel",   new Vector3(-369.430f, -19.970f, -92.689f), new Vector3(0f,  20f, 0f)),
        };

        /// <summary>
        /// Caber's farewell lines in spoken order, turned into a voiced node run by
        /// TryBuildFarewell.
        /// </summary>
        public static readonly string[] CaberFarewell = new string[]
        {
            "It's done... by Elatt, we've truly done it. The Immaculate lies dead, and the terror that haunted my order is no more.",
            "Breathe, friend. This victory is ours. My brothers and sisters can finally rest.",
            "Look at the blade... our ascended weapon of legend. It shines with every sacrifice that brought us here.",
            "Keep the blade close. It is the hope our order dreamed of... and you helped bring it into the world.",
            "I'm returning to Monsoon to deliver word of our triumph. After all we've endured... I owe you a debt I can never repay. If you ever need me, I'll be there.",
        };

        /// <summary>
        /// Herald placements for the player's outcome, all given the same rotation.
        /// </summary>
        public static readonly Spot[] PlayerOutcomeHeraldSpots = new Spot[]
        {
            new Spot("Calpheon", new Vector3(-375.666f, -19.590f, -89.332f), new Vector3(0f, 90f, 0f)),
            new Spot("Velia",    new Vector3(-375.509f, -19.748f, -87.343f), new Vector3(0f, 90f, 0f)),
            new Spot("Muiquun",  new Vector3(-375.876f, -19.803f, -86.131f), new Vector3(0f, 90f, 0f)),
            new Spot("Heidel",   new Vector3(-375.952f, -19.839f, -84.489f), new Vector3(0f, 90f, 0f)),
        };

        /// <summary>
        /// Narration for Caber's outcome, one statement node per entry, chained in array order;
        /// BuildPages makes nodes[0] the prime node, so this array must not be empty.
        /// </summary>
        public static readonly string[] Pages = new string[]
        {
            "(The dust settles over a chamber buried in Scourge corpses. Caber sits slumped against a stone, unmoving... his body drained from pouring his life force into the Exalted Blade. His wounds are too deep... far beyond even Elatt's reach. The silence around him feels heavier than the battle ever did)",
            "(The heralds of the holy armaments drift around Caber, their forms dimming as they whisper their final prayers. Their purpose fulfilled, they fade like dying embers. You can't help but wonder... is this the end Caber wanted?)",
            "(As you take in your surroundings, Caber's fingers loosen around the sword's hilt... an invitation... no, a demand that you carry it forward. You lift the blade from his grasp, its weight settling into your hand as you offer your final respects.)",
        };

        /// <summary>
        /// The same owner key is passed to both the fade to black and the fade back in.
        /// </summary>
        private const string FarewellFadeOwner = "ElattCaberFarewell";

        /// <summary>
        /// Standing is set only after a build has placed everything, and the watcher polls only
        /// while it is true. BuildFinished is set once BuildInBackground's coroutine returns, even
        /// when the build logged an error or stopped early.
        /// </summary>
        public static bool Standing { get; private set; }
        public static bool BuildFinished { get; private set; }

        /// <summary>
        /// Set at the start of SpeakRoutine so the scene plays once per build; each outcome build
        /// clears it again.
        /// </summary>
        public static bool Spoken { get; private set; }

        public static Vector3 TriggerPoint
        {
            get { return _triggerPoint; }
        }

        /// <summary>
        /// True only while Caber's farewell dialogue is being forced, which is the only window in
        /// which TryBuildFarewell rewrites a graph.
        /// </summary>
        public static bool FarewellRunning { get; private set; }

        /// <summary>
        /// The first herald summoned by PlaceTheVigil; SpeakRoutine replaces its dialogue graph
        /// with the narration pages.
        /// </summary>
        private static Character _dialogueHost;
        /// <summary>
        /// Point the watcher measures the player against; it is set to the outcome's Caber position
        /// at the end of a build.
        /// </summary>
        private static Vector3 _triggerPoint;

        /// <summary>
        /// First local character, or null while there is no CharacterManager.
        /// </summary>
        private static Character LocalPlayer
        {
            get { return CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null; }
        }

        /// <summary>
        /// Starts the build without waiting for it; callers learn it has run by polling
        /// BuildFinished.
        /// </summary>
        public static void BuildInBackground()
        {
            BuildFinished = false;
            QuestDirector.Run(BuildAndReport());
        }

        private static IEnumerator BuildAndReport()
        {
            yield return BuildRoutine();
            BuildFinished = true;
        }

        /// <summary>
        /// The combat barrier is destroyed before the performer is checked, so it goes even when no
        /// outcome is built.
        /// </summary>
        public static IEnumerator BuildRoutine()
        {
            ConfluxBattle.DestroyCombatBarrier();

            switch (RitualPerformer.Performer)
            {
                case RitualPerformer.Who.Player:
                    yield return BuildPlayerOutcome();
                    break;

                case RitualPerformer.Who.Caber:
                    yield return BuildCaberOutcome();
                    break;

                default:
                    Plugin.Log?.LogError("[Sacrifice] Nobody is recorded as having "
                        + "performed the rite, so there is no outcome to build. Set it in "
                        + "the F5 panel - see RitualPerformer.");
                    break;
            }
        }

        public static IEnumerator BuildCaberOutcome()
        {
            // Only the host builds; on other clients nothing is placed and the flags keep their
            // previous values.
            if (!CoopGate.HasHostAuthority()) yield break;

            // Clearing the flags first keeps the watcher quiet while the scene is rebuilt and lets
            // a rebuilt scene be spoken again.
            Standing = false;
            Spoken = false;
            _dialogueHost = null;

            // Existing heralds are removed at once so they can be summoned again at this outcome's
            // spots.
            RelicHeralds.DismissAllImmediately();

            yield return PlaceCabersBody();
            MoveThePlayer(CaberOutcomePlayerPosition, CaberOutcomePlayerRotation);
            yield return PlaceTheVigil(CaberOutcomeHeraldSpots);

            // The trigger point and Standing are set last, so the watcher cannot fire while the
            // scene is only partly placed.
            _triggerPoint = CaberBodyPosition;
            Standing = true;
            Plugin.Log?.LogMessage("[Sacrifice] Caber's outcome is standing - walk to his body.");
        }

        public static IEnumerator BuildPlayerOutcome()
        {
            if (!CoopGate.HasHostAuthority()) yield break;

            Standing = false;
            Spoken = false;
            _dialogueHost = null;
            // This outcome also clears FarewellRunning, the flag used by its farewell.
            FarewellRunning = false;

            RelicHeralds.DismissAllImmediately();

            yield return PlaceCaberAlive();
            MoveThePlayer(PlayerOutcomePlayerPosition, PlayerOutcomePlayerRotation);
            yield return PlaceTheVigil(PlayerOutcomeHeraldSpots);

            _triggerPoint = LivingCaberPosition;
            Standing = true;
            Plugin.Log?.LogMessage("[Sacrifice] The player's outcome is standing - walk up to Caber.");
        }

        /// <summary>
        /// Replaces any existing Caber with a fresh living one at LivingCaberPosition and, after
        /// half a second, casts the vigil pose on him with Immobilized.
        /// </summary>
        private static IEnumerator PlaceCaberAlive()
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) yield break;

            Character old = manager.GetCharacter("ChampionsOfElatt_CandleKnight");
            // The current Caber is destroyed through the RPC and his escort is ended before
            // spawning, because the new one is looked up by the same character ID.
            if (old != null) CustomCharacters.DestroyCharacterRPC(old);

            QuestEscort.End("ChampionsOfElatt_CandleKnight");

            // Polls once per frame for up to OldBodyClearTimeout real seconds; if the old Caber is
            // gone by the third frame the loop exits then, otherwise it moves on after 2 seconds
            // regardless.
            float clearStartedAt = UnityEngine.Time.realtimeSinceStartup;
            while (manager.GetCharacter("ChampionsOfElatt_CandleKnight") != null
                && UnityEngine.Time.realtimeSinceStartup - clearStartedAt < OldBodyClearTimeout)
                yield return null;

            if (!CustomCharacters.Templates.TryGetValue(
                    "ChampionsOfElatt_CandleKnight", out SL_Character template) || template == null)
            {
                Plugin.Log?.LogError("[Sacrifice] No Caber template - cannot place him.");
                yield break;
            }
            template.Spawn(LivingCaberPosition, LivingCaberRotation, null);

            // A frame is yielded after every lookup, so even a Caber found at once costs one
            // frame; after 4 real seconds without him the routine gives up.
            float started = UnityEngine.Time.realtimeSinceStartup;
            Character caber = null;
            while (caber == null && UnityEngine.Time.realtimeSinceStartup - started < BodyAppearTimeout)
            {
                caber = manager.GetCharacter("ChampionsOfElatt_CandleKnight");
                yield return null;
            }
            if (caber == null)
            {
                Plugin.Log?.LogError("[Sacrifice] Caber did not appear.");
                yield break;
            }

            // The null check after the half-second wait catches a Caber destroyed meanwhile,
            // because Unity's overloaded == treats a destroyed object as null.
            yield return new UnityEngine.WaitForSeconds(0.5f);
            if (caber == null) yield break;
            // A pose that fails to cast is only logged; Caber still counts as placed.
            try { caber.CastSpell(VigilPose, caber.gameObject, Character.SpellCastModifier.Immobilized, 1, -1f); }
            catch (Exception e) { Plugin.Log?.LogMessage($"[Sacrifice] Caber would not hold the pose: {e.Message}"); }
            Plugin.Log?.LogMessage($"[Sacrifice] Caber waits at {LivingCaberPosition}.");
        }

        /// <summary>
        /// Replaces Caber with a body at CaberBodyPosition: spawns him, removes his revive
        /// component, equips the blade, mutes him and then kills him.
        /// </summary>
        private static IEnumerator PlaceCabersBody()
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) yield break;

            Character old = manager.GetCharacter("ChampionsOfElatt_CandleKnight");
            if (old != null) CustomCharacters.DestroyCharacterRPC(old);

            QuestEscort.End("ChampionsOfElatt_CandleKnight");

            float clearStartedAt = UnityEngine.Time.realtimeSinceStartup;
            while (manager.GetCharacter("ChampionsOfElatt_CandleKnight") != null
                && UnityEngine.Time.realtimeSinceStartup - clearStartedAt < OldBodyClearTimeout)
                yield return null;

            // Spawning goes ahead even if the old Caber is still registered; only the log line
            // differs.
            if (manager.GetCharacter("ChampionsOfElatt_CandleKnight") != null)
                Plugin.Log?.LogWarning($"[Sacrifice] The old Caber is STILL registered after {OldBodyClearTimeout}s - the spawn below will probably be refused.");
            else
                Plugin.Log?.LogMessage("[Sacrifice] The old Caber is gone; placing his body.");

            if (!CustomCharacters.Templates.TryGetValue(
                    "ChampionsOfElatt_CandleKnight", out SL_Character template) || template == null)
            {
                Plugin.Log?.LogError("[Sacrifice] No Caber template - cannot place his body.");
                yield break;
            }

            // SuppressRevive is raised for the whole spawn-and-kill and lowered in the finally
            // block, so the yield breaks and exceptions below still reset it.
            SL_QuestGiver.SuppressRevive = true;
            try
            {
                template.Spawn(CaberBodyPosition, CaberBodyRotation, null);

                float started = UnityEngine.Time.realtimeSinceStartup;
                Character body = null;
                while (body == null && UnityEngine.Time.realtimeSinceStartup - started < BodyAppearTimeout)
                {
                    body = manager.GetCharacter("ChampionsOfElatt_CandleKnight");
                    yield return null;
                }
                if (body == null)
                {
                    Plugin.Log?.LogError("[Sacrifice] Caber's body did not appear.");
                    yield break;
                }

                yield return new UnityEngine.WaitForSeconds(0.5f);
                if (body == null)
                {
                    Plugin.Log?.LogError("[Sacrifice] Caber's body vanished while being set up.");
                    yield break;
                }

                // The revive component is removed before the kill, so it is already gone when Die
                // runs.
                QuestFollowerRevive revive = body.gameObject.GetComponent<QuestFollowerRevive>();
                if (revive != null) UnityEngine.Object.Destroy(revive);

                // The blade is equipped and the body muted while Caber is still alive, before the
                // kill.
                GiveTheBladeTo(body);
                SilenceTheBody(body);

                try
                {
                    // 10000 damage is followed by an explicit Die; an exception from either call
                    // is only logged and the routine still finishes.
                    body.ReceiveDamage(10000f, Vector3.down, true);
                    body.Die(Vector3.down, false);
                }
                catch (Exception e) { Plugin.Log?.LogMessage($"[Sacrifice] Could not kill Caber's body: {e.Message}"); }

                Plugin.Log?.LogMessage($"[Sacrifice] Caber lies at {CaberBodyPosition}.");
            }
            finally
            {
                SL_QuestGiver.SuppressRevive = false;
            }
        }

        private static void SilenceTheBody(Character caber)
        {
            NpcMute.Silence(caber, "Paladin Caber (body)");
        }

        /// <summary>
        /// Equips a new instance of the BodyBladeID prefab on Caber. If the prefab is missing or
        /// not equipment, the as-cast yields null, a warning is logged and his gear is left as it
        /// was.
        /// </summary>
        public static void GiveTheBladeTo(Character caber)
        {
            if (caber == null || caber.Inventory == null) return;
            try
            {
                Equipment blade = (ResourcesPrefabManager.Instance != null
                    ? ResourcesPrefabManager.Instance.GetItemPrefab(BodyBladeID) : null) as Equipment;
                if (blade == null)
                {
                    Plugin.Log?.LogWarning($"[Sacrifice] Item {BodyBladeID} is missing or not equipment - Caber keeps his own sword.");
                    return;
                }
                caber.Inventory.EquipInstantiate(blade);
                Plugin.Log?.LogMessage("[Sacrifice] The Exalted Blade placed in Caber's hands.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[Sacrifice] Could not arm Caber with the blade: {e.Message}");
            }
        }

        /// <summary>
        /// Scans Caber's equipment slots for the first item whose ID is BodyBladeID, unequips it
        /// and destroys its GameObject. Only that first match is removed, and nothing changes when
        /// none is found or Caber is null.
        /// </summary>
        public static void TakeTheBladeFrom(Character caber)
        {
            if (caber == null || caber.Inventory == null) return;
            try
            {
                CharacterEquipment equipment = caber.Inventory.Equipment;
                EquipmentSlot[] slots = equipment != null ? equipment.EquipmentSlots : null;
                if (slots == null) return;

                for (int i = 0; i < slots.Length; i++)
                {
                    EquipmentSlot slot = slots[i];
                    if (slot == null || slot.EquippedItem == null || slot.EquippedItem.ItemID != BodyBladeID) continue;

                    Equipment blade = slot.EquippedItem;
                    caber.Inventory.UnequipItem(blade, false);
                    UnityEngine.Object.Destroy(blade.gameObject);
                    Plugin.Log?.LogMessage("[Sacrifice] The blade has left Caber's hands.");
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[Sacrifice] Could not take the blade from Caber: {e.Message}");
            }
        }

        /// <summary>
        /// Teleports the local player; Euler angles become a quaternion, and a missing player or a
        /// failed teleport is only logged.
        /// </summary>
        private static void MoveThePlayer(Vector3 position, Vector3 rotation)
        {
            Character player = LocalPlayer;
            if (player == null)
            {
                Plugin.Log?.LogWarning("[Sacrifice] No local player to move.");
                return;
            }
            try
            {
                player.Teleport(position, Quaternion.Euler(rotation));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[Sacrifice] Could not move the player: {e.Message}");
            }
        }

        /// <summary>
        /// Summons one herald per spot in array order and waits a frame after each success. Spots
        /// with no matching herald or a failed summon are skipped, and the first success becomes
        /// _dialogueHost.
        /// </summary>
        private static IEnumerator PlaceTheVigil(Spot[] spots)
        {
            foreach (var spot in spots)
            {
                RelicHeralds.Herald herald = FindHerald(spot.NameContains);
                if (herald == null) { Plugin.Log?.LogWarning($"[Sacrifice] No herald matching '{spot.NameContains}'."); continue; }
                Character summoned = RelicHeralds.SummonUnarmedAt(herald, spot.Position, spot.Rotation, VigilPose);
                if (summoned == null) continue;
                if (_dialogueHost == null) _dialogueHost = summoned;
                yield return null;
            }
        }

        /// <summary>
        /// Returns the first herald whose name contains nameContains regardless of case, so "velia"
        /// matches a name containing "Velia"; returns null when none matches.
        /// </summary>
        private static RelicHeralds.Herald FindHerald(string nameContains)
        {
            foreach (var herald in RelicHeralds.Heralds)
                if (herald != null && !string.IsNullOrEmpty(herald.Name) && herald.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    return herald;
            return null;
        }

        /// <summary>
        /// Plays the ending once per build; Spoken is set before any wait, so a second call while
        /// the first is still running returns at once.
        /// </summary>
        public static IEnumerator SpeakRoutine()
        {
            if (Spoken) yield break;
            Spoken = true;

            // In the player's outcome, the farewell takes over completely and none of the
            // narration steps below run.
            if (RitualPerformer.Performer == RitualPerformer.Who.Player)
            {
                yield return SpeakCaberFarewell();
                yield break;
            }

            Character player = LocalPlayer;

            if (_dialogueHost == null || player == null)
            {
                Plugin.Log?.LogWarning("[Sacrifice] Nothing to speak through - skipping the conversation.");
                yield break;
            }

            // The host's graph is rewritten before the dialogue is forced, so the forced dialogue
            // plays the pages; a failed rebuild ends the routine with no rewards and no quest
            // completion.
            if (!BuildPages(_dialogueHost)) yield break;

            yield return NpcDialogue.ForceDialogue(_dialogueHost, player, null);

            // Once the dialogue coroutine returns, the player receives a new blade by ID and the
            // one equipped on Caber's body is destroyed.
            GiveTheBlade(player);
            TakeTheBladeFrom(CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter("ChampionsOfElatt_CandleKnight") : null);

            RelicHunterQuest.CompleteThroughCaberSacrifice();

            RelicHeralds.DismissAllWithVFX();

            Plugin.Log?.LogMessage("[Sacrifice] The vigil is over - the questline is complete.");
        }

        /// <summary>
        /// Clears every node in the host's graph, adds one statement per page, chains them in order
        /// and makes the first page the prime node. Any exception is logged and returns false.
        /// </summary>
        private static bool BuildPages(Character host)
        {
            try
            {
                var controller = host.GetComponentInChildren<DialogueTreeController>(true);
                if (controller == null || controller.graph == null)
                {
                    Plugin.Log?.LogWarning("[Sacrifice] The host has no dialogue graph.");
                    return false;
                }

                var graph = controller.graph;
                graph.allNodes.Clear();

                var nodes = new Node[Pages.Length];
                for (int i = 0; i < Pages.Length; i++)
                    nodes[i] = NpcDialogue.MakeStatementNode(graph, NoSpeaker, Pages[i]);

                NpcDialogue.ChainNodes(graph, nodes);
                graph.primeNode = nodes[0];
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Sacrifice] Could not build the pages: {e}");
                return false;
            }
        }

        /// <summary>
        /// Grants one BodyBladeID item to the player; a failure is logged as an error and does not
        /// stop SpeakRoutine.
        /// </summary>
        private static void GiveTheBlade(Character player)
        {
            if (player == null || player.Inventory == null) return;
            try
            {
                player.Inventory.ReceiveItemReward(BodyBladeID, 1, false);
                Plugin.Log?.LogMessage("[Sacrifice] The Exalted Blade passed to the player.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Sacrifice] Could not give the Exalted Blade: {e.Message}");
            }
        }

        /// <summary>
        /// Runs the player outcome's ending in order: dismiss the heralds, rest Caber, wait, turn
        /// him, wait, force his dialogue, give the rewards, fade out, despawn him on the host, hold
        /// black, fade in, then complete the quest.
        /// </summary>
        public static IEnumerator SpeakCaberFarewell()
        {
            Character player = LocalPlayer;
            Character caber = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter("ChampionsOfElatt_CandleKnight") : null;
            if (player == null || caber == null)
            {
                Plugin.Log?.LogWarning("[Sacrifice] Caber or the player is missing - no farewell.");
                yield break;
            }

            RelicHeralds.DismissAllWithVFX();
            NpcChatter.Rest(caber);
            yield return new UnityEngine.WaitForSeconds(StandUpSeconds);

            yield return TurnToFace(caber, player);

            yield return new UnityEngine.WaitForSeconds(FarewellOpeningDelay);

            // FarewellRunning brackets the forced dialogue, so TryBuildFarewell returns true only
            // while this call is in progress.
            FarewellRunning = true;
            yield return NpcDialogue.ForceDialogue(caber, player, null);
            FarewellRunning = false;

            // Rewards are given after the dialogue coroutine returns and before the fade starts.
            GiveTheEverlight(player);
            GiveTheBackpack(player);

            // The wait matches the FadeSeconds fade-in, so Caber despawns behind a full black screen.
            // Only the host despawns him.
            QuestDirector.Fade(true, QuestDirector.FadeSeconds, FarewellFadeOwner, true);
            yield return new UnityEngine.WaitForSeconds(QuestDirector.FadeSeconds);

            if (CoopGate.HasHostAuthority())
            {
                QuestEscort.End("ChampionsOfElatt_CandleKnight");
                NpcSpawnManager.Despawn("ChampionsOfElatt_CandleKnight");
            }

            // Counted from the start of the fade, the screen goes dark for FadeSeconds and then
            // holds black for HoldBlackSeconds before fading back in.
            yield return new UnityEngine.WaitForSeconds(QuestDirector.HoldBlackSeconds);
            QuestDirector.Fade(false, QuestDirector.FadeSeconds, FarewellFadeOwner, true);

            // The quest is completed once the fade back in has started, on every client that
            // reaches this point.
            RelicHunterQuest.CompleteThroughPlayerSacrifice();
            Plugin.Log?.LogMessage("[Sacrifice] Caber has gone to Monsoon - the questline is complete.");
        }

        private static void GiveTheEverlight(Character player)
        {
            if (player == null || player.Inventory == null) return;
            try
            {
                player.Inventory.ReceiveItemReward(EverlightID, 1, false);
                Plugin.Log?.LogMessage("[Sacrifice] The Everlight passed to the player.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Sacrifice] Could not give the Everlight: {e.Message}");
            }
        }

        private static void GiveTheBackpack(Character player)
        {
            if (player == null || player.Inventory == null) return;
            try
            {
                player.Inventory.ReceiveItemReward(BackpackID, 1, false);
                Plugin.Log?.LogMessage("[Sacrifice] Scroll's Backpack passed to the player.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Sacrifice] Could not give Scroll's Backpack: {e.Message}");
            }
        }

        /// <summary>
        /// Passes NpcFacing's turning routine back unchanged, using TurnSeconds as its duration.
        /// </summary>
        private static IEnumerator TurnToFace(Character caber, Character player)
        {
            return NpcFacing.TurnToFace(caber, player, TurnSeconds);
        }

        /// <summary>
        /// Replaces the graph's nodes with a voiced run of the CaberFarewell lines under caberName
        /// and makes the run's entry the prime node. It returns false and leaves the graph
        /// untouched when the farewell is not running or graph is null.
        /// </summary>
        public static bool TryBuildFarewell(Graph graph, string caberName)
        {
            if (!FarewellRunning || graph == null) return false;
            graph.allNodes.Clear();
            var voiced = NpcDialogue.MakeVoicedRun(graph, caberName, CaberFarewell,
                CaberVoice.Farewell, 1.1f);
            graph.primeNode = voiced.Entry;
            return true;
        }

        /// <summary>
        /// Runs the build through QuestDirector without changing BuildFinished.
        /// </summary>
        public static void DebugBuild()
        {
            QuestDirector.Run(BuildRoutine());
        }
    }
}
