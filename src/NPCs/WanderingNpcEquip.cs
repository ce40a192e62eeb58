/*
 * Equips one off-hand item on a spawned NPC after a short delay, at most once. Update waits Delay
 * seconds from Start, then marks the work done before trying, so a failed attempt is never
 * repeated. TryEquipOffHand uses the item prefab to find the target slot. Unless that slot already
 * holds the same item, it moves the current item to the pouch. It then generates a new item and
 * parents it to the slot transform. Errors are caught and logged.
 */
using System;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public class WanderingNpcEquip : MonoBehaviour
    {
        public Character Owner;
        public int OffHandItemID;
        /// <summary>
        /// Seconds after Start before the single equip attempt.
        /// </summary>
        public float Delay = 1f;

        private float _spawnTime;
        private bool _done;

        private void Start()
        {
            _spawnTime = Time.time;
            if (Owner == null)
            {
                Owner = GetComponent<Character>();
            }
        }

        private void Update()
        {
            if (_done || Owner == null)
            {
                return;
            }
            if (Time.time - _spawnTime < Delay)
            {
                return;
            }

            // Set before the attempt, so it runs once whether it succeeds, returns early or
            // throws.
            _done = true;
            TryEquipOffHand();
        }

        private void TryEquipOffHand()
        {
            try
            {
                CharacterEquipment eq = (Owner.Inventory != null) ? Owner.Inventory.Equipment : null;
                if (eq == null)
                {
                    return;
                }

                Equipment prefab = ResourcesPrefabManager.Instance.GetItemPrefab(OffHandItemID) as Equipment;
                if (prefab == null)
                {
                    Plugin.Log?.LogMessage($"[WanderingNpc] Off-hand item {OffHandItemID} not found - is its source mod installed?");
                    return;
                }

                // The slot to fill comes from the prefab's EquipSlot. The prefab itself is never
                // equipped, only a freshly generated copy.
                Equipment current = eq.GetEquippedItem(prefab.EquipSlot) as Equipment;
                if (current != null)
                {
                    if (current.ItemID == OffHandItemID)
                    {
                        return;     // Already wearing it.
                    }
                    // The displaced item goes to the pouch. If the slot transform lookup below
                    // then returns null, that item stays there and nothing is equipped.
                    current.ChangeParent(Owner.Inventory.Pouch.transform);
                }

                Transform slot = eq.GetMatchingEquipmentSlotTransform(prefab.EquipSlot);
                if (slot == null)
                {
                    return;
                }

                Item item = ItemManager.Instance.GenerateItemNetwork(OffHandItemID);
                if (item != null)
                {
                    item.ChangeParent(slot);
                    item.ForceUpdateParentChange();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and the component stays in place.
                Plugin.Log?.LogMessage($"[WanderingNpc] off-hand equip error: {ex.Message}");
            }
        }
    }
}
