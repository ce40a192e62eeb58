/*
 * Defines four relic heralds as data and turns them into spawnable NPCs. Init registers a plain,
 * armour-only template for each herald. When a weapon or offhand is set, it also registers an
 * armed Player-faction variant. The three spawn paths (Summon, SummonAt, SummonUnarmedAt) each
 * create the character 60 m below its mark and start timed QuestDirector routines for aura,
 * loadout and arrival. Arrival lifts the character onto the mark and keeps watch for 12 s. Summon
 * also opens the greeting dialogue and dismisses the herald when it ends. Each public spawn or
 * dismiss method returns early without CoopGate host authority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Quests;
using Champions_of_Elatt.Weapons;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{

    public static class RelicHeralds
    {
        /// <summary>
        /// Pairs a VFX name with a hex colour and an opacity. TintFor matches VFXName
        /// case-insensitively and clamps Opacity into 0..1 before using it as alpha.
        /// </summary>
        public class VFXTint
        {
            public string VFXName;
            public string Hex;
            public float  Opacity = 1f;

            public VFXTint() {}
            public VFXTint(string vfxName, string hex, float opacity) { VFXName = vfxName; Hex = hex; Opacity = opacity; }
        }

        /// <summary>
        /// One herald's spawn data. Item IDs left at Empty, or set to 0, are treated as unset by
        /// IsSet and never reach a template.
        /// </summary>
        public class Herald
        {
            /// <summary>
            /// Template key and CharacterManager lookup key. ArmedUID appends "_Armed" to it, so
            /// each value must differ across Heralds.
            /// </summary>
            public string UID;
            /// <summary>
            /// ForRelic matches this with ordinal, case-sensitive equality, and the first herald
            /// with an equal key wins.
            /// </summary>
            public string RelicKey;
            public string Name;
            /// <summary>
            /// Used as the DialogueGreeting of both the plain and the armed template.
            /// </summary>
            public string Line;
            public int    HelmetID = Empty;
            public int    ChestID  = Empty;
            public int    BootsID  = Empty;
            public int    WeaponID = Empty;
            /// <summary>
            /// Written to Shield_ID of the armed variant only. The plain template carries no weapon
            /// or offhand.
            /// </summary>
            public int    OffhandID = Empty;

            /// <summary>
            /// These three values are passed unchanged to FollowerStats.Apply by ApplyLoadout,
            /// which only the SummonAt path runs. The Summon path leaves stats as the template has
            /// them.
            /// </summary>
            public float Health  = 400f;
            public float Stamina = 500f;
            public float Mana    = 2000f;

            /// <summary>
            /// Combined with SkillNames by BaseGameSkills.Build into the list handed to
            /// WanderingNpcCombat. A herald with both arrays empty gets no combat component.
            /// </summary>
            public int[]  SkillIDs = new int[0];

            public string[] SkillNames = new string[0];


            /// <summary>
            /// Status identifiers kept up by WanderingNpcStatus. ApplyLoadout adds "Relic Hunter's
            /// Vigour" on top of these, while AttachLoadoutWhenReady uses the array as it is.
            /// </summary>
            public string[] PermanentStatuses = new string[0];

            /// <summary>
            /// Spawn effects play at the mark when the herald is lifted onto it. Despawn effects
            /// play where the herald stands just before removal.
            /// </summary>
            public string[] SpawnVFX     = new string[0];
            public string[] DespawnVFX   = new string[0];
            public string[] SpawnSFX     = new string[0];
            public string[] DespawnSFX   = new string[0];

            public const float StatMultiplier = 2f;

            /// <summary>
            /// Each name is attached endlessly to the herald 0.35 s after spawn, scaled by
            /// AuraScale, raised by AuraHeight and tinted by any matching VFXTint.
            /// </summary>
            public string[] AuraVFX      = new string[0];



            public float    AuraScale    = 1f;



            public float    AuraHeight   = 0f;

            /// <summary>
            /// Cast while the herald is still underground. ArriveRoutine then waits 0.45 s before
            /// lifting it, so the pose is already playing on arrival. NONE skips both the cast and
            /// the wait.
            /// </summary>
            public Character.SpellCastType SpawnPose = Character.SpellCastType.NONE;


            /// <summary>
            /// One entry is picked at random when dialogue opens and remembered in _held. A picked
            /// NONE plays nothing and records nothing.
            /// </summary>
            public Character.SpellCastType[] IdlePoses = new Character.SpellCastType[0];


            /// <summary>
            /// The first entry whose VFXName matches wins, and entries with an empty Hex are
            /// skipped.
            /// </summary>
            public VFXTint[] VFXTints = new VFXTint[0];




            /// <summary>
            /// Each Herald gets its own VisualData instance. No entry in Heralds overrides it, so
            /// all four use these same indices.
            /// </summary>
            public SL_Character.VisualData Visuals = new SL_Character.VisualData
            {
                Gender          = Character.Gender.Male,
                SkinIndex       = 0,
                HeadVariationIndex = 0,
                HairStyleIndex  = 0,
                HairColorIndex  = 0,
            };
        }



        /// <summary>
        /// The fixed roster. Several item IDs repeat across entries (boots on all four, one helmet
        /// on two), so AllEquipmentIDs yields duplicates.
        /// </summary>
        public static readonly Herald[] Heralds =
        {
            new Herald
            {
                // Only this entry sets VFXTints, so its bubble spawn effect is tinted while the
                // other three heralds play theirs untinted.
                UID      = "ChampionsOfElatt_Herald_Gavel",
                RelicKey = "gavel",
                Name     = "Paladin Calpheon",
                Line     = "I am Calpheon, an echo is all that remains of me. "
                         + "You have restored the Mighty Gavel, and with it, the strength I poured into its ascension. "
                         + "Discipline guided my hand, and now it guides yours. "
                         + "When the moment of need arrives, call upon me. My strike will fall beside yours.",

                HelmetID = -1900,
                ChestID  = -1901,
                BootsID  = -1902,
                WeaponID = WeaponCharges.MightyGavelID,

                SkillIDs = new[]
                {
                    8100310,
                    8100020,
                    DivineSmiteSkill.DivineSmiteID,
                    LayOnHandsSkill.LayOnHandsID,
                    VowOfEmnitySkill.VowOfEmnityID,
                    WrathfulSmitePassive.WrathfulSmiteID,
                    AuraOfProtectionPassive.AuraOfProtectionID,
                },

                PermanentStatuses = new[]
                {
                    "Rage"
                },
                SpawnVFX   = new[] { "VFXForceBubble", "NewGhostOneHandedAlly_v_VFXDeathGhost", "VFXCageBossMultiStrikeWind" },
                DespawnVFX = new[] { "VFXForceRaise" },
                SpawnSFX   = new[] { "CS_LichGold_Attack_Grunt2" },
                DespawnSFX = new[] { "CS_Ghost_Dead_Grunt3" },
                AuraVFX    = new[] { "VFXMultiStrikeWind" },




                SpawnPose = Character.SpellCastType.Shout06,







                IdlePoses = new[]
                {
                    Character.SpellCastType.LetterRead,
                    Character.SpellCastType.TreatStomach,
                },

                VFXTints = new[]
                {

                    new VFXTint("VFXForceBubble", "#4A6BF5", 0.65f),
                },
            },

            new Herald
            {
                UID      = "ChampionsOfElatt_Herald_Mace",
                RelicKey = "mace",
                Name     = "Cleric Velia",
                Line     = "I feel the Devotee's Mace whole again. "
                         + "You have rekindled the life I sacrificed to ascend it. "
                         + "Your resolve honors Elatt's teachings. "
                         + "Should darkness press upon you, I will stand at your side. My light endures through you",

                HelmetID  = -1909,
                ChestID   = -1904,
                BootsID   = -1902,
                WeaponID  = WeaponCharges.DevoteesMaceID,
                OffhandID = -1905,

                SkillIDs = new[]
                {
                    ShieldOfFaithSkill.ShieldOfFaithID,
                    PreserveLifeSkill.PreserveLifeID,
                    RevitalizeSkill.RevitalizeID,
                    8100190,
                    BlessedConduitPassive.ID,
                    AuraOfVitalityPassive.ID,
                },
                SpawnVFX   = new[] { "VFXForceBubble", "NewGhostOneHandedAlly_v_VFXDeathGhost", "VFXCageBossMultiStrikeWind" },
                DespawnVFX = new[] { "VFXForceRaise" },
                SpawnSFX   = new[] { "LOC_EXCL_LichListen04" },
                DespawnSFX = new[] { "CS_Ghost_Dead_Grunt3" },
                AuraVFX    = new[] { "VFXMultiStrikeWind" },
                SpawnPose = Character.SpellCastType.Shout06,
                IdlePoses = new[]
                {
                    Character.SpellCastType.LetterRead,
                    Character.SpellCastType.TreatStomach,
                },
            },

            new Herald
            {
                UID      = "ChampionsOfElatt_Herald_Lance",
                RelicKey = "lance",
                Name     = "Cleric Muiquun",
                Line     = "The Lightlance shines again. "
                         + "You have awakened the life I gave to forge it holy. "
                         + "Your patience and strength reflect Elatt's own virtues. "
                         + "When an insurmountable challenge rises, summon me. My spear will strike with yours as one",

                HelmetID = -1909,
                ChestID  = -1903,
                BootsID  = -1902,
                WeaponID = WeaponCharges.LightlanceID,

                SkillIDs = new[]
                {
                    8100350,
                    SpiritualWeaponSkill.SpiritualWeaponID,
                    SpiritGuardiansSkill.SpiritGuardiansID,
                    ShieldOfFaithSkill.ShieldOfFaithID,
                    PreserveLifeSkill.PreserveLifeID,
                    BlessedConduitPassive.ID,
                    DivineMomentumPassive.ID,
                },
                SkillNames = new[] { "Vicious Cycle" },
                PermanentStatuses = new[] { "Discipline" },
                SpawnVFX   = new[] { "VFXForceBubble", "NewGhostOneHandedAlly_v_VFXDeathGhost", "VFXCageBossMultiStrikeWind" },
                DespawnVFX = new[] { "VFXForceRaise" },
                SpawnSFX   = new[] { "LOC_EXCL_LichListen04" },
                DespawnSFX = new[] { "CS_Ghost_Dead_Grunt3" },
                AuraVFX    = new[] { "VFXMultiStrikeWind" },
                SpawnPose = Character.SpellCastType.Shout06,
                IdlePoses = new[]
                {
                    Character.SpellCastType.LetterRead,
                    Character.SpellCastType.TreatStomach,
                },
            },

            new Herald
            {
                UID      = "ChampionsOfElatt_Herald_Halberd",
                RelicKey = "halberd",
                Name     = "Paladin Heidel",
                Line     = "The Lightreaver Halberd breathes once more. "
                         + "You have restored the discipline and will I bound into its core. "
                         + "Your efforts carry the legacy of our order. "
                         + "When the time comes, I will answer your call. My blade will cut the path you choose..",

                HelmetID = -1907,
                ChestID  = -1906,
                BootsID  = -1902,
                WeaponID = WeaponCharges.LightreaverHalberdID,

                SkillIDs = new[]
                {
                    8100320,
                    8100561,
                    DivineSmiteSkill.DivineSmiteID,
                    LayOnHandsSkill.LayOnHandsID,
                    AuraOfProtectionPassive.AuraOfProtectionID,
                    SearingSmitePassive.SearingSmiteID,
                },
                SpawnVFX   = new[] { "VFXForceBubble", "NewGhostOneHandedAlly_v_VFXDeathGhost", "VFXCageBossMultiStrikeWind" },
                DespawnVFX = new[] { "VFXForceRaise" },
                SpawnSFX   = new[] { "LOC_EXCL_LichListen05" },
                DespawnSFX = new[] { "CS_Ghost_Dead_Grunt3" },
                AuraVFX    = new[] { "VFXMultiStrikeWind" },
                SpawnPose = Character.SpellCastType.Shout06,
                IdlePoses = new[]
                {
                    Character.SpellCastType.LetterRead,
                    Character.SpellCastType.TreatStomach,
                },
            },
        };

        /// <summary>
        /// Distance along the player's facing at which Summon places the mark. For example, a
        /// player at (0,0,0) facing +z gets a mark at (0,0,2.9).
        /// </summary>
        public const float SpawnDistanceMetres = 2.9f;

        /// <summary>
        /// Wait before OpenDialogueWhenReady starts polling for a DialogueStarter.
        /// </summary>
        private const float DialogueDelaySeconds      = 0.35f;
        /// <summary>
        /// Real-time budget for that polling. After it runs out the herald stays, but no dialogue
        /// is forced.
        /// </summary>
        private const float DialogueTimeoutSeconds    = 5f;
        /// <summary>
        /// Gap between Dismiss starting the despawn effects and the character being removed, so the
        /// effects begin while the body is still in place.
        /// </summary>
        private const float DespawnVFXLeadSeconds     = 0.35f;
        /// <summary>
        /// Shared delay before aura, loadout and revive setup run after spawn.
        /// </summary>
        private const float AuraDelaySeconds          = 0.35f;
        /// <summary>
        /// Extra wait after the loadout before ReportCombatReadiness logs, about 3.35 s after spawn
        /// in total.
        /// </summary>
        private const float ReadinessDelaySeconds     = 3f;
        /// <summary>
        /// How far below the mark every spawn path creates the character before lifting it.
        /// </summary>
        private const float StagingDepth              = 60f;
        /// <summary>
        /// Time spent at staging depth before the spawn pose and the lift.
        /// </summary>
        private const float StagingSeconds            = 1.25f;
        private const float RiseEntrySeconds          = 0.45f;
        /// <summary>
        /// Length of the post-arrival watch in HoldOnMark. With a check every
        /// HoldOnMarkIntervalSeconds, that gives 12 checks in all.
        /// </summary>
        private const float HoldOnMarkSeconds         = 12f;
        private const float HoldOnMarkIntervalSeconds = 1f;
        /// <summary>
        /// A herald found at least this far below its mark is treated as fallen back and lifted
        /// again.
        /// </summary>
        private const float NeverRoseDepthMetres      = 5f;
        /// <summary>
        /// HoldPose recasts a pose PoseAttempts times, PoseDelaySeconds apart: at 1.25, 2.5 and
        /// 3.75 s.
        /// </summary>
        private const float PoseDelaySeconds          = 1.25f;
        private const int   PoseAttempts              = 3;

        /// <summary>
        /// Both Empty (-1) and 0 count as unset, so neither is ever written to a template or
        /// yielded by AllEquipmentIDs.
        /// </summary>
        private static bool IsSet(int itemID) => itemID != Empty && itemID != 0;

        public const int Empty = -1;

        /// <summary>
        /// Must run before any summon. The spawn methods look templates up in
        /// CustomCharacters.Templates by UID, and they log an error and return when none is found.
        /// </summary>
        public static void Init()
        {
            foreach (Herald h in Heralds)
            {
                // The plain template is Temporary, keeps the default faction and AI, and wears
                // armour only.
                SL_NpcCharacter template = new SL_NpcCharacter
                {
                    UID                  = h.UID,
                    Name                 = h.Name,
                    SaveType             = CharSaveType.Temporary,
                    StartingPose         = Character.SpellCastType.NONE,
                    DialogueGreeting     = h.Line,
                    CharacterVisualsData = h.Visuals,
                };

                if (IsSet(h.HelmetID)) template.Helmet_ID = h.HelmetID;
                if (IsSet(h.ChestID))  template.Chest_ID  = h.ChestID;
                if (IsSet(h.BootsID))  template.Boots_ID  = h.BootsID;

                // Registers the template, then the UID with NpcSpawnManager. The armed variant
                // repeats the same two steps under its own UID.
                template.ApplyTemplate();
                NpcSpawnManager.RegisterExtraModNpc(h.UID);

                RegisterArmedVariant(h);
            }

            Plugin.Log?.LogMessage($"[Heralds] {Heralds.Length} herald template(s) registered.");
        }

        /// <summary>
        /// For example, "ChampionsOfElatt_Herald_Mace" becomes
        /// "ChampionsOfElatt_Herald_Mace_Armed". SummonAt, ReportFightingState and the dismiss-all
        /// methods look up the armed copy by this key.
        /// </summary>
        public static string ArmedUID(Herald herald) => herald.UID + "_Armed";

        private static void RegisterArmedVariant(Herald herald)
        {

            // With neither a weapon nor an offhand there is no armed variant, and SummonAt falls
            // back to the plain template.
            if (!IsSet(herald.WeaponID) && !IsSet(herald.OffhandID)) return;














            // Same identity, greeting and visuals as the plain template. It differs in faction
            // (Player), in AI (SL_QuestGiver.StandStillAI) and in also carrying the weapon and
            // offhand.
            SL_NpcCharacter template = new SL_NpcCharacter
            {
                UID                  = ArmedUID(herald),
                Name                 = herald.Name,
                SaveType             = CharSaveType.Temporary,
                StartingPose         = Character.SpellCastType.NONE,
                DialogueGreeting     = herald.Line,
                CharacterVisualsData = herald.Visuals,

                Faction              = Character.Factions.Player,













                AI                   = Champions_of_Elatt.Quests.SL_QuestGiver.StandStillAI(),
            };

            if (IsSet(herald.HelmetID))   template.Helmet_ID = herald.HelmetID;
            if (IsSet(herald.ChestID))    template.Chest_ID  = herald.ChestID;
            if (IsSet(herald.BootsID))    template.Boots_ID  = herald.BootsID;

            // The offhand goes into the shield slot.
            if (IsSet(herald.WeaponID))   template.Weapon_ID = herald.WeaponID;
            if (IsSet(herald.OffhandID))  template.Shield_ID = herald.OffhandID;

            template.ApplyTemplate();
            NpcSpawnManager.RegisterExtraModNpc(ArmedUID(herald));
        }

        /// <summary>
        /// Lazy sequence of every set item ID across all heralds, in roster order. Duplicates are
        /// kept, so a boots ID shared by four heralds is yielded four times.
        /// </summary>
        public static IEnumerable<int> AllEquipmentIDs()
        {
            foreach (Herald h in Heralds)
            {
                if (IsSet(h.HelmetID))   yield return h.HelmetID;
                if (IsSet(h.ChestID))    yield return h.ChestID;
                if (IsSet(h.BootsID))    yield return h.BootsID;
                if (IsSet(h.WeaponID))   yield return h.WeaponID;
                if (IsSet(h.OffhandID))  yield return h.OffhandID;
            }
        }

        /// <summary>
        /// Linear scan that returns null for an unknown key, a null key included.
        /// </summary>
        public static Herald ForRelic(string relicKey)
        {
            foreach (Herald h in Heralds)
                if (h.RelicKey == relicKey) return h;
            return null;
        }

        /// <summary>
        /// An unknown key only logs a warning and spawns nothing.
        /// </summary>
        public static void Summon(string relicKey, Character player)
        {
            Herald h = ForRelic(relicKey);
            if (h == null)
            {
                Plugin.Log?.LogWarning($"[Heralds] No herald configured for relic '{relicKey}'.");
                return;
            }
            Summon(h, player);
        }




        /// <summary>
        /// Targets the first local character. Without a CharacterManager or a local character it
        /// logs and does nothing.
        /// </summary>
        public static void SummonForTesting(string relicKey)
        {
            Character player = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter()
                : null;

            if (player == null)
            {
                Plugin.Log?.LogWarning("[Heralds] No local player to summon in front of.");
                return;
            }

            Summon(relicKey, player);
        }

        /// <summary>
        /// Spawns a herald at a given mark, preferring the armed variant. A live character with the
        /// chosen UID is returned untouched and no routine restarts, so repeated calls do not
        /// stack. With holdOnArrival the herald is frozen from spawn and its combat component
        /// starts suppressed.
        /// </summary>
        public static Character SummonAt(Herald herald, Vector3 position, Vector3 rotation, bool holdOnArrival = false)
        {
            if (herald == null) return null;

            if (!CoopGate.HasHostAuthority()) return null;




            // ArmedUID is registered only for heralds with a weapon or offhand, so this picks the
            // armed template when there is one and the plain template otherwise.
            string uid = CustomCharacters.Templates.ContainsKey(ArmedUID(herald))
                ? ArmedUID(herald)
                : herald.UID;

            if (!CustomCharacters.Templates.TryGetValue(uid, out SL_Character template)
                || template == null)
            {
                Plugin.Log?.LogError($"[Heralds] '{uid}' has no template - cannot appear.");
                return null;
            }

            Character existing = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter(uid)
                : null;

            if (existing != null) return existing;





            // Spawned StagingDepth below the mark, so a mark at y = 10 spawns the herald at y =
            // -50. ArriveRoutine lifts it after StagingSeconds.
            Character npc = template.Spawn(position + Vector3.down * StagingDepth, rotation);


            // A failed freeze only logs, and the spawn continues unfrozen.
            if (holdOnArrival)
            {
                try { ConfluxStasis.AddUnanchored(npc, true); }
                catch (Exception e)
                { Plugin.Log?.LogWarning($"[Heralds] '{herald.Name}' could not be frozen at spawn: {e.Message}"); }
            }

            // These four routines run side by side. Aura, revive and loadout start 0.35 s in, and
            // the lift happens at 1.25 s, or at 1.7 s when a spawn pose plays.
            QuestDirector.Run(AttachLastingAura(herald, npc));
            QuestDirector.Run(MakeUnkillable(npc));
            QuestDirector.Run(ApplyLoadout(herald, npc, holdOnArrival));
            QuestDirector.Run(ArriveRoutine(herald, npc, position, rotation, holdOnArrival));

            NpcMute.Silence(npc, herald.Name);

            Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' called in at {position}.");
            return npc;
        }

        /// <summary>
        /// Gives a SummonAt herald its stats, skills and statuses after AuraDelaySeconds. Existing
        /// combat and status components are reused, so a second run overwrites them rather than
        /// adding more.
        /// </summary>
        private static IEnumerator ApplyLoadout(Herald herald, Character npc, bool suppressUntilReleased = false)
        {
            if (npc == null) yield break;

            bool wantsSkills   = (herald.SkillIDs             != null && herald.SkillIDs.Length             != 0)
                              || (herald.SkillNames           != null && herald.SkillNames.Length           != 0);
            List<string> statuses = new List<string>();
            if (herald.PermanentStatuses != null) statuses.AddRange(herald.PermanentStatuses);
            // The vigour status is added once, even if PermanentStatuses already lists it. The
            // list is therefore never empty, and the status component is attached whenever the
            // herald survives the delay.
            if (!statuses.Contains("Relic Hunter's Vigour")) statuses.Add("Relic Hunter's Vigour");
            bool wantsStatuses = statuses.Count > 0;

            yield return new WaitForSeconds(AuraDelaySeconds);
            // The character may have been destroyed during the wait. Unity's overloaded == makes a
            // destroyed object compare equal to null, so this check catches it.
            if (npc == null) yield break;

            FollowerStats.Apply(npc, herald.Health, herald.Stamina, herald.Mana, herald.Name);

            if (wantsSkills)
            {
                List<int> skills = BaseGameSkills.Build(herald.SkillIDs, herald.SkillNames);

                WanderingNpcCombat combat = npc.gameObject.GetComponent<WanderingNpcCombat>();
                if (combat == null) combat = npc.gameObject.AddComponent<WanderingNpcCombat>();

                combat.Owner     = npc;
                combat.SkillIDs  = skills;
                // Mirrors holdOnArrival, so a frozen herald also starts with its combat
                // suppressed.
                combat.Suppressed = suppressUntilReleased;
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' taught {skills.Count} skill(s).");
            }

            if (wantsStatuses)
            {
                WanderingNpcStatus status = npc.gameObject.GetComponent<WanderingNpcStatus>();
                if (status == null) status = npc.gameObject.AddComponent<WanderingNpcStatus>();

                status.Owner            = npc;
                status.StatusIdentifiers = statuses;
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' given {statuses.Count} permanent status(es): "
                                       + string.Join(", ", statuses.ToArray()));
            }

            // Chains the diagnostic readiness log ReadinessDelaySeconds later.
            QuestDirector.Run(ReportCombatReadiness(herald, npc));
        }

        /// <summary>
        /// Diagnostic log for each armed herald currently present; `when` only labels the line.
        /// Each read sits in its own try, so one failing property leaves its "?" or "NONE" default
        /// instead of losing the whole line.
        /// </summary>
        public static void ReportFightingState(string when)
        {
            foreach (Herald herald in Heralds)
            {
                Character npc = CharacterManager.Instance != null
                    ? CharacterManager.Instance.GetCharacter(ArmedUID(herald))
                    : null;
                if (npc == null) continue;

                string weapon = "NONE", attackSpeed = "?", damage = "?";
                int patternCount = 0;

                try
                {
                    Weapon w = npc.CurrentWeapon;
                    if (w != null)
                    {
                        weapon = w.Name;

                        DamageList dl = w.Damage;
                        if (dl != null && dl.List != null)
                        {
                            List<string> bits = new List<string>();
                            foreach (DamageType dt in dl.List)
                                bits.Add(dt.Type.ToString() + " " + dt.Damage.ToString("F0"));
                            // Entries of 20.4 and 9.6 print their type names with 20 and 10,
                            // joined by " + ". An empty list prints "none".
                            damage = bits.Count > 0 ? string.Join(" + ", bits.ToArray()) : "none";
                        }
                    }
                }
                catch (Exception e) { weapon = "unreadable (" + e.Message + ")"; }

                try
                {
                    patternCount = npc.GetComponentsInChildren<AIEAttackPatterns>(true).Length;
                }
                catch { }

                try
                {
                    CharacterStats stats = npc.Stats;
                    if (stats != null)
                        attackSpeed = stats.GetAmplifiedAttackSpeed(null).ToString("F2");
                }
                catch { }

                CharacterAI ai = npc.GetComponent<CharacterAI>();
                Plugin.Log?.LogMessage(
                    $"[Heralds] FIGHTING? ({when}) '{herald.Name}'"
                    + $" | sheathed="    + npc.Sheathed
                    + $" | attackSpeed=" + attackSpeed
                    + $" | patterns="    + patternCount
                    + $" | fighting="    + (ai != null && ai.IsFighting)
                    + $" | state="       + (ai != null && ai.CurrentAiState != null ? ai.CurrentAiState.GetType().Name : "NONE")
                    + $" | target="      + (ai != null && ai.TargetingSystem != null && ai.TargetingSystem.LockedCharacter != null
                                              ? ai.TargetingSystem.LockedCharacter.Name : "none")
                    + $" | speedModif="  + (ai != null ? ai.SpeedModif.ToString("F2") : "?")
                    + $" | held="        + ConfluxStasis.IsHolding(npc)
                    + $" | weapon="      + weapon
                    + $" | damage="      + damage + ".");
            }
        }

        /// <summary>
        /// One-off log 3 s after the loadout. It covers weapon, offhand, faction and the factions
        /// the targeting system will attack, showing "NOTHING" when that list is missing or empty.
        /// </summary>
        private static IEnumerator ReportCombatReadiness(Herald herald, Character npc)
        {

            yield return new WaitForSeconds(ReadinessDelaySeconds);
            if (npc == null) yield break;

            string weapon   = "NONE";
            string offhand  = "none";
            string damage   = "?";
            string attacks  = "?";

            try
            {
                Weapon w = npc.CurrentWeapon;
                if (w != null)
                {
                    weapon = w.Name + " (" + w.ItemID + ")";
                    DamageList dl = w.Damage;
                    damage = dl != null ? dl.TotalDamage.ToString("F0") : "no damage table";
                }

                Equipment left = npc.LeftHandEquipment;
                if (left != null) offhand = left.Name;
            }
            catch (Exception e) { weapon = "unreadable (" + e.Message + ")"; }

            try
            {
                TargetingSystem ts = npc.TargetingSystem;
                Character.Factions[] factions = ts != null ? ts.TargetableFactions : null;
                attacks = factions == null || factions.Length == 0
                    ? "NOTHING"
                    : string.Join(", ", Array.ConvertAll(factions, f => f.ToString()));
            }
            catch { }

            Plugin.Log?.LogMessage($"[Heralds] READY? '{herald.Name}'"
                + $" | weapon="  + weapon
                + $" | damage="  + damage
                + $" | offhand=" + offhand
                + $" | faction=" + npc.Faction
                + $" | attacks=" + attacks
                + $" | combat="  + (npc.gameObject.GetComponent<WanderingNpcCombat>() != null)
                + $" | alive="   + npc.Alive
                + $" | held="    + ConfluxStasis.IsHolding(npc) + ".");
        }

        /// <summary>
        /// Adds or reuses QuestFollowerRevive after the shared delay, with a 6 s revive delay and a
        /// health fraction of 1, meaning all of its health.
        /// </summary>
        private static IEnumerator MakeUnkillable(Character npc)
        {
            if (npc == null) yield break;

            yield return new WaitForSeconds(AuraDelaySeconds);
            if (npc == null) yield break;

            QuestFollowerRevive revive = npc.gameObject.GetComponent<QuestFollowerRevive>();
            if (revive == null) revive = npc.gameObject.AddComponent<QuestFollowerRevive>();

            revive.Npc                  = npc;

            revive.ReviveDelaySeconds   = 6f;
            revive.ReviveHealthFraction = 1f;
        }

        /// <summary>
        /// Aura routine for SummonAt and SummonUnarmedAt. It matches AttachAuraWhenReady except
        /// that it also returns early on a null npc before waiting.
        /// </summary>
        private static IEnumerator AttachLastingAura(Herald herald, Character npc)
        {
            if (npc == null || herald.AuraVFX == null || herald.AuraVFX.Length == 0) yield break;

            yield return new WaitForSeconds(AuraDelaySeconds);
            if (npc == null) yield break;

            foreach (string vfx in herald.AuraVFX)
            {
                if (string.IsNullOrEmpty(vfx)) continue;




                // AuraScale, AuraHeight and any tint from TintFor are passed straight through.
                CoopVFX.AttachEndlessTo(vfx, npc, herald.AuraScale, herald.AuraHeight, TintFor(herald, vfx));
            }
        }

        /// <summary>
        /// Summon triggered by a restored relic. It uses only the plain template, so the herald
        /// wears armour but carries no weapon. If one already exists, the greeting dialogue is
        /// reopened instead of spawning a second herald.
        /// </summary>
        public static void Summon(Herald herald, Character player)
        {
            if (herald == null || player == null) return;

            if (!CoopGate.HasHostAuthority()) return;

            if (!CustomCharacters.Templates.TryGetValue(herald.UID, out SL_Character template)
                || template == null)
            {
                Plugin.Log?.LogError($"[Heralds] '{herald.UID}' has no template - cannot appear.");
                return;
            }

            Character existing = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter(herald.UID)
                : null;

            if (existing != null)
            {
                QuestDirector.Run(OpenDialogueWhenReady(herald, existing, player));
                return;
            }








            // The mark sits SpawnDistanceMetres along the player's facing, and yaw + 180 turns the
            // herald back toward the player. For example, a player yawed 30° gives the herald
            // 210°.
            Vector3 spawnPos = player.transform.position + player.transform.forward * SpawnDistanceMetres;
            Vector3 spawnRot = new Vector3(0f, player.transform.eulerAngles.y + 180f, 0f);

            Character npc = template.Spawn(spawnPos + Vector3.down * StagingDepth, spawnRot);



            // Aura and loadout run on their own clocks, while RiseThenSpeak runs arrival and then
            // dialogue in sequence.
            QuestDirector.Run(AttachAuraWhenReady(herald, npc));

            QuestDirector.Run(AttachLoadoutWhenReady(herald, npc));

            Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' ({herald.RelicKey}) appeared {SpawnDistanceMetres}m in front of {player.Name}.");

            QuestDirector.Run(RiseThenSpeak(herald, npc, player, spawnPos, spawnRot));
        }

        /// <summary>
        /// Only the plain UID is looked up, so this removes what Summon created. Effects start at
        /// once and removal follows DespawnVFXLeadSeconds later. A call made after the herald is
        /// gone finds nothing and returns.
        /// </summary>
        public static void Dismiss(Herald herald)
        {
            if (herald == null) return;

            if (!CoopGate.HasHostAuthority()) return;

            Character npc = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter(herald.UID)
                : null;

            if (npc == null) return;

            PlayVFXAt(herald, herald.DespawnVFX, npc.transform.position);
            PlaySFXAt(herald.DespawnSFX, npc.transform.position);

            QuestDirector.Run(RemoveAfter(herald.UID, DespawnVFXLeadSeconds));
        }

        /// <summary>
        /// Places the plain herald at a mark in a held pose, with aura and arrival but no loadout,
        /// revive or freeze. A live character with the plain UID is returned as it is.
        /// </summary>
        public static Character SummonUnarmedAt(Herald herald, Vector3 position, Vector3 rotation,
                                                Character.SpellCastType pose)
        {
            if (herald == null) return null;

            if (!CoopGate.HasHostAuthority()) return null;

            if (!CustomCharacters.Templates.TryGetValue(herald.UID, out SL_Character template) || template == null)
            {
                Plugin.Log?.LogError($"[Heralds] '{herald.UID}' has no template - cannot kneel.");
                return null;
            }

            Character existing = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter(herald.UID)
                : null;

            if (existing != null) return existing;







            Character npc = template.Spawn(position + Vector3.down * StagingDepth, rotation);
            // A null spawn result returns null here before any routine starts.
            if (npc == null) return null;

            QuestDirector.Run(AttachLastingAura(herald, npc));

            QuestDirector.Run(ArriveRoutine(herald, npc, position, rotation));

            // HoldPose casts at 1.25, 2.5 and 3.75 s, and the lift happens at 1.25 s (1.7 s with a
            // spawn pose). The later casts therefore play the pose again once the herald stands on
            // its mark.
            QuestDirector.Run(HoldPose(npc, pose, herald.Name));

            NpcMute.Silence(npc, herald.Name);

            Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' kneels at {position}.");
            return npc;
        }

        /// <summary>
        /// Waits at staging depth, plays the spawn pose underground, then moves the herald onto the
        /// mark. It then plays the spawn effects there and re-homes the AI before starting the hold
        /// watch.
        /// </summary>
        private static IEnumerator ArriveRoutine(Herald herald, Character npc, Vector3 finalPos, Vector3 finalRot,
                                                 bool holdOnArrival = false)
        {
            if (npc == null) yield break;

            yield return new WaitForSeconds(StagingSeconds);

            if (npc == null) yield break;

            if (herald.SpawnPose != Character.SpellCastType.NONE)
            {
                try
                {
                    npc.ForceCastSpell(herald.SpawnPose, npc.gameObject);
                    Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' begins {herald.SpawnPose} below the floor.");
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' would not play {herald.SpawnPose}: {e.Message}");
                }
                yield return new WaitForSeconds(RiseEntrySeconds);
                if (npc == null) yield break;
            }











            try
            {
                // If Teleport throws, the code sets the transform directly, so the herald still
                // reaches the mark.
                npc.Teleport(finalPos, Quaternion.Euler(finalRot));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage(
                    $"[Heralds] '{herald.Name}' could not be moved onto the mark ({e.Message}) - placing by hand.");
                npc.transform.position = finalPos;
                npc.transform.rotation = Quaternion.Euler(finalRot);
            }

            // Effects play at the mark, not at the staging point underground.
            PlayVFXAt(herald, herald.SpawnVFX, finalPos);
            PlaySFXAt(herald.SpawnSFX, finalPos);

            // Must follow the move, because MakeThisHome reads the current position as the new
            // home.
            MakeThisHome(herald, npc);

            Plugin.Log?.LogMessage(
                $"[Heralds] '{herald.Name}' lifted onto its mark {finalPos} - now at {npc.transform.position}, visuals="
                + (npc.Visuals != null ? npc.Visuals.gameObject.activeInHierarchy.ToString() : "NONE")
                + ", active=" + npc.gameObject.activeInHierarchy + ".");


            // Started as a separate routine rather than yielded. ArriveRoutine therefore ends
            // right after placement, and RiseThenSpeak opens dialogue without waiting out the 12 s
            // watch.
            QuestDirector.Run(SettleThenHold(herald, npc, finalPos, finalRot, holdOnArrival));
        }

        private static IEnumerator SettleThenHold(Herald herald, Character npc, Vector3 finalPos, Vector3 finalRot,
                                                  bool holdOnArrival)
        {





            // Re-anchors the lifted herald in ConfluxStasis before the watch begins. HoldOnMark
            // repeats this after every extra lift.
            ConfluxStasis.ReAnchor(npc);

            yield return HoldOnMark(herald, npc, finalPos, finalRot);
        }

        /// <summary>
        /// Resets the AI's home to where the herald now stands. It calls InitStartPos on
        /// CharacterAI and writes the private m_startPos of every AISWander state, inactive ones
        /// included. Each part catches and logs its own failure, so the other part still runs.
        /// </summary>
        private static void MakeThisHome(Herald herald, Character npc)
        {
            if (npc == null) return;

            Vector3 mark = npc.transform.position;

            CharacterAI ai = npc.GetComponent<CharacterAI>();
            if (ai != null)
            {
                try { ai.InitStartPos(); }
                catch (Exception e) { Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' would not re-home its CharacterAI: {e.Message}"); }
            }

            int rehomed = 0;
            try
            {
                foreach (AISWander wander in npc.GetComponentsInChildren<AISWander>(true))
                {
                    if (wander == null) continue;

                    // The field is written by name through At.SetField, and the logged count
                    // covers only the states written before any failure.
                    At.SetField<AISWander>(wander, "m_startPos", mark);
                    rehomed++;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' would not re-home its wander state(s): {e.Message}");
            }

            Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' now calls {mark} home ("
                + (ai != null ? "CharacterAI" : "no CharacterAI") + ", " + rehomed
                + " wander state(s)) - without this its AI walks it straight back to the staging point "
                + StagingDepth + "m underground.");
        }

        /// <summary>
        /// Checks once a second for 12 s and lifts the herald back if it has sunk
        /// NeverRoseDepthMetres or more below the mark; only downward drift counts. With the mark
        /// at y = 10, a herald at y = 4.5 (drop 5.5) is lifted, while one at y = 6 (drop 4) is left
        /// alone. It stops early if the herald dies or is destroyed.
        /// </summary>
        private static IEnumerator HoldOnMark(Herald herald, Character npc, Vector3 finalPos, Vector3 finalRot)
        {

            float waited = 0f;
            int lifts = 0;

            while (waited < HoldOnMarkSeconds)
            {
                yield return new WaitForSeconds(HoldOnMarkIntervalSeconds);
                waited += HoldOnMarkIntervalSeconds;

                if (npc == null || npc.IsDead) yield break;

                float drop = finalPos.y - npc.transform.position.y;
                if (drop < NeverRoseDepthMetres)
                    continue;

                lifts++;
                CharacterAI ai = npc.GetComponent<CharacterAI>();
                Plugin.Log?.LogWarning($"[Heralds] '{herald.Name}' is {drop:F1}m BELOW its mark {waited}s in - lifting again (attempt {lifts}). "
                    + $"state=" + (ai != null && ai.CurrentAiState != null ? ai.CurrentAiState.GetType().Name : "NONE")
                    + $", control=" + (npc.CharacterControl != null ? npc.CharacterControl.GetType().Name : "NONE")
                    + $", wanted=" + npc.WantedPosition + ".");

                // Same fallback as in ArriveRoutine. When an inner exception is present, it is
                // logged as the root cause.
                try { npc.Teleport(finalPos, Quaternion.Euler(finalRot)); }
                catch (Exception e)
                {
                    Exception root = e.InnerException ?? e;
                    Plugin.Log?.LogWarning($"[Heralds] '{herald.Name}' could not be lifted: {root.GetType().Name}: {root.Message} - placing by hand instead.");
                    npc.transform.position = finalPos;
                    npc.transform.rotation = Quaternion.Euler(finalRot);
                }
                // Re-anchors and re-homes after each lift, so both the stasis hold and the AI work
                // from the mark again.
                ConfluxStasis.ReAnchor(npc);
                MakeThisHome(herald, npc);
            }

            if (lifts > 0)
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' needed {lifts} extra lift(s) to stay on its mark, and ended at {npc.transform.position}.");
        }

        /// <summary>
        /// Maps a UID to the idle pose PlayIdlePose started, so ReleasePose can hand that same pose
        /// to NpcPoseRelease. Entries stay until released, even if the cast failed or the herald
        /// was removed.
        /// </summary>
        private static readonly Dictionary<string, Character.SpellCastType> _held =
            new Dictionary<string, Character.SpellCastType>();

        /// <summary>
        /// The entry is dropped before the character lookup, so releasing a herald that no longer
        /// exists just forgets the pose.
        /// </summary>
        public static void ReleasePose(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            if (!_held.TryGetValue(uid, out Character.SpellCastType pose)) return;

            _held.Remove(uid);

            Character npc = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
            if (npc == null) return;

            NpcPoseRelease.Release(npc, pose);
        }

        public static void ReleaseAllPoses()
        {
            // Iterates over a copy of the keys because ReleasePose removes entries, and changing a
            // Dictionary while enumerating it throws.
            foreach (string uid in new List<string>(_held.Keys))
                ReleasePose(uid);
        }

        private static void PlayIdlePose(Herald herald, Character npc)
        {
            if (npc == null || herald == null) return;
            if (herald.IdlePoses == null || herald.IdlePoses.Length == 0) return;

            // Random.Range with int bounds excludes the upper bound, so every index from 0 to
            // Length - 1 can be picked.
            Character.SpellCastType pose = herald.IdlePoses[UnityEngine.Random.Range(0, herald.IdlePoses.Length)];
            if (pose == Character.SpellCastType.NONE) return;

            // Recorded before the cast, so the entry exists even when the cast throws.
            _held[herald.UID] = pose;

            try
            {
                npc.ForceCastSpell(pose, npc.gameObject);
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' holds {pose} while speaking.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' would not hold {pose}: {e.Message}");
            }
        }

        /// <summary>
        /// Casts the pose PoseAttempts times, PoseDelaySeconds apart. Each failure is logged and
        /// the next attempt still runs, while success is logged only for the first attempt.
        /// </summary>
        private static IEnumerator HoldPose(Character npc, Character.SpellCastType pose, string label)
        {
            if (npc == null || pose == Character.SpellCastType.NONE) yield break;

            for (int attempt = 0; attempt < PoseAttempts; attempt++)
            {
                yield return new WaitForSeconds(PoseDelaySeconds);
                if (npc == null) yield break;
                try
                {
                    npc.ForceCastSpell(pose, npc.gameObject);
                    if (attempt == 0) Plugin.Log?.LogMessage($"[Heralds] '{label}' holds the {pose} pose.");
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogMessage($"[Heralds] '{label}' would not hold the pose (attempt {attempt + 1}): {e.Message}");
                }
            }
        }

        /// <summary>
        /// Plays despawn effects once per herald, at the plain character if present and otherwise
        /// at the armed one. It then removes both UIDs, and Remove skips a UID with no character.
        /// </summary>
        public static void DismissAllWithVFX()
        {
            if (!CoopGate.HasHostAuthority()) return;

            foreach (Herald h in Heralds)
            {
                Character npc = CharacterManager.Instance != null
                    ? CharacterManager.Instance.GetCharacter(h.UID)
                    : null;

                if (npc == null && CharacterManager.Instance != null)
                    npc = CharacterManager.Instance.GetCharacter(ArmedUID(h));

                if (npc != null)
                {
                    PlayVFXAt(h, h.DespawnVFX, npc.transform.position);
                    PlaySFXAt(h.DespawnSFX, npc.transform.position);
                }

                Remove(h.UID);
                Remove(ArmedUID(h));
            }

            Plugin.Log?.LogMessage("[Heralds] The four have gone.");
        }

        /// <summary>
        /// The same removal of both UIDs per herald, without any effects.
        /// </summary>
        public static void DismissAllImmediately()
        {
            if (!CoopGate.HasHostAuthority()) return;

            foreach (Herald h in Heralds)
            {
                Remove(h.UID);
                Remove(ArmedUID(h));
            }
        }

        /// <summary>
        /// Remove looks the UID up again after the delay, so a herald already gone by then is
        /// skipped.
        /// </summary>
        private static IEnumerator RemoveAfter(string uid, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Remove(uid);
        }

        private static void Remove(string uid)
        {
            Character npc = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetCharacter(uid)
                : null;

            if (npc == null) return;

            CustomCharacters.DestroyCharacterRPC(npc);
            Plugin.Log?.LogMessage($"[Heralds] '{uid}' removed.");
        }

        /// <summary>
        /// Null arrays and empty names are skipped. Each effect gets the herald's tint for that
        /// name, if there is one.
        /// </summary>
        private static void PlayVFXAt(Herald herald, string[] names, Vector3 position)
        {
            if (names == null) return;
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                CoopVFX.PlayAt(name, position, TintFor(herald, name), 6f);
            }
        }

        /// <summary>
        /// Returns null, meaning untinted, when no usable entry matches. The entry
        /// ("VFXForceBubble", hex, 0.65) yields that colour with alpha 0.65 for "vfxforcebubble"
        /// too. An opacity of 1.4 would clamp to 1.
        /// </summary>
        private static Color? TintFor(Herald herald, string vfxName)
        {
            if (herald == null || herald.VFXTints == null) return null;
            foreach (VFXTint t in herald.VFXTints)
            {
                if (t == null || string.IsNullOrEmpty(t.Hex))           continue;
                if (!string.Equals(t.VFXName, vfxName, StringComparison.OrdinalIgnoreCase)) continue;

                Color c = ItemVisualCleanup.Hex(t.Hex);
                c.a = Mathf.Clamp01(t.Opacity);
                return c;
            }
            return null;
        }

        /// <summary>
        /// Summon's aura routine. Unlike AttachLastingAura, it checks npc only after the delay, not
        /// before.
        /// </summary>
        private static IEnumerator AttachAuraWhenReady(Herald herald, Character npc)
        {
            if (herald.AuraVFX == null || herald.AuraVFX.Length == 0) yield break;

            yield return new WaitForSeconds(AuraDelaySeconds);
            if (npc == null) yield break;

            foreach (string vfx in herald.AuraVFX)
            {
                if (string.IsNullOrEmpty(vfx)) continue;
                CoopVFX.AttachEndlessTo(vfx, npc, herald.AuraScale, herald.AuraHeight,
                                        TintFor(herald, vfx));
            }
        }

        /// <summary>
        /// Summon's loadout: skills and PermanentStatuses only, with no stat change, no added
        /// vigour status and no suppression. It adds fresh components instead of reusing existing
        /// ones, and it skips the combat component when Build returns no skills.
        /// </summary>
        private static IEnumerator AttachLoadoutWhenReady(Herald herald, Character npc)
        {
            bool hasSkills   = (herald.SkillIDs             != null && herald.SkillIDs.Length             != 0)
                            || (herald.SkillNames           != null && herald.SkillNames.Length           != 0);
            bool hasStatuses = (herald.PermanentStatuses != null && herald.PermanentStatuses.Length != 0);
            if (!hasSkills && !hasStatuses) yield break;

            // Host authority is checked again here, before any component is added.
            if (!CoopGate.HasHostAuthority()) yield break;

            yield return new WaitForSeconds(AuraDelaySeconds);
            if (npc == null) yield break;

            if (hasSkills)
            {
                List<int> skills = BaseGameSkills.Build(herald.SkillIDs, herald.SkillNames);

                if (skills.Count > 0)
                {
                    WanderingNpcCombat combat = npc.gameObject.AddComponent<WanderingNpcCombat>();
                    combat.Owner    = npc;
                    combat.SkillIDs = skills;
                    Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}': taught {skills.Count} skill(s).");
                }
            }

            if (hasStatuses)
            {
                WanderingNpcStatus status = npc.gameObject.AddComponent<WanderingNpcStatus>();
                status.Owner             = npc;
                status.StatusIdentifiers = new List<string>(herald.PermanentStatuses);
                Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}': permanent boon(s) "
                                       + string.Join(", ", herald.PermanentStatuses) + ".");
            }
        }

        /// <summary>
        /// Same skipping rules as PlayVFXAt, but sounds take no tint.
        /// </summary>
        private static void PlaySFXAt(string[] names, Vector3 position)
        {
            if (names == null) return;
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                CoopVFX.PlaySoundAt(name, position);
            }
        }

        /// <summary>
        /// Runs arrival through placement and effects before dialogue starts, while the hold watch
        /// continues on its own.
        /// </summary>
        private static IEnumerator RiseThenSpeak(Herald herald, Character npc, Character player,
                                                 Vector3 finalPos, Vector3 finalRot)
        {
            yield return ArriveRoutine(herald, npc, finalPos, finalRot);
            yield return OpenDialogueWhenReady(herald, npc, player);
        }

        /// <summary>
        /// Polls every frame for up to DialogueTimeoutSeconds of real time, so a paused or slowed
        /// game clock does not stretch the timeout. On finding a DialogueStarter with a controller,
        /// it picks an idle pose, forces the dialogue, arms the dismiss watcher and stops.
        /// </summary>
        private static IEnumerator OpenDialogueWhenReady(Herald herald, Character npc, Character player)
        {
            yield return new WaitForSeconds(DialogueDelaySeconds);

            float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < DialogueTimeoutSeconds)
            {
                if (npc == null || player == null) yield break;

                DialogueStarter starter = npc.GetComponentInChildren<DialogueStarter>(true);
                if (starter != null && starter.DialogueController != null)
                {
                    DialogueTreeController controller = starter.DialogueController;

                    PlayIdlePose(herald, npc);

                    // The callback dismisses the herald. DismissWhenDialogueEnds may call Dismiss
                    // as well, and Dismiss returns early once the character is gone.
                    QuestDirector.Run(NpcDialogue.ForceDialogue(npc, player, _ => Dismiss(herald)));

                    Plugin.Log?.LogMessage($"[Heralds] '{herald.Name}' is speaking to {player.Name}.");

                    QuestDirector.Run(DismissWhenDialogueEnds(herald, controller));
                    yield break;
                }

                yield return null;
            }

            Plugin.Log?.LogWarning($"[Heralds] '{herald.Name}' never got a dialogue - the player will have to talk to them manually.");
        }

        /// <summary>
        /// Waits on the first local character rather than the summoning player, then dismisses the
        /// herald.
        /// </summary>
        private static IEnumerator DismissWhenDialogueEnds(Herald herald, GraphOwner controller)
        {
            Character local = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter()
                : null;

            yield return NpcDialogue.WaitWhileTalking(local, controller);
            Dismiss(herald);
        }
    }
}
