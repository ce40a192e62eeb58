/*
 * Plays the scripted confrontation before the Conflux battle, once per save, and then hands over
 * to the battle. A watcher calls ShouldTrigger and then Begin, which starts the Play coroutine.
 * Play finds Caber, records the quest event and walks him to the altar. It then sets Phase around
 * each forced dialogue, so that TryBuildScripted fills Caber's dialogue graph with the opening or
 * the closing exchange. Between the two exchanges it calls in the heralds and runs the blessing
 * coroutine in parallel, which plays effects and grants boons to nearby allies. _running and the
 * quest event together keep the scene from starting twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.NPCs;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// The spoken scene that precedes the Conflux battle - the Immaculate speaks,
    /// Caber answers, the heralds are called in, and Elatt blesses the party before
    /// the battle proper begins.
    ///
    /// Fires when the player reaches the Conflux Chamber with the rite done and the
    /// battle not lost, once per save.
    /// </summary>
    public static class ConfluxConfrontation
    {
        /// <summary>Where the scene fires.</summary>
        public static readonly Vector3 TriggerPoint = new Vector3(-358.877f, -19.821f, -85.909f);

        /// <summary>How close the player has to be to TriggerPoint.</summary>
        public const float TriggerRadius = 14f;

        /// <summary>The wait between the blessing starting and Caber's closing line.</summary>
        public const float ClosingLineDelay = 5f;

        // ------------------------------------------------------------------
        // The blessing's effects
        // ------------------------------------------------------------------

        /// <summary>The wait before the blessing's effects start.</summary>
        public const float BlessingDelay = 3f;

        /// <summary>
        /// Effect names passed to CoopVFX.PlayAt; the audio bundle goes to PlayBundleAudioAt. The
        /// chime delay is the gap between the laser and the burst at the ground point. The ring
        /// blasts are spaced evenly on a circle around BlessingGroundPoint: with 5 rings each is 72
        /// degrees from the next, and the first sits 4.5 units along +X.
        /// </summary>
        public const string BlessingLaser = "EliteSupremeShellSpecialLaser";
        public const string BlessingChime = "ChimesReverbBlastLarge";
        public const string BlessingAudioBundle = "lightshotaudio";
        public const string BlessingBurst = "GargoyleHolyExplosion";
        public const string BlessingRingBlast = "DispersionLight";
        public const float BlessingChimeDelay = 0.1f;
        public const int BlessingRingCount = 5;
        public const float BlessingRingRadius = 4.5f;

        /// <summary>Where the laser starts, above the altar.</summary>
        public static readonly Vector3 BlessingSkyPoint = new Vector3(-366.79f, -9.97f, -86.7f);
        /// <summary>Where it strikes.</summary>
        public static readonly Vector3 BlessingGroundPoint = new Vector3(-366.79f, -19.97f, -86.7f);
        /// <summary>Eulers of the laser.</summary>
        public static readonly Vector3 BlessingLaserAim = new Vector3(90f, 0f, 0f);
        /// <summary>
        /// Player-faction characters within this distance of BlessingGroundPoint receive every
        /// boon. The imbue seconds are the duration passed to AddImbueEffect.
        /// </summary>
        public const float BlessingRadius = 20f;
        public const float BlessingImbueSeconds = 180f;

        /// <summary>Caber's mark at the altar, and the way he faces there.</summary>
        public static readonly Vector3 CaberMark = new Vector3(-366.79f, -19.97f, -86.7f);
        public const float CaberMarkFallbackFacingY = 0f;
        /// <summary>
        /// The Y facing passed to WalkToMark when Caber is sent to CaberMark.
        /// </summary>
        public const float CaberMarkFacingY = 90f;

        // ------------------------------------------------------------------
        // The blessing itself
        // ------------------------------------------------------------------

        public class Boon
        {
            /// <summary>
            /// What chooses the branch in Grant. Label keys both lookup caches and appears in logs.
            /// Names is read only for statuses, and PresetID only for imbues.
            /// </summary>
            public Kind What;
            public string Label;
            public string[] Names;
            public int PresetID;

            /// <summary>The label first, then the alternates, tried in order.</summary>
            public static Boon Status(string label, params string[] alternates)
            {
                // The label goes into Names first, so it is tried as an identifier name before any
                // alternate. Status("Discipline") gives Names = ["Discipline"]. An explicit null
                // for alternates leaves just the label.
                List<string> names = new List<string> { label };
                if (alternates != null) names.AddRange(alternates);

                return new Boon { What = Kind.StatusByName, Label = label, Names = names.ToArray() };
            }

            /// <summary>
            /// Names stays null here. That is harmless because Grant returns from the imbue branch
            /// before anything reads Names.
            /// </summary>
            public static Boon Imbue(string label, int presetID)
            {
                return new Boon { What = Kind.WeaponImbue, Label = label, PresetID = presetID };
            }

            public enum Kind
            {
                StatusByName,
                WeaponImbue,
            }
        }

        /// <summary>
        /// A weapon imbue, then statuses looked up by identifier name and, failing
        /// that, by display name.
        /// </summary>
        public static readonly Boon[] BlessingBoons = new[]
        {
            Boon.Imbue("Divine Light Imbue", 219),
            Boon.Status("Discipline"),
            Boon.Status("Elatt's Sanctuary", "TempleBuffPlus", "TempleBuff", "ElattsSanctuary", "Sanctuary", "Elatt Sanctuary"),
            Boon.Status("Impact Resistance Up"),
            Boon.Status("Energized"),
        };

        // ------------------------------------------------------------------
        // The heralds
        // ------------------------------------------------------------------

        public const float HeraldFacing = 90f;

        /// <summary>Where each herald is called in.</summary>
        public static readonly HeraldSpot[] HeraldSpots = new[]
        {
            new HeraldSpot("Velia",    -368.529f, -19.970f, -87.609f),
            new HeraldSpot("Heidel",   -368.469f, -19.970f, -85.789f),
            new HeraldSpot("Muiquun",  -367.182f, -19.970f, -88.493f),
            new HeraldSpot("Calpheon", -367.245f, -19.970f, -84.920f),
        };

        /// <summary>
        /// FindHerald matches NameContains as a case-insensitive substring. When facing is omitted,
        /// Rotation becomes (0, HeraldFacing, 0), so all four spots shown face 90 degrees. The
        /// rotation is passed to SummonAt as given.
        /// </summary>
        public class HeraldSpot
        {
            public readonly string NameContains;
            public readonly Vector3 Position;
            public readonly Vector3 Rotation;

            public HeraldSpot(string nameContains, float x, float y, float z, float? facing = null)
            {
                NameContains = nameContains;
                Position = new Vector3(x, y, z);
                Rotation = new Vector3(0f, facing ?? HeraldFacing, 0f);
            }
        }

        // ------------------------------------------------------------------
        // The scripted exchange
        // ------------------------------------------------------------------

        /// <summary>The narration's speaker.</summary>
        public const string NarratorName = " ";
        /// <summary>
        /// Speaker names given to the statement and voiced-line nodes for the Immaculate and Elatt.
        /// </summary>
        public const string ImmaculateName = "Shape of Nightmares";
        public const string ElattName = "Elatt";

        /// <summary>
        /// Game sound keys for the sound nodes that play just before the Immaculate's matching
        /// line.
        /// </summary>
        public const string ImmaculateOpeningSound = "LOC_EXCL_Immac03";
        public const string ImmaculateOpening = "Elatt's stench clings to you strongly. I smell it in your blood.";
        public const string CaberReply = "Your terror ends here. By Elatt's discipline, I will smite you and finish what my order began.";

        public const string ImmaculateThreatSound = "LOC_EXCL_Immac05";
        public const string ImmaculateThreat = "I remember the screams of your order as they broke beneath my blade. "
            + "I will tear you apart just the same.";

        public const string Narration = "(Caber grasps the handle of his blade, unshaken. His discipline absolute, "
            + "his faith in Elatt zealous. Even as death looms, he does not falter. The ground trembles beneath you, "
            + "almost as if something vast is answering Caber's call.)";
        public const string NarrationSecond = "(A voice settles into your mind. It is gruff, yet kind.)";
        public const string ElattBlessing = "The odds are cast anew... I bestow my blessing upon you.";
        public const string CaberClosing = "No more running. No more slaughter. Today, your corruption meets judgment.";

        /// <summary>
        /// The closing music node runs before Caber's last line. The opening silence sits after the
        /// narration and before Elatt's blessing.
        /// </summary>
        public const string ClosingMusic = "BGM_CombatBoss";
        public const string OpeningSilence = "BGM_Empty";

        /// <summary>
        /// Used both to look Caber up through CharacterManager and to aim the pose act node at him.
        /// </summary>
        private const string CaberUID = "ChampionsOfElatt_CandleKnight";

        /// <summary>
        /// Passed as the pose argument of the PlayPose act node, which sits between the
        /// Immaculate's opening and Caber's reply.
        /// </summary>
        private const Character.SpellCastType CaberPose = (Character.SpellCastType)66;

        /// <summary>
        /// With None, TryBuildScripted leaves the graph alone and returns false. Opening and
        /// Closing choose which exchange it builds.
        /// </summary>
        public enum ScriptedPhase
        {
            None,
            Opening,
            Closing,
        }

        /// <summary>Which part of the exchange Caber's dialogue should build.</summary>
        public static ScriptedPhase Phase { get; private set; }

        // ------------------------------------------------------------------
        // Played once
        // ------------------------------------------------------------------

        public const string EventUID = "championsofelatt.confrontation.done";

        /// <summary>
        /// _signature is created by Init, and MarkPlayed needs it, so before Init nothing is
        /// recorded. _running is set by Begin and cleared when Play ends, when Caber is missing, or
        /// by DebugReset. It blocks both ShouldTrigger and Begin.
        /// </summary>
        private static QuestEventSignature _signature;
        private static bool _running;

        /// <summary>
        /// Registers the quest event that marks the scene as played. It must run before the scene
        /// can fire, or MarkPlayed records nothing.
        /// </summary>
        public static void Init()
        {
            _signature = SideLoader.Managers.CustomQuests.CreateQuestEvent(EventUID, false, false, true,
                "ChampionsOfElatt", "Conflux - the Immaculate has spoken",
                "Set once the confrontation at the Conflux Chamber has played.");
        }

        /// <summary>
        /// True once the event's stack is above zero. It reads false when no QuestEventManager
        /// exists yet.
        /// </summary>
        public static bool HasPlayed
        {
            get
            {
                QuestEventManager manager = QuestEventManager.Instance;
                if (manager == null) return false;

                return manager.GetEventCurrentStack(EventUID) > 0;
            }
        }

        /// <summary>
        /// Adds the event only when it is not already present, so the stack stays at 1.
        /// </summary>
        private static void MarkPlayed()
        {
            QuestEventManager manager = QuestEventManager.Instance;

            if (manager != null && _signature != null && !HasPlayed) manager.AddEvent(_signature, 1);
        }

        /// <summary>
        /// Clears both guards, the running flag and the stored event, so ShouldTrigger can pass
        /// again in this save.
        /// </summary>
        public static void DebugReset()
        {
            _running = false;

            QuestEventManager manager = QuestEventManager.Instance;
            if (manager != null) manager.RemoveEvent(EventUID, true);

            Plugin.Log?.LogMessage("[Conflux] Confrontation reset - it can be triggered again.");
        }

        /// <summary>
        /// The cheap flag checks run before the scene and distance tests. The range is inclusive: a
        /// player exactly 14 units from TriggerPoint triggers, and one at 14.01 does not.
        /// </summary>
        public static bool ShouldTrigger(Character player)
        {
            if (_running || HasPlayed) return false;
            if (player == null) return false;
            if (!RelicHunterQuest.HasRiteDone) return false;
            if (ConfluxBattle.WasLost) return false;
            if (SceneManagerHelper.ActiveSceneName != RitualEnemySpawner.Scene) return false;

            return Vector3.Distance(player.transform.position, TriggerPoint) <= TriggerRadius;
        }

        /// <summary>
        /// _running is set before the coroutine starts, so a second Begin on the watcher's next
        /// tick returns at once.
        /// </summary>
        public static void Begin(Character player)
        {
            if (_running) return;

            _running = true;
            QuestDirector.Run(Play(player));
        }

        private static IEnumerator Play(Character player)
        {
            // Without Caber the scene aborts before MarkPlayed. _running is cleared so a later
            // check can try again.
            Character caber = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(CaberUID) : null;

            if (caber == null)
            {
                Plugin.Log?.LogWarning("[Conflux] Caber is not here - the confrontation cannot play.");
                _running = false;
                yield break;
            }

            Plugin.Log?.LogMessage("[Conflux] The Immaculate has noticed you.");
            // Recorded as soon as Caber is found, before any dialogue, so a scene cut short later
            // still counts as played.
            MarkPlayed();

            // Started as its own coroutine and not awaited, so the opening dialogue opens while
            // Caber is still walking to the altar.
            QuestDirector.Run(RitualDirector.WalkToMark(caber, CaberMark, CaberMarkFacingY, true));

            yield return SpeakThroughCaber(caber, player);

            // The blessing runs alongside Play. It waits BlessingDelay (3s) while Play waits
            // ClosingLineDelay (5s), so the effects begin about 2s before the closing line opens.
            CallTheHeralds();
            QuestDirector.Run(BlessingRoutine());

            yield return new WaitForSeconds(ClosingLineDelay);

            yield return SpeakClosingLine(caber, player);

            // Caber is restored and the stasis released before the battle is unleashed. _running
            // stays set until UnleashAfterDelay finishes.
            RitualDirector.RestoreForCombat(caber);
            ConfluxStasis.Release();

            yield return ConfluxBattle.UnleashAfterDelay();

            _running = false;
        }

        /// <summary>Builds the current phase's exchange into Caber's dialogue graph.</summary>
        public static bool TryBuildScripted(Graph graph, string caberName)
        {
            // Returns false when no phase is set, so an ordinary conversation with Caber is left
            // to its normal builder.
            if (Phase == ScriptedPhase.None || graph == null) return false;

            // Every existing node is removed, so the graph holds only the scripted exchange.
            graph.allNodes.Clear();

            // The closing exchange is a music node chained into Caber's voiced line, and the music
            // node is the prime node so the music starts first.
            if (Phase == ScriptedPhase.Closing)
            {
                NpcDialogue.Voiced closing = NpcDialogue.MakeVoicedLine(graph, caberName, CaberClosing, "no more running", 1.1f);
                ActionNode music = NpcDialogue.MakeMusicNode(graph, ClosingMusic);

                NpcDialogue.ChainNodes(graph, new Node[] { music, closing.Entry });
                graph.primeNode = music;
                return true;
            }

            // All opening nodes are created up front and linked afterwards. Their order comes only
            // from the ChainNodes calls below.
            ActionNode silence = NpcDialogue.MakeMusicNode(graph, OpeningSilence);
            ActionNode openingSound = NpcDialogue.MakeGameSoundNode(graph, ImmaculateOpeningSound);
            StatementNodeExt opening = NpcDialogue.MakeStatementNode(graph, ImmaculateName, ImmaculateOpening);
            NpcDialogue.Voiced reply = NpcDialogue.MakeVoicedLine(graph, caberName, CaberReply, "your terror ends here", 1.1f);
            ActionNode pose = NpcDialogue.MakeNpcActNode(graph, CaberUID, NpcActAction.Act.PlayPose, CaberPose);
            ActionNode threatSound = NpcDialogue.MakeGameSoundNode(graph, ImmaculateThreatSound);
            StatementNodeExt threat = NpcDialogue.MakeStatementNode(graph, ImmaculateName, ImmaculateThreat);
            StatementNodeExt narration = NpcDialogue.MakeStatementNode(graph, NarratorName, Narration);
            StatementNodeExt narrationSecond = NpcDialogue.MakeStatementNode(graph, NarratorName, NarrationSecond);
            NpcDialogue.Voiced blessing = NpcDialogue.MakeVoicedLine(graph, ElattName, ElattBlessing, "elatts blessing", 1.1f);

            // A voiced line has separate Entry and Tail nodes, so the chain is split in two. The
            // result is opening sound, opening line, pose, reply, then from the reply's tail:
            // threat sound, threat, both narrations, the silence and Elatt's blessing.
            NpcDialogue.ChainNodes(graph, new Node[] { openingSound, opening, pose, reply.Entry });
            NpcDialogue.ChainNodes(graph, new Node[] { reply.Tail, threatSound, threat, narration, narrationSecond, silence, blessing.Entry });

            graph.primeNode = openingSound;
            return true;
        }

        /// <summary>
        /// Phase is set only while the forced dialogue is open. Resetting it to None afterwards
        /// returns later conversations with Caber to normal.
        /// </summary>
        private static IEnumerator SpeakThroughCaber(Character caber, Character player)
        {
            Phase = ScriptedPhase.Opening;
            yield return OpenAndWait(caber, player);
            Phase = ScriptedPhase.None;
        }

        private static IEnumerator SpeakClosingLine(Character caber, Character player)
        {
            Phase = ScriptedPhase.Closing;
            yield return OpenAndWait(caber, player);
            Phase = ScriptedPhase.None;
        }

        private static IEnumerator OpenAndWait(Character caber, Character player)
        {
            // Yields the ForceDialogue enumerator so the calling coroutine resumes only when that
            // enumerator completes.
            yield return NpcDialogue.ForceDialogue(caber, player, null);
        }

        /// <summary>The blessing's effects, then the boons - run as a coroutine.</summary>
        private static IEnumerator BlessingRoutine()
        {
            yield return new WaitForSeconds(BlessingDelay);

            // The laser is aimed by BlessingLaserAim from the sky point above the altar. The
            // chime, the burst and the bundle audio follow after BlessingChimeDelay.
            CoopVFX.PlayAt(BlessingLaser, BlessingSkyPoint, null, 6f,
                Quaternion.Euler(BlessingLaserAim));
            yield return new WaitForSeconds(BlessingChimeDelay);

            CoopVFX.PlayAt(BlessingChime, BlessingGroundPoint, null, 6f);
            CoopVFX.PlayAt(BlessingBurst, BlessingGroundPoint, null, 6f);
            CoopVFX.PlayBundleAudioAt(BlessingAudioBundle, BlessingGroundPoint);
            CoopVFX.PlayAt("Lightblast_HolyLight_Quest", CaberMark, null, 6f);
            // Hides the "Conflux" scenery over ConfluxScenery's fade time, in the same frame as
            // the ground effects.
            SceneFX.Hide("Conflux", ConfluxScenery.FadeOutSeconds);

            for (int i = 0; i < BlessingRingCount; i++)
            {
                // The angle in radians for ring i. With 5 rings, i = 1 gives 72 degrees, about
                // 1.257 rad. The offset is then (cos·4.5, 0, sin·4.5), about (1.39, 0, 4.28).
                float a = (360f / BlessingRingCount) * i * Mathf.Deg2Rad;
                Vector3 at = BlessingGroundPoint + new Vector3(Mathf.Cos(a) * BlessingRingRadius, 0f, Mathf.Sin(a) * BlessingRingRadius);

                CoopVFX.PlayAt(BlessingRingBlast, at, null, 6f);
            }

            // Boons are granted in the same frame as the ring blasts, right after the effects
            // start.
            BlessEveryoneNearby();
        }

        private static void BlessEveryoneNearby()
        {
            // Only the side with host authority grants boons, so the statuses and imbues come from
            // one source in co-op.
            if (!CoopGate.HasHostAuthority()) return;

            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return;

            int n = 0;

            foreach (Character c in cm.Characters.Values)
            {
                if (c == null || c.IsDead) continue;
                if (c.Faction != Character.Factions.Player) continue;   // allies only - the Immaculate stands inside the radius
                if (Vector3.Distance(c.transform.position, BlessingGroundPoint) > BlessingRadius) continue;

                // Boons are applied in array order, the imbue first. A failure in one Grant is
                // caught there and does not stop the rest.
                foreach (Boon boon in BlessingBoons) Grant(c, boon);

                n++;
            }

            Plugin.Log?.LogMessage("[Conflux] Elatt's blessing fell on " + n + " ally/allies within " + BlessingRadius + "m.");
        }

        private static void Grant(Character character, Boon boon)
        {
            if (character == null || boon == null) return;

            try
            {
                if (boon.What == Boon.Kind.WeaponImbue)
                {
                    // The preset is looked up by ID and cast. A missing preset, or one that is not
                    // an imbue, gives null and a warning.
                    var preset = ResourcesPrefabManager.Instance.GetEffectPreset(boon.PresetID) as ImbueEffectPreset;

                    if (preset == null)
                    {
                        Plugin.Log?.LogWarning("[Conflux] '" + boon.Label + "': there is no imbue preset "
                            + boon.PresetID + ".");
                        return;
                    }

                    Weapon weapon = character.CurrentWeapon;

                    // A character with no current weapon simply gets no imbue, and nothing is
                    // logged.
                    if (weapon == null) return;

                    weapon.AddImbueEffect(preset, BlessingImbueSeconds, null);
                    return;
                }

                StatusEffectManager manager = character.StatusEffectMngr;

                if (manager == null) return;

                // The identifier names first, then the display names.
                foreach (string name in boon.Names)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    if (ResourcesPrefabManager.Instance.GetStatusEffectPrefab(name) == null) continue;

                    manager.AddStatusEffect(name);
                    return;
                }

                // Falls back to matching the names against display names, through a cached scan.
                string byDisplayName = FindByDisplayName(boon);

                if (!string.IsNullOrEmpty(byDisplayName))
                {
                    manager.AddStatusEffect(byDisplayName);
                    return;
                }

                // Reached only when neither lookup found a status. The report is limited to once
                // per label.
                ReportMissingStatus(boon);
            }
            catch (Exception ex)
            {
                // Any exception is logged with the boon and character names. BlessEveryoneNearby
                // then continues with the next boon.
                Plugin.Log?.LogMessage("[Conflux] '" + boon.Label + "' would not apply to '" + character.Name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Both caches are keyed by Boon.Label. _byDisplayName also stores null for misses, so a
        /// failed search is not repeated. _missingReported limits the diagnostic dump to once per
        /// label.
        /// </summary>
        private static readonly Dictionary<string, string> _byDisplayName = new Dictionary<string, string>();
        private static readonly HashSet<string> _missingReported = new HashSet<string>();

        /// <summary>
        /// The identifier name of the loaded status prefab whose display name matches
        /// one of the boon's names; cached per boon, misses included.
        /// </summary>
        private static string FindByDisplayName(Boon boon)
        {
            // TryGetValue also succeeds for a stored null, so a cached miss returns null without
            // rescanning.
            if (_byDisplayName.TryGetValue(boon.Label, out string cached)) return cached;

            string identifierName = null;

            try
            {
                // The prefab dictionary is a private field read through At.GetField. If the value
                // is not a Dictionary<string, StatusEffect>, the pattern fails and the result
                // stays null.
                if (At.GetField<ResourcesPrefabManager>(ResourcesPrefabManager.Instance, "STATUSEFFECT_PREFABS")
                    is Dictionary<string, StatusEffect> prefabs)
                {
                    foreach (KeyValuePair<string, StatusEffect> kvp in prefabs)
                    {
                        StatusEffect prefab = kvp.Value;

                        if (prefab == null) continue;

                        foreach (string name in boon.Names)
                        {
                            // Display names are compared case-insensitively with each of the
                            // boon's names. The first prefab in dictionary order that matches
                            // supplies its identifier name.
                            if (!string.IsNullOrEmpty(name) && string.Equals(prefab.StatusName, name,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                identifierName = prefab.IdentifierName;
                                break;
                            }
                        }

                        if (identifierName != null) break;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Conflux] Could not search status prefabs: " + ex.Message);
            }

            // The result is cached even when the scan threw, so an exception is also remembered as
            // a miss.
            _byDisplayName[boon.Label] = identifierName;

            if (identifierName != null) Plugin.Log?.LogMessage("[Conflux] '" + boon.Label + "' is stored as '" + identifierName + "'.");

            return identifierName;
        }

        /// <summary>
        /// Once per status, and it LISTS what the dictionary actually holds
        /// matching the label - the next name to try falls out of the same log.
        /// </summary>
        private static void ReportMissingStatus(Boon boon)
        {
            // HashSet.Add returns false for a label already reported, which makes the report once
            // per label.
            if (!_missingReported.Add(boon.Label)) return;

            Plugin.Log?.LogWarning("[Conflux] '" + boon.Label + "' matched no status prefab. Tried: "
                + string.Join(", ", boon.Names) + ".");

            try
            {
                var prefabs = At.GetField<ResourcesPrefabManager>(ResourcesPrefabManager.Instance, "STATUSEFFECT_PREFABS")
                    as Dictionary<string, StatusEffect>;

                if (prefabs == null) return;

                // Splits the label on spaces, apostrophes and hyphens. "Elatt's Sanctuary" gives
                // "Elatt", "s" and "Sanctuary". "s" is dropped by the length-4 rule, so any prefab
                // whose key or display name contains "Elatt" or "Sanctuary" is listed.
                string[] words = boon.Label.Split(new[] { ' ', '\'', '-' }, StringSplitOptions.RemoveEmptyEntries);

                var candidates = new List<string>();

                foreach (KeyValuePair<string, StatusEffect> kvp in prefabs)
                {
                    string identifierName = kvp.Key;
                    string statusName = kvp.Value != null ? kvp.Value.StatusName : null;

                    foreach (string word in words)
                    {
                        if (word.Length < 4) continue;

                        bool byIdentifier = identifierName != null && identifierName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
                        bool byDisplay = statusName != null && statusName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

                        if (byIdentifier || byDisplay)
                        {
                            // Each candidate is its dictionary key, with "(shown as ...)" added
                            // only when the display name is present and differs from the key.
                            candidates.Add(identifierName + (string.IsNullOrEmpty(statusName) || statusName == identifierName
                                ? "" : " (shown as '" + statusName + "')"));
                            // Stops at the first matching word, so a prefab is listed once even
                            // when several words match.
                            break;
                        }
                    }
                }

                Plugin.Log?.LogWarning("[Conflux] Loaded status prefabs that look like '" + boon.Label + "': "
                    + (candidates.Count > 0 ? string.Join(", ", candidates.ToArray()) : "NONE"));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Conflux] Could not list status prefabs: " + ex.Message);
            }
        }

        /// <summary>Summons each herald at its spot, as a docile ally.</summary>
        private static void CallTheHeralds()
        {
            // Without a local character no herald is summoned, though the character itself is not
            // passed to SummonAt.
            Character local = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;

            if (local == null) return;

            int called = 0;

            foreach (HeraldSpot spot in HeraldSpots)
            {
                RelicHeralds.Herald herald = FindHerald(spot.NameContains);

                if (herald == null)
                {
                    Plugin.Log?.LogWarning("[Conflux] No herald matching '" + spot.NameContains + "'.");
                    continue;
                }

                // Only non-null results from SummonAt are counted, so the log reports how many
                // heralds actually appeared.
                if (RelicHeralds.SummonAt(herald, spot.Position, spot.Rotation, true) != null) called++;
            }

            Plugin.Log?.LogMessage("[Conflux] " + called + " herald(s) called in as docile allies.");
        }

        /// <summary>
        /// Returns the first herald in RelicHeralds.Heralds order whose name contains the text,
        /// ignoring case. Heralds with no name are skipped.
        /// </summary>
        private static RelicHeralds.Herald FindHerald(string nameContains)
        {
            foreach (RelicHeralds.Herald herald in RelicHeralds.Heralds)
            {
                if (herald == null || string.IsNullOrEmpty(herald.Name)) continue;

                if (herald.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0) return herald;
            }

            return null;
        }
    }
}
