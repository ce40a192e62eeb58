// Stand-in for the game's own assembly (prefab registry, item generation, skill costs) so the plug-in can run here.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ResourcesPrefabManager
{
    private static ResourcesPrefabManager s_instance;
    private static Dictionary<string, Item> ITEM_PREFABS = new Dictionary<string, Item>();
    private static Dictionary<string, StatusEffect> STATUSEFFECT_PREFABS = new Dictionary<string, StatusEffect>();
    private static Dictionary<int, EffectPreset> EFFECTPRESET_PREFABS = new Dictionary<int, EffectPreset>();
    private static Dictionary<string, Transform> ITEMVISUALS_PREFABS = new Dictionary<string, Transform>();
    private bool m_loaded;

    public static ResourcesPrefabManager Instance => s_instance ?? (s_instance = new ResourcesPrefabManager());

    internal bool Loaded => m_loaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        m_loaded = true;
        Resources.Register("editor/templates/TrainerTemplate", MakeNpcTemplate("TrainerTemplate", typeof(Trainer)));
        Resources.Register("editor/templates/MerchantTemplate", MakeNpcTemplate("MerchantTemplate", typeof(Merchant)));
        // The game's passive-skill template the packs clone their passives from: a PassiveSkill,
        // so its clones apply their "Passive" effects when learned.
        GetOrCreateItemPrefab(8205280, typeof(PassiveSkill));
        // The game's soul item that Reveal Soul summons into the world: a plain item.
        GetOrCreateItemPrefab(8000000, typeof(Item));
        LoadContent();
    }

    // The game's NPC templates: a dialogue tree with the NPC as its actor, the interaction that
    // starts it, and the trainer or merchant it serves.
    private static GameObject MakeNpcTemplate(string name, Type role)
    {
        GameObject root = new GameObject(name);
        Object.DontDestroyOnLoad(root);
        root.AddComponent(role);
        GameObject dialogue = new GameObject("Dialogue");
        dialogue.transform.SetParent(root.transform);
        NodeCanvas.DialogueTrees.DialogueActor actor = dialogue.AddComponent<NodeCanvas.DialogueTrees.DialogueActor>();
        dialogue.AddComponent<NodeCanvas.DialogueTrees.DialogueTreeController>().MakeTree(actor);
        GameObject npc = new GameObject("NPC");
        npc.transform.SetParent(root.transform);
        npc.AddComponent<NPCInteraction>();
        npc.AddComponent<DialogueStarter>();
        return root;
    }

    public Item GetItemPrefab(int _itemID)
    {
        return GetItemPrefab(_itemID.ToString());
    }

    public Item GetItemPrefab(string _itemIDString)
    {
        if (_itemIDString != null && ITEM_PREFABS.TryGetValue(_itemIDString, out Item item) && item != null)
        {
            return item;
        }
        return null;
    }

    public StatusEffect GetStatusEffectPrefab(string _statusIdentifier)
    {
        if (_statusIdentifier != null && STATUSEFFECT_PREFABS.TryGetValue(_statusIdentifier, out StatusEffect status) && status != null)
        {
            return status;
        }
        return null;
    }

    public EffectPreset GetEffectPreset(int _presetID)
    {
        return EFFECTPRESET_PREFABS.TryGetValue(_presetID, out EffectPreset preset) && preset != null ? preset : null;
    }

    public Transform GetItemVisualPrefab(string _path)
    {
        return !string.IsNullOrEmpty(_path) && ITEMVISUALS_PREFABS.TryGetValue(_path, out Transform t) && t != null ? t : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item GenerateItem(string _itemIDString)
    {
        Item prefab = GetItemPrefab(_itemIDString);
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Object.Instantiate(prefab.gameObject);
        go.name = prefab.gameObject.name;
        go.SetActive(true);
        Item item = go.GetComponent<Item>();
        item.SetUID(Guid.NewGuid().ToString("N").Substring(0, 22));
        return item;
    }

    internal static GameObject NewPrefabObject(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    internal void RegisterItem(Item prefab)
    {
        if (prefab != null)
        {
            ITEM_PREFABS[prefab.ItemID.ToString()] = prefab;
        }
    }

    internal void RegisterStatus(StatusEffect prefab, string identifier = null)
    {
        if (prefab != null)
        {
            STATUSEFFECT_PREFABS[identifier ?? prefab.gameObject.name] = prefab;
        }
    }

    internal void RegisterEffectPreset(EffectPreset preset)
    {
        if (preset != null)
        {
            EFFECTPRESET_PREFABS[preset.PresetID] = preset;
        }
    }

    internal void RegisterItemVisual(string path, Transform visual)
    {
        if (!string.IsNullOrEmpty(path) && visual != null)
        {
            ITEMVISUALS_PREFABS[path] = visual;
        }
    }

    internal Item GetOrCreateItemPrefab(int itemID, Type kind)
    {
        Item item = GetItemPrefab(itemID);
        if (item != null)
        {
            return item;
        }
        GameObject go = NewPrefabObject(itemID + "_" + (kind ?? typeof(Item)).Name);
        item = (Item)go.AddComponent(kind != null && typeof(Item).IsAssignableFrom(kind) ? kind : typeof(Item));
        item.ItemID = itemID;
        item.SetNames(go.name, null);
        // A game item carries its stats (value, weight); skills and quests have none.
        if (!(item is Skill) && !(item is Quest))
        {
            go.AddComponent<ItemStats>();
        }
        if (item is Bag bag)
        {
            _ = bag.Container;
        }
        // Worn equipment has a model: a skinned mesh in its material, on the ground visual and on
        // the special (worn) one.
        if (item is Equipment)
        {
            string material = MODEL_MATERIALS.TryGetValue(itemID, out string known) ? known : "mat_" + itemID;
            item.VisualPrefabPath = RegisterPlainVisual(itemID + "_Visual", material);
            item.SpecialVisualPrefabDefaultPath = RegisterPlainVisual(itemID + "_SpecialVisual", material);
        }
        if (item is Quest)
        {
            go.AddComponent<QuestProgress>();
        }
        RegisterItem(item);
        return item;
    }

    // The material of the game's own models for the items the plug-in reads one from.
    private static readonly Dictionary<int, string> MODEL_MATERIALS = new Dictionary<int, string>
    {
        { 3200040, "mat_cha_beggarMaleArmorSummonedGhost" },
        { 3000060, "mat_cha_virginarmor" },
    };

    private string RegisterPlainVisual(string name, string material)
    {
        GameObject visual = NewPrefabObject(name);
        visual.AddComponent<ItemVisual>();
        GameObject model = new GameObject("Model");
        model.transform.SetParent(visual.transform);
        model.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
        string path = "Items/" + name;
        RegisterItemVisual(path, visual.transform);
        return path;
    }

    internal StatusEffect GetOrCreateStatusPrefab(string identifier, Type kind)
    {
        StatusEffect status = GetStatusEffectPrefab(identifier);
        if (status != null)
        {
            return status;
        }
        GameObject go = NewPrefabObject(identifier);
        status = (StatusEffect)go.AddComponent(kind != null && typeof(StatusEffect).IsAssignableFrom(kind) ? kind : typeof(StatusEffect));
        FieldInfo f = typeof(StatusEffect).GetField("m_identifierName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        f?.SetValue(status, identifier);
        // The game's own statuses show a display name; here it is their identifier.
        typeof(StatusEffect).GetField("m_nameLocKey", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(status, identifier);
        RegisterStatus(status, identifier);
        return status;
    }

    internal EffectPreset GetOrCreateEffectPreset(int presetID, Type kind)
    {
        EffectPreset preset = GetEffectPreset(presetID);
        if (preset != null)
        {
            return preset;
        }
        GameObject go = NewPrefabObject("Preset_" + presetID);
        preset = (EffectPreset)go.AddComponent(kind != null && typeof(EffectPreset).IsAssignableFrom(kind) ? kind : typeof(ImbueEffectPreset));
        preset.PresetID = presetID;
        RegisterEffectPreset(preset);
        return preset;
    }
}

public partial class ItemManager
{
    private static ItemManager s_instance;
    private readonly Dictionary<string, Item> m_worldItems = new Dictionary<string, Item>();

    public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

    public Item GenerateItem(int _itemID)
    {
        Item item = ResourcesPrefabManager.Instance.GenerateItem(_itemID.ToString());
        if (item != null)
        {
            m_worldItems[item.UID] = item;
        }
        return item;
    }

    public Item GenerateItemNetwork(int _itemID)
    {
        return GenerateItem(_itemID);
    }

    internal Item GetItem(string _itemUID)
    {
        return _itemUID != null && m_worldItems.TryGetValue(_itemUID, out Item item) && item != null ? item : null;
    }

    public void DestroyItem(string _itemUID)
    {
        Item item = GetItem(_itemUID);
        if (_itemUID != null)
        {
            m_worldItems.Remove(_itemUID);
        }
        if (item != null)
        {
            item.transform.SetParent(null);
            Object.Destroy(item.gameObject);
        }
    }
}

internal static class ItemWorld
{
    internal static bool HasResources(Character c, float mana, float stamina, float health)
    {
        CharacterStats s = c.Stats;
        if (s == null)
        {
            return true;
        }
        return (mana <= 0f || s.CurrentMana >= mana) && (stamina <= 0f || s.CurrentStamina >= stamina) && (health <= 0f || s.CurrentHealth > health);
    }

    internal static void PayCosts(Character c, float mana, float stamina, float health)
    {
        CharacterStats s = c != null ? c.Stats : null;
        if (s == null)
        {
            return;
        }
        if (mana > 0f)
        {
            s.AffectMana(-mana);
        }
        if (stamina > 0f)
        {
            s.AffectStamina(-stamina);
        }
        if (health > 0f)
        {
            s.AffectHealth(-health);
        }
    }
}
