// Stand-in for the game's own assembly (the base game's content the plug-in names: items, skills, statuses, effects, enchantment recipes, and the creatures, effect props and soul spot its scenes hold) so the plug-in can run here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Slot = EquipmentSlot.EquipmentSlotIDs;
using WType = Weapon.WeaponType;

public partial class ResourcesPrefabManager
{
    // One of the game's items: its kind, where it is worn, its weapon class, its name (where the
    // plug-in's text gives one), its stack size and the particle emitters its visual holds
    // (several share one fire child, as the Meteoric Sword's do).
    private sealed class GameItem
    {
        internal int ID;
        internal Type Kind;
        internal Slot Slot;
        internal WType Type;
        internal string Name;
        internal int Stack = 1;
        internal string[] Emitters;
    }

    private static GameItem Worn(int id, Type kind, Slot slot, string name = null, WType type = WType.Sword_1H, params string[] emitters)
    {
        return new GameItem { ID = id, Kind = kind, Slot = slot, Type = type, Name = name, Emitters = emitters };
    }

    private static GameItem Plain(int id, string name, int stack = 1, Type kind = null)
    {
        return new GameItem { ID = id, Kind = kind ?? typeof(Item), Name = name, Stack = stack };
    }

    private static readonly string[] Ember = { "FireParticlesEmber" };
    private const int StackSize = 99;
    // What each of the game's weapons strikes for (the pack's weapons cloned from them inherit it).
    private const float WeaponBaseDamage = 20f;
    private const float WeaponBaseImpact = 10f;

    private static readonly GameItem[] GAME_ITEMS =
    {
        // Weapons and shields: the sources of the plug-in's clones and particle copies, the
        // catalyst swords of the rite, and what the NPCs carry.
        Worn(2000010, typeof(Weapon), Slot.RightHand),
        Worn(2000140, typeof(Weapon), Slot.RightHand),
        Worn(2000150, typeof(Weapon), Slot.RightHand),
        Worn(2000151, typeof(Weapon), Slot.RightHand),
        Worn(2000265, typeof(Weapon), Slot.RightHand, "Meteoric Sword", WType.Sword_1H, "FireParticlesEmber", "FireParticlesLargeCore"),
        Worn(2020010, typeof(Weapon), Slot.RightHand, null, WType.Mace_1H),
        Worn(2020115, typeof(Weapon), Slot.RightHand, null, WType.Mace_1H, Ember),
        Worn(2020330, typeof(Weapon), Slot.RightHand, null, WType.Mace_1H, "Particles"),
        Worn(2120125, typeof(Weapon), Slot.RightHand, null, WType.Mace_2H, Ember),
        Worn(2130021, typeof(Weapon), Slot.RightHand, null, WType.Spear_2H, "Particles"),
        Worn(2130265, typeof(Weapon), Slot.RightHand, null, WType.Spear_2H, Ember),
        Worn(2140060, typeof(Weapon), Slot.RightHand, null, WType.Halberd_2H, "Particles"),
        Worn(2150095, typeof(Weapon), Slot.RightHand, null, WType.Halberd_2H, Ember),
        Worn(2300050, typeof(Weapon), Slot.LeftHand, null, WType.Shield),
        Worn(5110040, typeof(Equipment), Slot.LeftHand, "Karla's Whistle"),
        // Armour.
        Worn(3000042, typeof(Equipment), Slot.Helmet, "Bombadier's Snub Nose"),
        Worn(3000060, typeof(Equipment), Slot.Chest),
        Worn(3000062, typeof(Equipment), Slot.Foot),
        Worn(3000063, typeof(Equipment), Slot.Helmet),
        Worn(3000070, typeof(Equipment), Slot.Chest, "Mercenary's Tunic"),
        Worn(3200040, typeof(Equipment), Slot.Chest),
        // Backpacks and lanterns.
        Worn(5300041, typeof(Bag), Slot.Back, "Heavy Pack"),
        Worn(5380003, typeof(Bag), Slot.Back, "Explorer pack"),
        Plain(5100020, "Lantern", 1, typeof(FueledContainer)),
        Plain(5100500, "Andra's Lantern", 1, typeof(FueledContainer)),
        // The merchant's goods.
        Plain(2150000, "Thorned Pelt"),
        Plain(4300010, "Pemmican", StackSize),
        Plain(4300060, "Roasted Meat", StackSize),
        Plain(4300290, "Tequila Blossom", StackSize),
        Plain(4300310, "Tequila Sweet", StackSize),
        Plain(5000224, "Decay Trap", StackSize),
        Plain(5000302, "Cureroot", StackSize),
        Plain(5010200, "Torch"),
        Plain(5110105, "Humities Earring"),
        Plain(6000130, "Piraye's Shoes"),
        Plain(6300030, "Mercenary Bullet", StackSize),
    };

