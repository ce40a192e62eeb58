using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Registry of size and placement corrections for rigid item visuals (helms, shields,
    /// swords). RigidVisualScaler applies them to every equipped instance of the item, since the
    /// game poses each new visual instance itself when it is worn.
    /// </summary>
    public static class ItemVisualTransform
    {
        public class Entry
        {
            public int ItemID;
            public string Label;
            public float Scale;
            /// <summary>Added to the visual's own local position, in its parent's space.</summary>
            public Vector3 Position;
            /// <summary>Euler angles applied after the visual's own local rotation.</summary>
            public Vector3 Rotation;
            public EquipmentSlot.EquipmentSlotIDs Slot;
            /// <summary>Point in the visual's local space that stays put while it is scaled and turned; null = its origin.</summary>
            public Vector3? Pivot;
        }

        internal static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Registers the correction for an item worn in the given slot. A second call for the
        /// same item replaces the first.
        /// </summary>
        public static void Apply(int itemID, string label, float scale, Vector3 position, Vector3 rotation,
            EquipmentSlot.EquipmentSlotIDs slot, Vector3? pivot)
        {
            Entries.RemoveAll(e => e.ItemID == itemID);
            Entries.Add(new Entry
            {
                ItemID = itemID,
                Label = label ?? ("item " + itemID),
                // A zero or negative scale would make the item vanish or turn inside out.
                Scale = scale > 0f ? scale : 1f,
                Position = position,
                Rotation = rotation,
                Slot = slot,
                Pivot = pivot,
            });
            Plugin.Log?.LogMessage("[VisualTransform] " + (label ?? ("item " + itemID)) + " (" + itemID + ", " + slot
                + "): scale x" + scale + ", offset " + position + ", rotation " + rotation
                + (pivot.HasValue ? ", pivot " + pivot.Value : "") + ".");
        }
    }
}
