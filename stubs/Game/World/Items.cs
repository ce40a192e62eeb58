// Stand-in for the game's own assembly (items, equipment, weapons, bags, containers, visuals) so the plug-in can run here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EffectSynchronizer : MonoBehaviour
{
    public enum EffectCategories { None, Normal, Activation, Hit, Block, Reference }

    internal static string CategoryPrefix(EffectCategories category)
    {
        switch (category)
        {
            case EffectCategories.Activation: return "ActivationEffects";
            case EffectCategories.Hit: return "HitEffects";
            case EffectCategories.Block: return "BlockEffects";
            case EffectCategories.Reference: return "ReferenceEffects";
            default: return "Effects";
        }
    }

    public void SynchronizeEffects(EffectCategories _category, Character _affectedCharacter)
    {
        string prefix = CategoryPrefix(_category);
        foreach (Transform child in transform)
        {
            if (child.name.StartsWith(prefix))
            {
                RunEffects(child, _affectedCharacter);
            }
        }
    }

    internal static void RunEffects(Transform root, Character target)
    {
        foreach (Effect e in root.GetComponentsInChildren<Effect>())
        {
            if (e != null && e.enabled && EffectCondition.AllMet(e.transform, target))
            {
                e.ActivateLocally(target, new object[0]);
            }
        }
    }
}

public partial class Item : EffectSynchronizer
{
    public int ItemID;
    public string VisualPrefabPath;
    public string SpecialVisualPrefabDefaultPath;
    public bool IsNonEnchantable;
    public bool IsUsable;
    public Character.SpellCastType ActivateEffectAnimType = Character.SpellCastType.NONE;
    internal int MaxStackAmount = 1;
    internal List<Tag> Tags = new List<Tag>();
    private string m_name = "";
    private string m_description = "";
    private string m_UID;
    private int m_remainingAmount = 1;
    private Sprite m_itemIcon;
    private float m_overrideBuyModifier = -1f;
    private Character.SpellCastType m_alternateActivateEffectAnimType = Character.SpellCastType.NONE;
    private ItemVisual m_currentVisual;

    public string Name => m_name;
    public string UID => m_UID;

    public bool HasDefaultIcon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return m_itemIcon == null; }
    }

    public bool UseAlternateActivateAnimType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return m_alternateActivateEffectAnimType != Character.SpellCastType.NONE; }
    }

    public bool IsStackable => MaxStackAmount > 1;

    public int RemainingAmount
    {
        get { return IsStackable ? m_remainingAmount : 1; }
        set { m_remainingAmount = Mathf.Clamp(value, 0, Mathf.Max(1, MaxStackAmount)); }
    }

    public ItemStats Stats => GetComponent<ItemStats>();
    public ItemVisual CurrentVisual => m_currentVisual;
    public Character OwnerCharacter => transform.parent != null ? transform.parent.GetComponentInParent<Character>() : null;
    public bool IsEquipped => transform.parent != null && transform.parent.GetComponent<EquipmentSlot>() != null;

    internal void SetNames(string name, string description)
    {
        if (name != null)
        {
            m_name = name;
        }
        if (description != null)
        {
            m_description = description;
        }
    }

    internal void SetUID(string uid)
    {
        m_UID = uid;
    }

    public bool HasTag(Tag _tag)
    {
        return _tag != null && Tags.Exists(t => t != null && t.TagName == _tag.TagName);
    }

    public Transform GetItemVisual(bool _special)
    {
        string path = _special ? SpecialVisualPrefabDefaultPath : VisualPrefabPath;
        return ResourcesPrefabManager.Instance.GetItemVisualPrefab(path);
    }

    public void ChangeParent(Transform _newParent)
    {
        transform.SetParent(_newParent);
        ForceUpdateParentChange();
    }

    public void ForceUpdateParentChange()
    {
        Transform parent = transform.parent;
        CharacterKnowledge knowledge = parent != null ? parent.GetComponent<CharacterKnowledge>() : null;
        if (knowledge != null)
        {
            knowledge.Register(this);
        }
        if (IsEquipped)
        {
            if (m_currentVisual == null)
            {
                Transform visual = GetItemVisual(false);
                if (visual != null)
                {
                    // The registered visual is an inactive prefab; the worn copy shows.
                    Transform copy = Object.Instantiate(visual, transform);
                    copy.gameObject.SetActive(true);
                    m_currentVisual = copy.GetComponent<ItemVisual>() ?? copy.gameObject.AddComponent<ItemVisual>();
                }
            }
        }
        else if (m_currentVisual != null)
        {
            Object.Destroy(m_currentVisual.gameObject);
            m_currentVisual = null;
        }
    }
}

public partial class Equipment : Item
{
    public EquipmentSlot.EquipmentSlotIDs EquipSlot;
}

public partial class Weapon : Equipment
{
    public enum WeaponType
    {
        Sword_1H = 0, Axe_1H = 1, Mace_1H = 2, Dagger_OH = 30, Chakram_OH = 40, Pistol_OH = 45, Halberd_2H = 50,
        Sword_2H = 51, Axe_2H = 52, Mace_2H = 53, Spear_2H = 54, FistW_2H = 55, Shield = 100, Arrow = 150, Bow = 200
    }

    public enum WeaponSlot { MainHand, OffHand }

    public WeaponType Type;
    public DamageList Damage;
    internal float Impact;
    private List<ImbueStack> m_imbueStack = new List<ImbueStack>();