    // The game's skills the plug-in teaches, copies or checks for, by ID, kind and name (those it
    // knows by name alone carry IDs of their own here). The weapon skills Spiritual Weapon copies
    // strike with the held weapon's damage and have a cooldown.
    private static readonly (int ID, Type Kind, string Name)[] GAME_SKILLS =
    {
        (8100290, typeof(AttackSkill), "Puncture"),
        (8100300, typeof(AttackSkill), "Execution"),
        (8100310, typeof(AttackSkill), "Juggernaut"),
        (8100320, typeof(AttackSkill), "Moon Swipe"),
        (8100370, typeof(AttackSkill), "Feral Strikes"),
        (8100520, typeof(AttackSkill), "Moment of Truth"),
        (8100561, typeof(AttackSkill), "Splitter"),
        (8100270, typeof(CounterAbsorbSkill), "Mace Infusion"),
        (8100330, typeof(CounterAbsorbSkill), "Shield Infusion"),
        (8100020, typeof(Skill), null),
        (8100190, typeof(Skill), null),
        (8100250, typeof(Skill), null),
        (8100251, typeof(Skill), null),
        (8100252, typeof(Skill), null),
        (8100350, typeof(Skill), null),
        (8100400, typeof(Skill), "The Technique"),
        (8100410, typeof(Skill), "Vicious Cycle"),
        (8200100, typeof(Skill), "Infuse Light"),
        (8200110, typeof(Skill), "Rage"),
        (8200120, typeof(Skill), "Discipline"),
        (8200130, typeof(Skill), "Warm"),
        (8200140, typeof(Skill), "Cool"),
        (8200170, typeof(Skill), "Mist"),
        (8200190, typeof(Skill), "Possessed"),
        (8200310, typeof(Skill), null),
        (8205090, typeof(Skill), null),
    };

    private const float WeaponSkillCooldown = 30f;

    // The game's boon skills: a cast puts their boon on the caster.
    private static readonly Dictionary<int, string> BOON_SKILLS = new Dictionary<int, string>
    {
        { 8200110, "Rage" }, { 8200120, "Discipline" }, { 8200130, "Warm" }, { 8200140, "Cool" }, { 8200170, "Mist" }, { 8200190, "Possessed" },
    };

    // The game's infusion counters: a parry that absorbs an element imbues the hand with the preset.
    private static readonly Dictionary<int, (int PresetID, Weapon.WeaponSlot Slot)> INFUSION_SKILLS = new Dictionary<int, (int, Weapon.WeaponSlot)>
    {
        { 8100270, (208, Weapon.WeaponSlot.MainHand) },
        { 8100330, (213, Weapon.WeaponSlot.OffHand) },
    };

    // The game's statuses the plug-in applies, borrows from or looks for, with their preset IDs
    // (0: none) and lifespans (-1: permanent).
    private const float BoonTime = 240f;
    private const float AfflictionTime = 60f;
    private const float DiseaseTime = 600f;

    private static readonly (string Identifier, int PresetID, float Lifespan)[] GAME_STATUSES =
    {
        ("Runic Protection", 1017, BoonTime), ("Runic Protection Amplified", 1018, BoonTime), ("Runic Lantern", 1015, BoonTime),
        ("Runic Lantern Amplified", 1016, BoonTime), ("Runic Heal Amplified", 1014, BoonTime), ("Egoth Runes", 0, -1f),
        ("Rage", 18, BoonTime), ("Discipline", 19, BoonTime), ("Warm", 20, BoonTime), ("Cool", 21, BoonTime), ("Mist", 22, BoonTime),
        ("Bless", 23, BoonTime), ("Possessed", 24, BoonTime),
        ("Rage Amplified", 0, BoonTime), ("Discipline Amplified", 0, BoonTime), ("Warm Amplified", 0, BoonTime), ("Cool Amplified", 0, BoonTime),
        ("Mist Amplified", 0, BoonTime), ("Bless Amplified", 0, BoonTime), ("Possessed Amplified", 0, BoonTime),
        ("Prime", 563, BoonTime), ("Unerring Read", 562, BoonTime), ("Force Bubble", 57, BoonTime), ("Energized", 0, BoonTime),
        ("Elatt's Sanctuary", 0, BoonTime),
        ("Slow Down", 42, AfflictionTime), ("Confusion", 25, AfflictionTime), ("HolyBlaze", 614, AfflictionTime),
        ("Burn", 0, AfflictionTime), ("Hampered", 0, 20f),
        ("Burning", 0, AfflictionTime), ("Chill", 0, AfflictionTime), ("Cripple", 0, AfflictionTime), ("Haunted", 0, AfflictionTime),
        ("Curse", 0, AfflictionTime), ("Doom", 0, AfflictionTime), ("Bleeding", 0, AfflictionTime), ("Bleeding +", 0, AfflictionTime),
        ("Poisoned", 0, AfflictionTime), ("Poisoned +", 0, AfflictionTime), ("Food Poisoned", 0, AfflictionTime),
        ("Food Poisoned +", 0, AfflictionTime), ("Hallowed Marsh Poison Lvl1", 0, AfflictionTime), ("Hallowed Marsh Poison Lvl2", 0, AfflictionTime),
        ("Aetherbomb", 0, AfflictionTime), ("Breathless", 0, AfflictionTime), ("Crippled", 0, AfflictionTime), ("Despirited", 0, AfflictionTime),
        ("Dizzy", 0, AfflictionTime), ("Drawback", 0, AfflictionTime), ("Elemental Vulnerability", 0, AfflictionTime), ("Panic", 0, AfflictionTime),
        ("Sapped", 0, AfflictionTime), ("Status Build up Resistance Down", 0, AfflictionTime), ("Weaken", 0, AfflictionTime),
    };

