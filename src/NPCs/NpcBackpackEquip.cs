using System;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Dresses an NPC in a backpack, optionally with a lit lantern tucked into its
    /// Content pocket.
    ///
    /// It is a COMPONENT so the equip runs once the character is live: it waits for
    /// Delay seconds after Start and for the loading screen to finish.
    /// </summary>
    public class NpcBackpackEquip : UnityEngine.MonoBehaviour
    {
        public Character Owner;
        public int BackpackID;
        /// <summary>0 (or -1) = backpack only, no lantern installed.</summary>
        public int LanternID = SL_NpcCharacter.NoItem;
        public float Delay = 1.5f;

        private float _spawnTime;
        private bool _done;

        private void Start()
        {
            _spawnTime = Time.time;
            // Fall back to the character this component sits on.
            if (Owner == null) Owner = GetComponent<Character>();
        }

        private void Update()
        {
            if (_done || Owner == null) return;
            // Delay counts from Start, not from a loading screen, so an NPC that spawns during a
            // load still waits for CoopGate afterwards.
            if (Time.time - _spawnTime < Delay) return;
            if (!CoopGate.IsLoadComplete()) return;
            // This is set before the host check, so clients, failures and exceptions never retry.
            _done = true;
            // Equipment changes are made by the host only.
            if (PhotonNetwork.isNonMasterClientInRoom) return;
            try { Equip(); }
            catch (Exception e) { Plugin.Log?.LogMessage("[NpcBackpack] equip error: " + e.Message); }
        }

        private void Equip()
        {
            CharacterEquipment equipment = Owner.Inventory != null ? Owner.Inventory.Equipment : null;
            if (equipment == null) return;

            Equipment proto = ResourcesPrefabManager.Instance.GetItemPrefab(BackpackID) as Equipment;
            if (proto == null) { Plugin.Log?.LogMessage("[NpcBackpack] backpack " + BackpackID + " not found - is its source mod installed?"); return; }

            // Keep an existing matching backpack rather than stacking a second one.
            Bag bag = equipment.GetEquippedItem(proto.EquipSlot) as Bag;
            if (bag == null || bag.ItemID != BackpackID)
            {
                Transform slot = equipment.GetMatchingEquipmentSlotTransform(proto.EquipSlot);
                if (slot == null) return;
                // The network variant is used because the host alone creates this bag.
                bag = ItemManager.Instance.GenerateItemNetwork(BackpackID) as Bag;
                if (bag == null) return;
                bag.ChangeParent(slot);
            }
            // Force the equip to apply so the bag shows immediately.
            bag.ForceUpdateParentChange();

            // Both 0 and -1 mean no lantern.
            if (LanternID != SL_NpcCharacter.NoItem && LanternID != 0)
            {
                Transform content = bag.transform.Find("Content");
                // HasItem looks only at direct children, and it stops a re-run from adding a
                // second lantern.
                if (content != null && !HasItem(content, LanternID))
                {
                    Item lantern = ItemManager.Instance.GenerateItemNetwork(LanternID);
                    if (lantern != null)
                    {
                        lantern.ChangeParent(content);
                        FueledContainer fc = lantern as FueledContainer;
                        // Only fueled containers can be lit; other items are placed unlit.
                        if (fc != null) fc.SetLight(true);
                    }
                }
            }
            SweepLooseBackpacks(bag);
        }

        private static bool HasItem(Transform container, int itemID)
        {
            foreach (Transform t in container)
            {
                Item it = t.GetComponent<Item>();
                if (it != null && it.ItemID == itemID) return true;
            }
            return false;
        }

        /// <summary>
        /// Destroy unequipped copies of the same backpack lying near the NPC. Scoped to
        /// the same backpack ID, never a blanket "all bags".
        /// </summary>
        private void SweepLooseBackpacks(Bag keep)
        {
            // A radius of 6 world units around the NPC. Several colliders on one bag can queue it
            // for DestroyItem more than once.
            Collider[] cols = UnityEngine.Physics.OverlapSphere(Owner.transform.position, 6f);
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                Bag b = c.GetComponentInParent<Item>() as Bag;
                if (b == null || b == keep) continue;
                if (b.ItemID != BackpackID || b.IsEquipped) continue;
                ItemManager.Instance.DestroyItem(b.UID);
            }
        }
    }
}