    public bool Imbued => m_imbueStack.Count > 0;
    public ImbueStack FirstImbue => m_imbueStack.Count > 0 ? m_imbueStack[0] : null;

    public void AddImbueEffect(ImbueEffectPreset _effect, float _duration, ImbueWeapon _fromEffect)
    {
        if (_effect == null)
        {
            return;
        }
        ImbueStack stack = m_imbueStack.Find(s => s.ImbuedEffectPrefab != null && s.ImbuedEffectPrefab.PresetID == _effect.PresetID);
        if (stack == null)
        {
            stack = new ImbueStack { ImbuedEffectPrefab = _effect };
            m_imbueStack.Add(stack);
        }
        stack.RemainingLifespan = _duration;
        stack.Source = _fromEffect;
    }

    private void Update()
    {
        for (int i = m_imbueStack.Count - 1; i >= 0; i--)
        {
            m_imbueStack[i].RemainingLifespan -= Time.deltaTime;
            if (m_imbueStack[i].RemainingLifespan <= 0f)
            {
                m_imbueStack.RemoveAt(i);
            }
        }
    }
}

public partial class ImbueStack
{
    public ImbueEffectPreset ImbuedEffectPrefab;
    public float RemainingLifespan;
    internal ImbueWeapon Source;
}

public partial class Bag : Equipment
{
    internal ItemContainer Container
    {
        get
        {
            Transform content = transform.Find("Content");
            if (content == null)
            {
                content = new GameObject("Content").transform;
                content.SetParent(transform);
                content.gameObject.AddComponent<ItemContainer>();
            }
            return content.GetComponent<ItemContainer>();
        }
    }
}

public partial class FueledContainer : Item
{
    private bool m_lit;

    public void SetLight(bool _lit)
    {
        m_lit = _lit;
    }
}

public partial class ItemContainer : Item
{
    public int ContainedSilver;

    public void ClearPouch()
    {
        foreach (Item item in GetContainedItems())
        {
            Object.Destroy(item.gameObject);
        }
    }

    internal List<Item> GetContainedItems()
    {
        List<Item> items = new List<Item>();
        foreach (Transform child in transform)
        {
            Item item = child.GetComponent<Item>();
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    internal int ItemCount(int itemID)
    {
        int count = 0;
        foreach (Item item in GetContainedItems())
        {
            if (item.ItemID == itemID)
            {
                count += item.RemainingAmount;
            }
        }
        return count;
    }
}

public partial class ItemStats : MonoBehaviour
{
    private int m_baseValue;
}

public partial class ItemVisual : MonoBehaviour
{
}

public partial class Tag
{
    public static readonly Tag None = new Tag();
    public string TagName = "";
}

public partial class TagSourceSelector
{
    public Tag Tag = Tag.None;
}

public partial class EffectPreset : MonoBehaviour
{
    public int PresetID;
}

public partial class ImbueEffectPreset : EffectPreset
{
}

public partial class EnchantmentRecipe : ScriptableObject
{
    public int RecipeID;
    public EquipmentData CompatibleEquipments = new EquipmentData();

    public partial class IngredientData
    {
        public enum IngredientType { Generic, SpecificIngredient }

        public IngredientType Type;
        public Item SpecificIngredient;
    }

    public partial class EquipmentData
    {
        public IngredientData[] CompatibleEquipments = new IngredientData[0];
        public TagSourceSelector EquipmentTag;

        public bool Match(Item _item)
        {
            if (_item == null)
            {
                return false;
            }
            foreach (IngredientData data in CompatibleEquipments)
            {
                if (data != null && data.SpecificIngredient != null && data.SpecificIngredient.ItemID == _item.ItemID)
                {
                    return true;
                }
            }
            return EquipmentTag != null && EquipmentTag.Tag != Tag.None && _item.HasTag(EquipmentTag.Tag);
        }
    }
}

public partial class Recipe : ScriptableObject
{
    public string UID;
}

public partial class RecipeItem : Item
{
    public Recipe Recipe;
}

public partial class RecipeManager : MonoBehaviour
{
    private static RecipeManager s_instance;
    private readonly Dictionary<string, Recipe> m_recipes = new Dictionary<string, Recipe>();
    private readonly List<EnchantmentRecipe> m_enchantmentRecipes = new List<EnchantmentRecipe>();

    public static RecipeManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                GameObject go = new GameObject("RecipeManager");
                Object.DontDestroyOnLoad(go);
                s_instance = go.AddComponent<RecipeManager>();
            }
            return s_instance;
        }
    }

    public List<EnchantmentRecipe> GetEnchantmentRecipes()
    {
        return m_enchantmentRecipes;
    }

    public Recipe GetRecipe(string _recipeUID)
    {
        return _recipeUID != null && m_recipes.TryGetValue(_recipeUID, out Recipe recipe) && recipe != null ? recipe : null;
    }

    internal static void RegisterRecipe(Recipe recipe)
    {
        Instance.m_recipes[recipe.UID] = recipe;
    }

    internal static void RegisterEnchantmentRecipe(EnchantmentRecipe recipe)
    {
        Instance.m_enchantmentRecipes.RemoveAll(r => r == null || r.RecipeID == recipe.RecipeID);
        Instance.m_enchantmentRecipes.Add(recipe);
    }
}

public enum EquipmentSoundMaterials { NONE, Cloth, Leather, Metal, Wood, Absorb, Lightning, SilkBandageEquipmentSound }