    // The game's diseases (those Lay on Hands cures), by identifier; each runs out after DiseaseTime.
    private static readonly string[] GAME_DISEASES =
    {
        "Cold", "Indigestion", "Infection", "Ambraine Withdrawal", "Hive Infestation", "Leywilt", "Meeka Fever", "The Hunch",
    };

    // The game's weapon imbues the plug-in hands out or shares from a parry, by preset ID.
    private static readonly (int PresetID, string Name)[] GAME_IMBUES =
    {
        (208, "Greater Ethereal Imbue"),
        (213, "Ethereal Shield Imbue"),
        (216, "Plain Shield Imbue"),
        (219, "Divine Light Imbue"),
    };

    // The enchantment recipes the plug-in opens to its items, by ID and name.
    private static readonly (int ID, string Name)[] GAME_ENCHANTMENTS =
    {
        (5, "Favorable Wind"), (12, "Winter's Cruelty"), (13, "Foggy Memories"), (29, "Spirit of Monsoon"),
        (38, "Isolated Rumination"), (43, "Unsuspected Strength"), (45, "Unwavering Determination"), (47, "War Memento"),
        (48, "Elatt's Sanctity (armour)"), (49, "Elatt's Sanctity (helmet)"), (50, "Elatt's Sanctity (boots)"),
        (65, "Cocoon (armour)"), (66, "Cocoon (helmet)"), (67, "Cocoon (boots)"),
        (71, "Economy (helmet)"), (72, "Economy (boots)"), (73, "Economy (armour)"),
        (74, "Formless Material (armour)"), (75, "Formless Material (helmet)"), (76, "Formless Material (boots)"),
        (88, "Rainbow Hex"), (90, "Redemption"), (91, "Weightless"),
        (93, "Stabilizing Forces (armour)"), (94, "Stabilizing Forces (helmet)"), (96, "Order and Discipline"),
    };

    // The effects creatures carry among their character FX.
    private static readonly Dictionary<string, string[]> CREATURE_FX = new Dictionary<string, string[]>
    {
        { "EliteImmaculate", new[] { "BlockFX" } },
    };

    // The creatures the game's scenes hold (name in the scene; UID where the scene fixes one).
    private static readonly (string Scene, string Name, string UID)[] SCENE_CREATURES =
    {
        ("EmercarDungeonsBosses", "EliteImmaculate", null),
        ("AntiqueField_Dungeon4", "ImmaculateMace", null),
        ("AntiqueField_Dungeon4", "ImmaculateSword", null),
        ("Emercar_Dungeon3", "IlluminatorHorror (1)", null),
        ("Emercar_Dungeon3", "IlluminatorHorror (2)", null),
        ("Emercar_Dungeon3", "IlluminatorHorror (3)", null),
        ("Emercar_Dungeon3", "IlluminatorHorror (4)", null),
        ("Emercar_Dungeon3", "ShellHorror", "NIxgJCDhDE2HlcU1YhW0Ww"),
        ("Emercar_Dungeon3", "ShellHorror (2)", null),
        ("Emercar_Dungeon3", "ShellHorror (3)", null),
    };

