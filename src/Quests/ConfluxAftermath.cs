using System.Collections;
using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// What's left behind when the player loses at the Conflux Chamber: Caber's
    /// body, placed at a fixed point, and the closing dialogue it speaks once the
    /// player walks up to it. Which pages are spoken depends on who performed the
    /// rite. `ConfluxAftermathWatcher` decides when it is spoken; the spoken state
    /// is a quest event, so it happens once per save, not once per visit.
    /// </summary>
    public static class ConfluxAftermath
    {
        /// <summary>Where Caber's body is placed in the Conflux Chamber.</summary>
        public static readonly Vector3 BodyPosition = new Vector3(-369.246f, -18.640f, -90.965f);
        /// <summary>
        /// The body's facing on spawn; zero leaves it at the template's default orientation.
        /// </summary>
        public static readonly Vector3 BodyRotation = Vector3.zero;

        /// <summary>
        /// Two alternative sets of dialogue pages depending on who performed the
        /// rite — each page becomes its own statement node.
        /// </summary>
        public static readonly string[] PlayerPerformedPages = new[]
        {
            "placeholder 1",
            "placeholder 2"
        };

        /// <summary>
        /// Chosen when Caber performed the rite; must hold at least one page, or TryBuildClosing
        /// returns false and keeps the graph's existing nodes.
        /// </summary>
        public static readonly string[] CaberPerformedPages = new[]
        {
            "placeholder 3",
            "placeholder 4"
        };

        /// <summary>How close the player has to be for Caber's body to speak to them.</summary>
        public const float ApproachRadius = 3f;

        /// <summary>Speaker name for the body's own lines — a single space.</summary>
        private const string NoSpeaker = " ";

        /// <summary>
        /// How long to wait for the spawned body to appear (or an old one to go)
        /// before giving up.
        /// </summary>
        private const float BodyAppearTimeout = 6f;

        /// <summary>
        /// Set once the closing dialogue has been spoken — a real quest event, so
        /// it survives reloading the save.
        /// </summary>
        public const string SpokenEventUID = "championsofelatt.conflux.aftermath.spoken";
        /// <summary>
        /// Stays null if registration fails in Init; MarkSpoken then does nothing, so HasBeenSpoken
        /// never turns true and the closing replays.
        /// </summary>
        private static QuestEventSignature _spokenSignature;

        /// <summary>Whether the player has ever been spoken to by Caber's body in this save.</summary>
        public static bool HasBeenSpoken
        {
            get
            {
                var qem = QuestEventManager.Instance;
                // A missing QuestEventManager reads as "not spoken", so the dialogue can still be
                // offered before the manager exists.
                return qem != null && qem.GetEventCurrentStack(SpokenEventUID) > 0;
            }
        }

        private static void MarkSpoken()
        {
            var qem = QuestEventManager.Instance;
            // Skipped when already set, so the event's stack stays at one however often this runs.
            if (qem == null || _spokenSignature == null || HasBeenSpoken) return;
            qem.AddEvent(_spokenSignature, 1);
        }

        /// <summary>
        /// Guards SpeakRoutine against overlapping runs, since the watcher can start a new one
        /// every half second while the dialogue is still playing.
        /// </summary>
        private static bool _speaking;

        /// <summary>Whether Caber performed the ritual — see <see cref="RitualPerformer.CaberPerformed"/>.</summary>
        private static bool CaberPerformed => RitualPerformer.CaberPerformed;

        private static Character LocalPlayer => CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;

        /// <summary>
        /// Must run before any Build or SpeakRoutine, or the spoken event can never be recorded.
        /// </summary>
        public static void Init()
        {
            _spokenSignature = SideLoader.Managers.CustomQuests.CreateQuestEvent(SpokenEventUID,
                false, false, true, "ChampionsOfElatt", "Conflux - the aftermath was found",
                "Set once the player has found Paladin Caber's body after losing the battle.");
            if (_spokenSignature == null)
                Plugin.Log?.LogError("[Aftermath] Could not register 'championsofelatt.conflux.aftermath.spoken' - the closing narration will replay every visit.");
        }

        /// <summary>Whether Caber's body has been placed during this session.</summary>
        public static bool Placed { get; private set; }

        /// <summary>
        /// Forgets that the body was placed this session, so the next
        /// <see cref="Build"/> places it again.
        /// </summary>
        public static void Forget() { Placed = false; }
        public static IEnumerator Build()
        {
            if (!CoopGate.HasHostAuthority()) yield break; // the host's only — see CoopGate
            // Placed is per session only; HasBeenSpoken below is the per-save check.
            if (Placed) yield break;
            if (HasBeenSpoken)
            {
                Plugin.Log?.LogMessage("[Aftermath] Caber has already been found - the questline is over, and nothing of him is placed again.");
                yield break;
            }
            // Set before any yield, so a second Build started while this one waits returns at the
            // check above instead of placing a second body.
            Placed = true;

            // The fight is over — the chamber's enemies and the heralds are cleared
            // before the body is placed.
            RitualEnemySpawner.DespawnAll();
            // Cleared before placing, so no living enemy or herald is left standing over the body.
            RelicHeralds.DismissAllImmediately();

            yield return PlaceTheBody();
        }

        private static IEnumerator PlaceTheBody()
        {
            var cm = CharacterManager.Instance;
            if (cm == null) yield break;

            // A body left from an earlier attempt is removed first, so two never stack.
            var existing = cm.GetCharacter("ChampionsOfElatt_CandleKnight");
            // Destroying is sent by RPC and finishes later, so the wait below lets the old body go
            // before the new one is spawned under the same UID.
            if (existing != null) SideLoader.CustomCharacters.DestroyCharacterRPC(existing);

            float waitStartedAt = Time.realtimeSinceStartup;
            // Gives up after BodyAppearTimeout seconds and spawns anyway rather than hang the
            // coroutine.
            while (cm.GetCharacter("ChampionsOfElatt_CandleKnight") != null && Time.realtimeSinceStartup - waitStartedAt < BodyAppearTimeout)
                yield return null;

            if (!SideLoader.CustomCharacters.Templates.TryGetValue("ChampionsOfElatt_CandleKnight", out var template) || template == null)
            {
                Plugin.Log?.LogError("[Aftermath] Caber has no template - his body cannot be placed.");
                yield break;
            }

            // The auto-revive is held off while the body is spawned and laid down.
            SL_QuestGiver.SuppressRevive = true;
            Character body = null;
            try
            {
                template.Spawn(BodyPosition, BodyRotation);
                // The timeout is measured again from the spawn, not from the removal wait above.
                waitStartedAt = Time.realtimeSinceStartup;
                while (body == null && Time.realtimeSinceStartup - waitStartedAt < BodyAppearTimeout)
                {
                    body = cm.GetCharacter("ChampionsOfElatt_CandleKnight");
                    // The spawn shows up in CharacterManager only on a later frame, so this polls
                    // once per frame.
                    yield return null;
                }
                if (body == null)
                {
                    Plugin.Log?.LogError("[Aftermath] Caber's body never appeared at " + BodyPosition + ".");
                    yield break;
                }

                // Half a second for the spawned body to settle before its gear and follower parts
                // are changed.
                yield return new WaitForSeconds(0.5f);

                // Caber keeps the blade only when he performed the rite; otherwise all his weapons
                // are stripped.
                if (CaberPerformed) SacrificeScene.GiveTheBladeTo(body);
                else ConfluxBattle.Disarm(body);

                // The body must not revive as a follower.
                var follower = body.gameObject.GetComponent<QuestFollowerRevive>();
                // Removed before the kill below, so the follower revive cannot bring him back.
                if (follower != null) Object.Destroy(follower);
                // Ends the escort so the quest no longer treats him as a companion.
                QuestEscort.End("ChampionsOfElatt_CandleKnight");

                NpcMute.Silence(body, "Paladin Caber");
                try
                {
                    // The overwhelming damage plus an explicit Die make sure he ends up dead; a
                    // failure is only logged, and the body stays placed.
                    body.ReceiveDamage(10000f, Vector3.down, true);
                    body.Die(Vector3.down, false);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log?.LogMessage("[Aftermath] Could not lay Caber down: " + ex.Message);
                }
                Plugin.Log?.LogMessage("[Aftermath] Paladin Caber's body placed at " + BodyPosition + " (" + (CaberPerformed ? "holding the Exalted Blade" : "empty-handed") + ").");
            }
            finally { SL_QuestGiver.SuppressRevive = false; }
        }

        /// <summary>
        /// Whether the player, after a lost battle, has walked close enough to
        /// Caber's body for it to speak.
        /// </summary>
        public static bool ShouldSpeak(Character player)
        {
            // Each check below is cheap and runs every half second from the watcher.
            if (player == null || player.IsDead) return false;
            if (HasBeenSpoken || _speaking) return false;
            if (!ConfluxBattle.WasLost) return false;
            if (SceneManagerHelper.ActiveSceneName != RitualEnemySpawner.Scene) return false;
            // True within 3 units of BodyPosition, measured in 3D, so height counts too.
            return Vector3.Distance(player.transform.position, BodyPosition) <= ApproachRadius;
        }

        public static IEnumerator SpeakRoutine()
        {
            if (_speaking) yield break;
            _speaking = true;

            var cm = CharacterManager.Instance;
            var player = LocalPlayer;
            var body = cm != null ? cm.GetCharacter("ChampionsOfElatt_CandleKnight") : null;
            if (player == null || body == null)
            {
                Plugin.Log?.LogWarning("[Aftermath] Nothing to speak over - no body or no player.");
                // Cleared on this early exit so a later check can try again.
                _speaking = false;
                yield break;
            }

            // Set before the dialogue starts, so quitting mid-line doesn't replay it.
            MarkSpoken();
            // The blade is handed over only after the dialogue has finished.
            yield return NpcDialogue.ForceDialogue(body, player);

            if (CaberPerformed)
            {
                GiveTheBlade(player);
                // The blade is taken from the body after the player receives it, so it is never in
                // both places.
                SacrificeScene.TakeTheBladeFrom(body);
            }

            RelicHunterQuest.CloseOverwhelmed();
            Plugin.Log?.LogMessage("[Aftermath] The questline is closed - Caber was found" + (CaberPerformed ? " and the Exalted Blade passed to the player." : "."));
            // Cleared only at the end; because the spoken event is already set, ShouldSpeak stays
            // false anyway.
            _speaking = false;
        }

        /// <summary>
        /// Replaces the dialogue graph's nodes with the pages matching who
        /// performed the ritual, one statement node per page, chained in order.
        /// </summary>
        public static bool TryBuildClosing(NodeCanvas.Framework.Graph graph, string caberName)
        {
            // Only rebuilt after a loss; otherwise the graph is left as it is.
            if (graph == null || !ConfluxBattle.WasLost) return false;

            string[] pages = CaberPerformed ? CaberPerformedPages : PlayerPerformedPages;
            if (pages == null || pages.Length == 0) return false;

            // Old nodes are removed first, so only these pages remain in the graph.
            graph.allNodes.Clear();
            NodeCanvas.Framework.Node[] nodes = new NodeCanvas.Framework.Node[pages.Length];
            for (int i = 0; i < pages.Length; i++)
                nodes[i] = NpcDialogue.MakeStatementNode(graph, NoSpeaker, pages[i]);
            NpcDialogue.ChainNodes(graph, nodes);
            // The first page starts the conversation; the chain carries it through the rest in
            // order.
            graph.primeNode = nodes[0];
            return true;
        }

        /// <summary>Hands the Exalted Blade to the player.</summary>
        private static void GiveTheBlade(Character player)
        {
            if (player == null || player.Inventory == null) return;
            try
            {
                player.Inventory.ReceiveItemReward(ConfluxBattle.ExaltedBladeID, 1, false);
                Plugin.Log?.LogMessage("[Aftermath] The Exalted Blade passed to the player.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("[Aftermath] Could not give the Exalted Blade: " + ex.Message);
            }
        }

        /// <summary>Resets the placed and spoken state, then places the body again.</summary>
        public static void DebugBuild()
        {
            // Clears both the session flag and the save's spoken event, or Build would return
            // early.
            Forget();
            var qem = QuestEventManager.Instance;
            if (qem != null) qem.RemoveEvent(SpokenEventUID, true);
            QuestDirector.Run(Build());
        }
    }
}
