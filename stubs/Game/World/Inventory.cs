// Stand-in for the game's own assembly (inventory, pouch, equipment slots, skill and quest knowledge) so the plug-in can run here.
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterInventory : MonoBehaviour
{
    private ItemContainer m_pouch;
    private CharacterEquipment m_equipment;
    private CharacterSkillKnowledge m_skillKnowledge;
    private CharacterQuestKnowledge m_questKnowledge;

    public ItemContainer Pouch { get { Setup(); return m_pouch; } }
    public CharacterEquipment Equipment { get { Setup(); return m_equipment; } }
    public CharacterSkillKnowledge SkillKnowledge { get { Setup(); return m_skillKnowledge; } }
    public CharacterQuestKnowledge QuestKnowledge { get { Setup(); return m_questKnowledge; } }

    private void Setup()
    {
        if (m_pouch == null)
        {
            m_pouch = Child<ItemContainer>("Pouch");
            m_pouch.SetNames("Pouch", null);
        }
        if (m_equipment == null)
        {
            m_equipment = Child<CharacterEquipment>("EquipmentSlots");
        }
        if (m_skillKnowledge == null)
        {
            m_skillKnowledge = Child<CharacterSkillKnowledge>("SkillKnowledge");
        }
        if (m_questKnowledge == null)
        {
            m_questKnowledge = Child<CharacterQuestKnowledge>("QuestKnowledge");
        }
    }

    private T Child<T>(string name) where T : Component
    {
        Transform t = transform.Find(name);
        if (t == null)
        {
            t = new GameObject(name).transform;
            t.SetParent(transform);
        }
        return t.GetComponent<T>() ?? t.gameObject.AddComponent<T>();
    }

    internal Bag EquippedBag => Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Back) as Bag;

    public int ItemCount(int _itemID)
    {
        int count = Pouch.ItemCount(_itemID);
        Bag bag = EquippedBag;
        if (bag != null)
        {
            count += bag.Container.ItemCount(_itemID);
        }
        foreach (EquipmentSlot slot in Equipment.EquipmentSlots)
        {
            if (slot != null && slot.EquippedItem != null && slot.EquippedItem.ItemID == _itemID)
            {
                count++;
            }
        }
        return count;
    }

    public List<Item> GetOwnedItems(int _itemID)
    {
        List<Item> items = Pouch.GetContainedItems();
        Bag bag = EquippedBag;
        if (bag != null)
        {
            items.AddRange(bag.Container.GetContainedItems());
        }
        foreach (EquipmentSlot slot in Equipment.EquipmentSlots)
        {
            if (slot != null && slot.EquippedItem != null)
            {
                items.Add(slot.EquippedItem);
            }
        }
        items.RemoveAll(i => i.ItemID != _itemID);
        return items;
    }

    internal bool OwnsItem(int itemID, int quantity = 1)
    {
        return ItemCount(itemID) >= quantity;
    }

    internal void TakeItem(Item item)
    {
        if (item == null)
        {
            return;
        }
        if (item is Skill)
        {
            SkillKnowledge.AddItem(item);
            return;
        }
        if (item is Quest)
        {
            QuestKnowledge.AddItem(item);
            return;
        }
        if (item.IsStackable)
        {
            foreach (Item existing in Pouch.GetContainedItems())
            {
                if (existing.ItemID == item.ItemID && existing != item)
                {
                    existing.RemainingAmount += item.RemainingAmount;
                    Object.Destroy(item.gameObject);
                    return;
                }
            }
        }
        Bag bag = EquippedBag;
        item.ChangeParent(bag != null && !(item is Bag) ? bag.Container.transform : Pouch.transform);
    }

    internal int RemoveItem(int itemID, int quantity)
    {
        int removed = 0;
        List<Item> items = Pouch.GetContainedItems();
        Bag bag = EquippedBag;
        if (bag != null)
        {
            items.AddRange(bag.Container.GetContainedItems());
        }
        foreach (Item item in items)
        {
            if (removed >= quantity || item.ItemID != itemID)
            {
                continue;
            }
            int take = Mathf.Min(item.RemainingAmount, quantity - removed);
            removed += take;
            if (take >= item.RemainingAmount)
            {
                item.transform.SetParent(null);
                Object.Destroy(item.gameObject);
            }
            else
            {
                item.RemainingAmount -= take;
            }
        }
        return removed;
    }

    public void ReceiveItemReward(int _itemID, int _quantity, bool _tryToEquip)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID);
        if (prefab == null)
        {
            return;
        }
        int remaining = Mathf.Max(1, _quantity);
        while (remaining > 0)
        {
            Item item = ItemManager.Instance.GenerateItemNetwork(_itemID);
            int amount = item.IsStackable ? Mathf.Min(remaining, item.MaxStackAmount) : 1;
            item.RemainingAmount = amount;
            remaining -= amount;
            if (_tryToEquip && item is Equipment equipment && Equipment.GetEquippedItem(equipment.EquipSlot) == null)
            {
                EquipItem(equipment);
            }
            else
            {
                TakeItem(item);
            }
        }
    }

    public void ReceiveSkillReward(int _skillID)
    {
        if (SkillKnowledge.IsItemLearned(_skillID))
        {
            return;
        }
        Item skill = ItemManager.Instance.GenerateItemNetwork(_skillID);
        if (skill != null)
        {
            SkillKnowledge.AddItem(skill);
        }
    }

    internal void EquipItem(Equipment item)
    {
        if (item == null)
        {
            return;
        }
        EquipmentSlot slot = Equipment.GetSlot(item.EquipSlot);
        Equipment current = slot.EquippedItem;
        if (current != null && current != item)
        {
            UnequipItem(current, false);
        }
        item.ChangeParent(slot.transform);
    }

    public void EquipInstantiate(Equipment _equipment)
    {
        if (_equipment == null)
        {
            return;
        }
        Item copy = ItemManager.Instance.GenerateItemNetwork(_equipment.ItemID);
        EquipItem(copy as Equipment);
    }

    /// <summary>
    /// _playAnim is ignored in this stub; the game plays the unequip animation when it is true.
    /// </summary>
    public void UnequipItem(Equipment _itemToUnequip, bool _playAnim)
    {
        if (_itemToUnequip == null || !_itemToUnequip.IsEquipped)
        {
            return;
        }
        _itemToUnequip.ChangeParent(Pouch.transform);
    }
}