    // The effect props the game's scenes hold as placed objects (the plug-in copies them out).
    private static readonly (string Scene, string Name)[] SCENE_PROPS =
    {
        ("EmercarDungeonsBosses", "FX_Smoke_Corruption_A"),
        ("EmercarDungeonsBosses", "FX_Barrier_Wall_A"),
        ("EmercarDungeonsBosses", "FX_Fissure_Corruption_A"),
        ("EmercarDungeonsBosses", "FX_Fissure_Corruption_B"),
        ("EmercarDungeonsBosses", "FX_Fissure_Corruption_C"),
        ("EmercarDungeonsBosses", "FX_Fissure_Corruption_D"),
    };

    // The soul spots the game's scenes hold (Reveal Soul's summon looks for one near its caster).
    private static readonly (string Scene, Vector3 Position)[] SCENE_SOUL_SPOTS =
    {
        ("AntiqueField", new Vector3(10f, 0f, 10f)),
    };

    // The game's loaded effects the plug-in plays by name: VFX systems resolved by their names.
    private static readonly string[] LOADED_EFFECTS =
    {
        "GhostEyes", "HolyBlazeVFX", "JinxProjectile_VFXScorch", "DispersionFire", "DispersionBolt", "DispersionLight",
        "GongStrikeLight", "GargoyleHolyExplosion", "Lightblast_HolyLight_Quest", "ForceRaiseLightning", "HexPoisonVFX",
        "SlugHellCrystalProtectiveCloud", "SlugHellHealFX", "UnerringReadTriggerVFX",
    };

    private static readonly Dictionary<string, GameObject> s_loadedEffects = new Dictionary<string, GameObject>();

    private void LoadContent()
    {
        foreach (GameItem g in GAME_ITEMS)
        {
            Item item = GetOrCreateItemPrefab(g.ID, g.Kind);
            item.SetNames(g.Name, null);
            item.MaxStackAmount = g.Stack;
            if (item is Equipment equipment)
            {
                equipment.EquipSlot = g.Slot;
            }
            if (item is Weapon weapon)
            {
                weapon.Type = g.Type;
                weapon.Damage = new DamageList(DamageType.Types.Physical, WeaponBaseDamage);
                weapon.Impact = WeaponBaseImpact;
            }
            Transform visual = GetItemVisualPrefab(item.VisualPrefabPath);
            if (g.Emitters?.Length > 0 && visual != null && visual.GetComponentInChildren<ParticleSystem>(true) == null)
            {
                Transform holder = g.Emitters.Length > 1 ? NewChild("FireParticles", visual) : visual;
                foreach (string emitter in g.Emitters)
                {
                    NewEmitter(emitter, holder);
                }
            }
        }
        // The game's world prop that the plug-in's physics-stripped prop is cloned from: a body on
        // the item, and on its visual a body, a solid collider and a trigger.
        Item prop = GetOrCreateItemPrefab(6000040, typeof(Item));
        if (prop.VisualPrefabPath == null)
        {
            prop.gameObject.AddComponent<Rigidbody>();
            prop.VisualPrefabPath = RegisterPlainVisual("6000040_Visual", "mat_6000040");
            GameObject propVisual = GetItemVisualPrefab(prop.VisualPrefabPath).gameObject;
            propVisual.AddComponent<Rigidbody>();
            propVisual.AddComponent<BoxCollider>();
            propVisual.AddComponent<SphereCollider>().isTrigger = true;
        }
        foreach (var s in GAME_STATUSES)
        {
            NewGameStatus(s.Identifier, typeof(StatusEffect), s.PresetID, s.Lifespan);
        }
        foreach (string d in GAME_DISEASES)
        {
            NewGameStatus(d, typeof(Disease), 0, DiseaseTime);
        }
        foreach (var i in GAME_IMBUES)
        {
            GetOrCreateEffectPreset(i.PresetID, typeof(ImbueEffectPreset)).gameObject.name = i.Name;
        }
        foreach (var s in GAME_SKILLS)
        {
            if (GetItemPrefab(s.ID) != null)
            {
                continue;
            }
            Item skill = GetOrCreateItemPrefab(s.ID, s.Kind);
            skill.SetNames(s.Name, null);
            if (skill is AttackSkill attack)
            {
                attack.Cooldown = WeaponSkillCooldown;
                NewChild("HitEffects", skill.transform).gameObject.AddComponent<WeaponDamage>();
            }
            if (BOON_SKILLS.TryGetValue(s.ID, out string boon))
            {
                NewChild("ActivationEffects", skill.transform).gameObject.AddComponent<AddStatusEffect>().Status = GetStatusEffectPrefab(boon);
            }
            if (INFUSION_SKILLS.TryGetValue(s.ID, out var infusion))
            {
                ImbueWeapon imbue = NewChild("BlockEffects", skill.transform).gameObject.AddComponent<ImbueWeapon>();
                imbue.ImbuedEffect = (ImbueEffectPreset)GetEffectPreset(infusion.PresetID);
                imbue.AffectSlot = infusion.Slot;
                ((CounterAbsorbSkill)skill).Absorbs = new[] { new CounterAbsorb { Condition = new AbsorbCondition() } };
            }
        }
        foreach (var e in GAME_ENCHANTMENTS)
        {
            if (RecipeManager.Instance.GetEnchantmentRecipes().Exists(r => r != null && r.RecipeID == e.ID))
            {
                continue;
            }
            EnchantmentRecipe recipe = ScriptableObject.CreateInstance<EnchantmentRecipe>();
            recipe.RecipeID = e.ID;
            recipe.name = e.Name;
            RecipeManager.RegisterEnchantmentRecipe(recipe);
        }
        foreach (string name in LOADED_EFFECTS)
        {
            if (!s_loadedEffects.TryGetValue(name, out GameObject effect) || effect == null)
            {
                s_loadedEffects[name] = effect = NewPrefabObject(name);
                effect.AddComponent<VFXSystem>();
                NewEmitter("Particles", effect.transform);
            }
        }
        SceneManager.sceneLoaded -= PlaceSceneContent;
        SceneManager.sceneLoaded += PlaceSceneContent;
    }

