/*
 * Boots the mod. Awake binds settings and attaches the mod's long-lived components to the plugin
 * object. OnPackLoaded runs when SideLoader reports its packs loaded, and sets up skills,
 * trainers, NPCs, quests and item visuals from the pack content. Each startup step in Awake runs
 * inside Step, so one failing component does not stop the rest. The static Log set in Awake is the
 * logger other classes write through. SLPackName is fixed once, when the class is first touched,
 * and names the pack used for asset bundle visuals.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Loading fails without SideLoader, which supplies the SL.OnPacksLoaded event used in Awake.
    /// The second dependency is declared with a minimum version.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.ehaugw.customgrip", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string GUID = "Elatt.Champions";
        public const string NAME = "Champions of Elat";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Assigned at the start of Awake. Callers shown here use Log?., so a log call made before
        /// that is skipped instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;

        public static ConfigEntry<bool> ExampleConfig;
        /// <summary>
        /// Read only once, in OnPackLoaded, when the blade's particles are copied. A later change
        /// does not alter visuals already set up.
        /// </summary>
        public static ConfigEntry<string> ExaltedBladeVfxFilter;
        public static ConfigEntry<bool> ProfileModWork;

        /// <summary>
        /// Static field initializers run in textual order, so SLPackName is computed before
        /// ModFolderName copies it. If ModFolderName were moved above this line, it would copy
        /// null.
        /// </summary>
        public static readonly string SLPackName = ResolveSLPackName();
        public static string ModFolderName = SLPackName;
        /// <summary>
        /// Name of the folder that holds the plugin DLL. Awake compares it with SLPackName to
        /// report which source set the pack name.
        /// </summary>
        public static readonly string PluginFolderName = Directory.GetParent(typeof(Plugin).Assembly.Location).Name;

        // The pack name is pinned by SideLoader\manifest.txt when present, else the plugin folder name is used.
        private static string ResolveSLPackName()
        {
            string folderName = Directory.GetParent(typeof(Plugin).Assembly.Location).Name;
            try
            {
                // Resolves to <folder holding the DLL>/SideLoader/manifest.txt.
                string manifestPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Path.Combine("SideLoader", "manifest.txt"));
                if (File.Exists(manifestPath))
                {
                    // Trim removes surrounding whitespace and a trailing newline. An empty or
                    // all-whitespace file falls through to the folder name.
                    string pinned = File.ReadAllText(manifestPath).Trim();
                    if (!string.IsNullOrEmpty(pinned))
                    {
                        return pinned;
                    }
                }
            }
            catch
            {
            }
            // Also reached when reading the manifest throws, because the exception is swallowed
            // above.
            return folderName;
        }

        internal void Awake()
        {
            // Set before anything else, because Step and every later log line go through Log.
            Log = Logger;
            Log.LogMessage("Hello world from Champions of Elat 1.0.0!");
            Log.LogMessage("[SLPack] folder='" + PluginFolderName + "' -> pack name '" + SLPackName + "'"
                + (SLPackName == PluginFolderName
                    ? " (no SideLoader\\manifest.txt - falling back to the folder name)"
                    : " (pinned by SideLoader\\manifest.txt)"));

            // Only subscribes here. When the event fires, OnPackLoaded reads
            // ExaltedBladeVfxFilter.Value, which is bound a few lines below.
            SL.OnPacksLoaded += OnPackLoaded;

            ExampleConfig = Config.Bind<bool>("ExampleCategory", "ExampleSetting", false, "This is an example setting.");
            ExaltedBladeVfxFilter = Config.Bind<string>("ExaltedBlade", "VfxChildFilter", "FireParticlesEmber",
                "Substring (case-insensitive) of the Meteoric Sword particle system(s) to keep on The Exalted Blade. 'FireParticlesEmber' = just the floating orbs (default). Empty = all parts (orbs + the on-blade light bursts, 'FireParticlesLargeCore'). Any non-matching particle system is silenced.");
            ProfileModWork = Config.Bind<bool>("Performance", "ProfileModWork", false,
                "Log a breakdown every 20 seconds of how much frame time this mod's periodic work is using, per subsystem. For diagnosing stutter - read the 'worst' column, not the average. Off for normal play.");
            // SettingChanged fires only on a change, so the line after the handler also copies the
            // saved value once at startup.
            ProfileModWork.SettingChanged += (sender, args) =>
            {
                Perf.Enabled = ProfileModWork.Value;
            };
            Perf.Enabled = ProfileModWork.Value;

            // Each step is isolated: if one throws, the error is logged and the following steps
            // still run. A component missing in a session therefore points to a logged startup
            // failure. Components are added to the plugin's own GameObject and share its lifetime.
            Step("Harmony patches", () => new Harmony(GUID).PatchAll());
            Step("VFXTester", () => gameObject.AddComponent<Paladin.VFXTester>());
            Step("TrainerDebug", () => gameObject.AddComponent<TrainerDebug>());
            Step("WatcherEyesTalisman", () => gameObject.AddComponent<WatcherEyesTalisman>());
            // These two steps hand the plugin object and its config file to static setup calls
            // instead of adding a component directly.
            Step("QuestDirector", () => Quests.QuestDirector.Ensure(gameObject));
            Step("QuestDevSettings", () => Quests.QuestDevSettings.Init(Config));
            Step("NpcSpawner", () => gameObject.AddComponent<NPCs.NpcSpawner>());
            Step("EnemyTemplateHarvester", () => gameObject.AddComponent<NPCs.EnemyTemplateHarvester>());
            Step("AmbushPrefetch", () => gameObject.AddComponent<NPCs.AmbushPrefetch>());
            Step("LurkerWatcher", () => gameObject.AddComponent<NPCs.LurkerWatcher>());
            Step("AmbushJoinRelay", () => gameObject.AddComponent<NPCs.AmbushJoinRelay>());
            Step("ConfluxConfrontationWatcher", () => gameObject.AddComponent<Quests.ConfluxConfrontationWatcher>());
            Step("ConfluxBattleWatcher", () => gameObject.AddComponent<Quests.ConfluxBattleWatcher>());
            Step("ConfluxAftermathWatcher", () => gameObject.AddComponent<Quests.ConfluxAftermathWatcher>());
            Step("ConfluxStasisTicker", () => gameObject.AddComponent<Quests.ConfluxStasisTicker>());
            Step("SacrificeSceneWatcher", () => gameObject.AddComponent<Quests.SacrificeSceneWatcher>());
            Step("NpcHealthBarSuppressor", () => gameObject.AddComponent<NPCs.NpcHealthBarSuppressor>());
            Step("RelicRestorationWatcher", () => gameObject.AddComponent<Quests.RelicRestorationWatcher>());
            Step("QuestJournalReconciler", () => gameObject.AddComponent<Quests.QuestJournalReconciler>());
            Step("RelicHeraldPreloader", () => gameObject.AddComponent<NPCs.RelicHeraldPreloader>());
            Step("NpcEquipmentPreloader", () => gameObject.AddComponent<NPCs.NpcEquipmentPreloader>());
            Step("SkillVFXPreloader", () => gameObject.AddComponent<Paladin.SkillVFXPreloader>());
            Step("NpcBuildQueue", () => gameObject.AddComponent<NPCs.NpcBuildQueue>());
            Step("NpcCoopJoinGuard", () => gameObject.AddComponent<NPCs.NpcCoopJoinGuard>());
            Step("LastBoonWatch", () => gameObject.AddComponent<Cleric.LastBoonWatch>());
            Step("ShieldTicker", () => gameObject.AddComponent<Cleric.ShieldTicker>());
            Step("AmbientVFX", () => gameObject.AddComponent<NPCs.AmbientVFX>());
            Step("ManaPassiveRegen", () => gameObject.AddComponent<Cleric.ManaPassiveRegen>());
            Step("SpiritualWeaponPreloader", () => gameObject.AddComponent<Cleric.SpiritualWeaponPreloader>());
            Step("WeaponChargeDriver", () => gameObject.AddComponent<Weapons.WeaponChargeDriver>());
            Step("GraftedVisuals", () => gameObject.AddComponent<GraftedVisuals>());
            Step("RigidVisualScaler", () => gameObject.AddComponent<RigidVisualScaler>());
            Step("ItemMaterialGuard", () => gameObject.AddComponent<ItemMaterialGuard>());
            Step("GraftLiveEditor", () => gameObject.AddComponent<GraftLiveEditor>());
            Step("TextureHotReload", () => gameObject.AddComponent<TextureHotReload>());
            Step("SharedGuidanceDriver", () => gameObject.AddComponent<Cleric.SharedGuidanceDriver>());
            Step("GuideOfWindsAuraWatcher", () => gameObject.AddComponent<Cleric.GuideOfWindsAuraWatcher>());
        }

        // Runs one startup step; a failure is logged and the rest of the mod keeps loading.
        private void Step(string label, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // ex?.ToString() writes the full exception with its stack trace, and the label
                // identifies the failing step in the log.
                Log.LogError("[Startup] '" + label + "' failed to initialise - the rest of the mod is still loading without it. " + ex?.ToString());
            }
        }

        /// <summary>
        /// Unlike in Awake, these calls are not wrapped in Step. An exception from any of them
        /// skips every call after it in this method, including the item visuals, skill icons and
        /// the compatibility watcher at the end.
        /// </summary>
        private void OnPackLoaded()
        {
            CoopVFX.Setup();

            // Paladin skills and passives are initialised first, then the Cleric ones. Both groups
            // come before the trainers, NPCs and quests further down.
            Paladin.ProtectionFromEvilAndGoodPassive.Init();
            Paladin.WrathfulSmitePassive.Init();
            Paladin.SearingSmitePassive.Init();
            Paladin.SanctifiedHandsPassive.Init();
            Paladin.AuraOfProtectionPassive.Init();
            Paladin.DivineSmiteSkill.Init();
            Paladin.VowOfEmnitySkill.Init();
            Paladin.SacredWeaponSkill.Init();
            Paladin.DivineSenseSkill.Init();
            Paladin.LayOnHandsSkill.Init();
            Paladin.RitesOfAscensionSkill.Init();
            Paladin.AscendantsMarkPassive.Init();
            Paladin.VFXTesterSkills.Init();

            Cleric.ManaPassiveEffects.Init();
            Cleric.BlessedConduitPassive.Init();
            Cleric.AuraOfVitalityPassive.Init();
            Cleric.DivineMomentumPassive.Init();
            Cleric.ShieldOfFaithSkill.Init();
            Cleric.ShieldVariants.MakeAll();
            Cleric.PreserveLifeSkill.Init();
            Cleric.RevitalizeSkill.Init();
            Cleric.SharedGuidanceStatusEffect.MakeBuff();
            Cleric.BlessedSkill.Init();
            Cleric.SpiritualWeaponSkills.Init();
            Cleric.SpiritualWeaponSkill.Init();
            Cleric.SpiritualWeaponManager.Init();
            Cleric.SpiritGuardiansSkill.Init();
            Cleric.SanctuarySkill.Init();

            Paladin.PaladinTrainer.Init();
            Cleric.ClericTrainer.Init();

            NPCs.LeftPriestNpc.Init();
            NPCs.RightPriestNpc.Init();
            Quests.RelicHunterQuest.Init();
            NPCs.WorldItemSpawner.Init();
            NPCs.LurkerEncounters.Init();
            Quests.ConfluxAftermath.Init();
            Quests.RelicRestoration.Init();
            NPCs.RelicHeralds.Init();
            Quests.RitualDirector.Hook();
            Quests.ConfluxConfrontation.Init();
            Quests.ConfluxBattle.Init();
            Quests.RitualPerformer.Init();
            Quests.ConfluxStasisStatusEffect.Make();
            Quests.RelicRestorationReactions.Hook();
            NPCs.MerchantNpc.Init();
            NPCs.CandleKnightNpc.Init();
            NPCs.WanderingPaladinNpc.Init();
            NPCs.WanderingClericNpc.Init();

            // RemoveParticles on the blade runs before CopyParticles onto it. The copy keeps only
            // systems whose names contain ExaltedBladeVfxFilter.Value as it stands at this moment.
            ItemVisualCleanup.RemoveParticles(Weapons.WeaponCharges.ExaltedBladeID);
            ItemVisualCleanup.CopyParticles(2000265, Weapons.WeaponCharges.ExaltedBladeID, ExaltedBladeVfxFilter.Value, null, null, null);
            ItemVisualCleanup.RemoveParticles(-1965);
            // The other copies use the fixed filter "FireParticlesEmber" instead of the setting.
            // Three of the four also pass ItemVisualCleanup.WhiteBlue as the fourth argument.
            ItemVisualCleanup.CopyParticles(2120125, Weapons.WeaponCharges.MightyGavelID, "FireParticlesEmber", ItemVisualCleanup.WhiteBlue, null, null);
            ItemVisualCleanup.CopyParticles(2020115, Weapons.WeaponCharges.DevoteesMaceID, "FireParticlesEmber", null, null, null);
            ItemVisualCleanup.CopyParticles(2130265, Weapons.WeaponCharges.LightlanceID, "FireParticlesEmber", ItemVisualCleanup.WhiteBlue, null, null);
            ItemVisualCleanup.CopyParticles(2150095, Weapons.WeaponCharges.LightreaverHalberdID, "FireParticlesEmber", ItemVisualCleanup.WhiteBlue, null, null);
            ItemVisualCleanup.StripPhysics(-1950);
            SpectralGlowRecolour.ApplyAll();

            // Ten calls, each pairing an item ID with a recipe identifier string. By their
            // strings, five are weapons and five are Resplendent pieces.
            RecipeLinkFix.VerifyAndLink(-1952, "elatt.recipe.exaltedblade");
            RecipeLinkFix.VerifyAndLink(-1945, "elatt.recipe.devoteesmace");
            RecipeLinkFix.VerifyAndLink(-1944, "elatt.recipe.lightreaverhalberd");
            RecipeLinkFix.VerifyAndLink(-1943, "elatt.recipe.elattslightlance");
            RecipeLinkFix.VerifyAndLink(-1942, "elatt.recipe.mightygavel");
            RecipeLinkFix.VerifyAndLink(-1806, "elatt.recipe.resplendenthelm");
            RecipeLinkFix.VerifyAndLink(-1807, "elatt.recipe.resplendentarmor");
            RecipeLinkFix.VerifyAndLink(-1808, "elatt.recipe.resplendentboots");
            RecipeLinkFix.VerifyAndLink(-1809, "elatt.recipe.resplendentshield");
            RecipeLinkFix.VerifyAndLink(-1810, "elatt.recipe.resplendentsword");

            // The WeaponCharges ID constants are already used above, but Init itself runs only
            // after the particle and recipe work.
            Weapons.WeaponCharges.Init();

            // The first ID repeats across calls (-1917 three times, -1803 twice), so one item can
            // have several registrations.
            GraftedVisuals.Register(-1908, -1957, "Oathbound Hood and Bevor", EquipmentSlot.EquipmentSlotIDs.Helmet, "-1957_Oathbound Hood",
                new Vector3(0f, 0.02f, 0f), new Vector3(-5f, 0f, 0f), 1f, null);
            GraftedVisuals.Register(-1920, -1919, "Resplendent Bevor", EquipmentSlot.EquipmentSlotIDs.Helmet, "-1919_Resplendent Hood",
                new Vector3(0f, 0.02f, 0f), new Vector3(-5f, 0f, 0f), 1f, null);
            GraftedVisuals.Register(-1925, -1926, "Blue Sand Bevor", EquipmentSlot.EquipmentSlotIDs.Helmet, "-1926_Blue Sand Hood",
                new Vector3(0f, 0.02f, 0f), new Vector3(-5f, 0f, 0f), 1f, null);
            GraftedVisuals.Register(-1917, -1948, "Resplendent Helm", EquipmentSlot.EquipmentSlotIDs.Helmet, "-1948_Resplendent Helm 2",
                Vector3.zero, Vector3.zero, 1.05f, null);
            GraftedVisuals.Register(-1917, -1920, "Resplendent Helm", EquipmentSlot.EquipmentSlotIDs.Helmet, "-1920_Resplendent Bevor",
                new Vector3(0.015f, 0.03f, 0.024f), new Vector3(-10.1f, 0f, 0f), 1.18f, new Vector3(0.08f, 1.63f, 0.02f));
            GraftedVisuals.Register(-1917, -1805, "Resplendent Helm", EquipmentSlot.EquipmentSlotIDs.Helmet, "-1805_Resplendent Bevor 2",
                Vector3.zero, Vector3.zero, 1f, null);
            GraftedVisuals.Register(-1916, -1800, "Resplendent Blue Sand Armor", EquipmentSlot.EquipmentSlotIDs.Chest, "-1800_Resplendent Armor 2",
                Vector3.zero, Vector3.zero, 1f, null);
            GraftedVisuals.Register(-1803, -1800, "Resplendent Armor (Cape)", EquipmentSlot.EquipmentSlotIDs.Chest, "-1800_Resplendent Armor 2",
                Vector3.zero, Vector3.zero, 1f, null);
            GraftedVisuals.Register(-1803, -1804, "Resplendent Armor (Cape)", EquipmentSlot.EquipmentSlotIDs.Chest, "-1804_Resplendent Cape",
                Vector3.zero, Vector3.zero, 1f, null);
            GraftedVisuals.Register(-1921, -1802, "Resplendent Shield", EquipmentSlot.EquipmentSlotIDs.LeftHand, "-1802_Resplendent Shield 2",
                new Vector3(0f, 0.05f, 0.042f), Vector3.zero, 0.75f, null);
            GraftedVisuals.Register(-1923, -1927, "Blue Sand Shield", EquipmentSlot.EquipmentSlotIDs.LeftHand, "-1927_Blue Sand Shield 2",
                new Vector3(0f, 0.05f, 0.042f), Vector3.zero, 0.75f, null);
            // Placed after every Register call above, so all eleven registrations exist when it
            // runs.
            GraftedVisuals.BuildTemplates();
            // Watches the -1917/-1920 pair, the one registered above with non-default values and a
            // final vector argument.
            GraftLiveEditor.Watch(-1917, -1920);

            ItemMaterialGuard.Register(-1800, EquipmentSlot.EquipmentSlotIDs.Chest, "Resplendent Armor 2");
            // The two registrations use different KeyCode values, Slash and F8.
            TextureHotReload.Register(-1916, "-1916_Resplendent Blue Sand Armor", "mat_cha_blueSandArmor", KeyCode.Slash, "Resplendent Blue Sand Armor");
            TextureHotReload.Register(-1800, "-1800_Resplendent Armor 2", "mat_cha_virginarmor", KeyCode.F8, "Resplendent Armor 2");
            ItemMaterialGuard.DumpFullShaderProperties(-1916, -1800);

            ItemVisualTransform.Apply(-1917, "Resplendent Helm", 0.95f, Vector3.zero, default(Vector3), EquipmentSlot.EquipmentSlotIDs.Helmet, null);
            ItemVisualTransform.Apply(-1921, "Resplendent Shield", 0.85f, default(Vector3), default(Vector3), EquipmentSlot.EquipmentSlotIDs.LeftHand, null);
            ItemVisualTransform.Apply(-1922, "Resplendent Sword", 1.075f, default(Vector3), default(Vector3), EquipmentSlot.EquipmentSlotIDs.RightHand, null);
            ItemVisualTransform.Apply(-1923, "Blue Sand Shield", 0.85f, default(Vector3), default(Vector3), EquipmentSlot.EquipmentSlotIDs.LeftHand, null);
            ItemVisualTransform.Apply(-1924, "Blue Sand Sword", 1.075f, default(Vector3), default(Vector3), EquipmentSlot.EquipmentSlotIDs.RightHand, null);

            GhostMaterial.ApplyTo(new int[] { -1900, -1901, -1902, -1903, -1904, -1905, -1906, -1907 });
            // Passes SLPackName, so the pack name, whether pinned by the manifest or taken from
            // the folder, decides where this asset bundle visual is looked up.
            ItemVisualReapply.ForceApplyAssetBundleVisual(-1953, SLPackName, "thermalspear", "ThermalSpear");

            // Runs after every skill Init call above, so each skill ID it uses has already been
            // set up.
            ApplyAllSkillIcons();
            NPCs.ImmaculateWards.Init();
            LanternSkillCompatibility.Init();
            // Goes through Step, so a failure here is only logged. Every time this handler runs,
            // it adds another watcher component.
            Step("EnchantmentCompatibility", () => gameObject.AddComponent<EnchantmentCompatibilityWatcher>());
        }

        /// <summary>
        /// Pairs each skill ID with an icon name: twelve Paladin entries, then ten Cleric ones.
        /// </summary>
        private static void ApplyAllSkillIcons()
        {
            CustomSkillIcon.Apply(Paladin.ProtectionFromEvilAndGoodPassive.ProtectionFromEvilAndGoodID, "-1991_Protection From Evil and Good");
            CustomSkillIcon.Apply(Paladin.WrathfulSmitePassive.WrathfulSmiteID, "-1998_Wrathful Smite");
            CustomSkillIcon.Apply(Paladin.SearingSmitePassive.SearingSmiteID, "-1997_Searing Smite");
            CustomSkillIcon.Apply(Paladin.AuraOfProtectionPassive.AuraOfProtectionID, "-1993_Aura of Protection");
            CustomSkillIcon.Apply(Paladin.DivineSmiteSkill.DivineSmiteID, "-1999_Divine Smite");
            CustomSkillIcon.Apply(Paladin.VowOfEmnitySkill.VowOfEmnityID, "-1996_Vow of Emnity");
            CustomSkillIcon.Apply(Paladin.SacredWeaponSkill.SacredWeaponID, "-1995_Sacred Weapon");
            CustomSkillIcon.Apply(Paladin.DivineSenseSkill.DivineSenseID, "-1994_Divine Sense");
            CustomSkillIcon.Apply(Paladin.LayOnHandsSkill.LayOnHandsID, "-1992_Lay on Hands");
            CustomSkillIcon.Apply(Paladin.SanctifiedHandsPassive.SanctifiedHandsID, "-1913_Sanctified Hands");
            CustomSkillIcon.Apply(Paladin.RitesOfAscensionSkill.RitesOfAscensionID, "-1910_Rites of Ascension");
            CustomSkillIcon.Apply(Paladin.AscendantsMarkPassive.AscendantsMarkID, "-1911_Ascendants Mark");
            CustomSkillIcon.Apply(Cleric.ShieldOfFaithSkill.ShieldOfFaithID, "-1990_Shield of Faith");
            CustomSkillIcon.Apply(Cleric.PreserveLifeSkill.PreserveLifeID, "-1989_Preserve Life");
            CustomSkillIcon.Apply(Cleric.RevitalizeSkill.RevitalizeID, "-1988_Revitalize");
            CustomSkillIcon.Apply(Cleric.BlessedSkill.BlessedID, "-1987_Bless");
            CustomSkillIcon.Apply(Cleric.SpiritualWeaponSkill.SpiritualWeaponID, "-1986_Spiritual Weapon");
            CustomSkillIcon.Apply(Cleric.SpiritGuardiansSkill.SpiritGuardiansID, "-1985_Spirit Guardians");
            CustomSkillIcon.Apply(Cleric.BlessedConduitPassive.ID, "-1984_Blessed Conduit");
            CustomSkillIcon.Apply(Cleric.AuraOfVitalityPassive.ID, "-1983_Aura of Vitality");
            CustomSkillIcon.Apply(Cleric.DivineMomentumPassive.ID, "-1982_Divine Momentum");
            CustomSkillIcon.Apply(Cleric.SanctuarySkill.SanctuaryID, "-1981_Sanctuary");
        }

        /// <summary>
        /// Unity calls this once per frame on the plugin object, so Perf.Tick runs every frame
        /// whatever ProfileModWork is set to. Perf decides what to do with Perf.Enabled.
        /// </summary>
        internal void Update()
        {
            Perf.Tick();
        }

        [HarmonyPatch(typeof(ResourcesPrefabManager), "Load")]
        public class ResourcesPrefabManager_Load
        {
            private static void Postfix()
            {
            }
        }
    }
}