public partial class CharacterEquipment : MonoBehaviour
{
    private EquipmentSlot[] m_equipmentSlots;

    public EquipmentSlot[] EquipmentSlots
    {
        get
        {
            if (m_equipmentSlots == null)
            {
                System.Array ids = System.Enum.GetValues(typeof(EquipmentSlot.EquipmentSlotIDs));
                m_equipmentSlots = new EquipmentSlot[ids.Length];
                foreach (EquipmentSlot.EquipmentSlotIDs id in ids)
                {
                    GameObject go = new GameObject(id.ToString());
                    go.transform.SetParent(transform);
                    EquipmentSlot slot = go.AddComponent<EquipmentSlot>();
                    slot.SlotType = id;
                    m_equipmentSlots[(int)id] = slot;
                }
            }
            return m_equipmentSlots;
        }
    }

    internal EquipmentSlot GetSlot(EquipmentSlot.EquipmentSlotIDs id)
    {
        int i = (int)id;
        return i >= 0 && i < EquipmentSlots.Length ? EquipmentSlots[i] : null;
    }

    public Equipment GetEquippedItem(EquipmentSlot.EquipmentSlotIDs _slotID)
    {
        EquipmentSlot slot = GetSlot(_slotID);
        return slot != null ? slot.EquippedItem : null;
    }

    public Transform GetMatchingEquipmentSlotTransform(EquipmentSlot.EquipmentSlotIDs _slotID)
    {
        EquipmentSlot slot = GetSlot(_slotID);
        return slot != null ? slot.transform : null;
    }
}

public partial class EquipmentSlot : MonoBehaviour
{
    public enum EquipmentSlotIDs { Helmet, Chest, Legs, Foot, Hands, RightHand, LeftHand, Back, Quiver }

    internal EquipmentSlotIDs SlotType;

    public Equipment EquippedItem
    {
        get
        {
            foreach (Transform child in transform)
            {
                Equipment e = child.GetComponent<Equipment>();
                if (e != null)
                {
                    return e;
                }
            }
            return null;
        }
    }
}

public partial class CharacterKnowledge : MonoBehaviour
{
    private readonly List<Item> m_passivesApplied = new List<Item>();

    public Character Character => GetComponentInParent<Character>();

    internal void Register(Item item)
    {
        m_passivesApplied.RemoveAll(i => i == null);
        if (item is PassiveSkill passive && !m_passivesApplied.Contains(item))
        {
            m_passivesApplied.Add(item);
            passive.ApplyPassive(Character);
        }
    }

    public void AddItem(Item _item)
    {
        if (_item == null || (IsItemLearned(_item.ItemID) && _item.transform.parent != transform))
        {
            return;
        }
        _item.ChangeParent(transform);
    }

    public void RemoveItem(Item _item)
    {
        if (_item == null)
        {
            return;
        }
        m_passivesApplied.Remove(_item);
        _item.transform.SetParent(null);
        Object.Destroy(_item.gameObject);
    }

    public bool IsItemLearned(int _itemID)
    {
        return GetItemFromItemID(_itemID) != null;
    }

    public Item GetItemFromItemID(int _itemID)
    {
        return GetLearnedItems().Find(i => i.ItemID == _itemID);
    }

    public List<Item> GetLearnedItems()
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
}

public partial class CharacterSkillKnowledge : CharacterKnowledge
{
    // Spent on a trainer's breakthrough slots.
    internal int BreakthroughPoints = 1;
}

public partial class CharacterQuestKnowledge : CharacterKnowledge
{
}