    // One of the game's statuses, with its effect, preset and lifespan, unless it is there already.
    private void NewGameStatus(string identifier, Type kind, int presetID, float lifespan)
    {
        if (GetStatusEffectPrefab(identifier) != null)
        {
            return;
        }
        StatusEffect status = GetOrCreateStatusPrefab(identifier, kind);
        status.StatusData.LifeSpan = lifespan;
        GameObject fx = NewPrefabObject(identifier + "_FX");
        NewEmitter("Particles", fx.transform);
        status.FXPrefab = fx.transform;
        if (presetID != 0)
        {
            EffectPreset preset = status.gameObject.AddComponent<EffectPreset>();
            preset.PresetID = presetID;
            RegisterEffectPreset(preset);
        }
    }

    // A scene, once loaded, holds its props, creatures and soul spots before anything else hears
    // of it.
    private static void PlaceSceneContent(Scene scene, LoadSceneMode mode)
    {
        foreach (var spot in SCENE_SOUL_SPOTS)
        {
            if (string.Equals(spot.Scene, scene.name, StringComparison.OrdinalIgnoreCase))
            {
                new GameObject("SoulSpot") { sceneHandle = scene.handle }.AddComponent<SoulSpot>().transform.position = spot.Position;
            }
        }
        foreach (var p in SCENE_PROPS)
        {
            if (string.Equals(p.Scene, scene.name, StringComparison.OrdinalIgnoreCase))
            {
                GameObject prop = new GameObject(p.Name) { sceneHandle = scene.handle };
                NewEmitter("Particles", prop.transform);
            }
        }
        foreach (var c in SCENE_CREATURES)
        {
            if (string.Equals(c.Scene, scene.name, StringComparison.OrdinalIgnoreCase))
            {
                Character creature = Character.Resident(c.Name, c.UID, scene);
                foreach (string fx in CREATURE_FX.TryGetValue(c.Name, out string[] named) ? named : new string[0])
                {
                    NewEmitter(fx, creature.CharacterFXs);
                }
            }
        }
    }

    internal static Transform NewChild(string name, Transform parent)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }

    private static void NewEmitter(string name, Transform parent)
    {
        Transform t = NewChild(name, parent);
        t.gameObject.AddComponent<ParticleSystem>();
        t.gameObject.AddComponent<ParticleSystemRenderer>();
    }
}

public partial class Character
{
    // A creature standing in a scene, with the UID the scene gives it (a fresh one when null),
    // and its AI: the brain and agent on it, a wander state under its "AI" child.
    internal static Character Resident(string _name, string _uid, Scene _scene)
    {
        Character c = Create(_name, Vector3.zero, false, Factions.Monsters);
        c.IsAI = true;
        c.gameObject.AddComponent<CharacterAI>();
        c.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        GameObject ai = new GameObject("AI");
        ai.transform.SetParent(c.transform, false);
        ai.AddComponent<AISWander>();
        if (_uid != null)
        {
            CharacterManager.Instance.RemoveCharacter(c);
            c.m_uid = new UID(_uid);
            CharacterManager.Instance.AddCharacter(c);
        }
        c.gameObject.sceneHandle = _scene.handle;
        return c;
    }
}
