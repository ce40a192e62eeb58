using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Applies the ItemVisualTransform corrections to the visuals of equipped items. Each visual
    /// instance's own pose is captured the first time it is seen and the correction is applied
    /// on top of it, so repeated passes never compound.
    /// </summary>
    public class RigidVisualScaler : MonoBehaviour
    {
        private const float SyncIntervalSeconds = 0.25f;

        private struct Pose
        {
            public Transform Visual;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        /// <summary>Each visual's pose as the game left it, keyed by the visual's instance ID.</summary>
        private static readonly Dictionary<int, Pose> _base = new Dictionary<int, Pose>();
        private static readonly HashSet<int> _seenThisPass = new HashSet<int>();
        private static readonly List<int> _stale = new List<int>();

        private float _nextSync;

        private void LateUpdate()
        {
            if (ItemVisualTransform.Entries.Count == 0) return;
            if (Time.time < _nextSync) return;
            _nextSync = Time.time + SyncIntervalSeconds;

            CoopGate.Guard("RigidVisualScaler", Sync);
        }

        private static void Sync()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return;

            _seenThisPass.Clear();
            foreach (Character c in cm.Characters.Values)
            {
                if (c == null || c.Inventory == null || c.Inventory.Equipment == null) continue;
                foreach (ItemVisualTransform.Entry entry in ItemVisualTransform.Entries)
                {
                    Item item = c.Inventory.Equipment.GetEquippedItem(entry.Slot);
                    if (item == null || item.ItemID != entry.ItemID) continue;
                    ItemVisual visual = item.CurrentVisual;
                    if (visual == null) continue;
                    ApplyTo(visual.transform, entry);
                }
            }

            // Visuals no longer worn by a registered item are put back as the game had them:
            // the game may hand the same visual object to another item.
            _stale.Clear();
            foreach (int id in _base.Keys)
                if (!_seenThisPass.Contains(id)) _stale.Add(id);
            foreach (int id in _stale)
            {
                Pose pose = _base[id];
                _base.Remove(id);
                if (pose.Visual == null) continue;
                pose.Visual.localPosition = pose.Position;
                pose.Visual.localRotation = pose.Rotation;
                pose.Visual.localScale = pose.Scale;
            }
        }

        private static void ApplyTo(Transform t, ItemVisualTransform.Entry entry)
        {
            int id = t.GetInstanceID();
            _seenThisPass.Add(id);
            if (!_base.TryGetValue(id, out Pose pose))
            {
                pose = new Pose { Visual = t, Position = t.localPosition, Rotation = t.localRotation, Scale = t.localScale };
                _base[id] = pose;
            }

            Vector3 scale = pose.Scale * entry.Scale;
            Quaternion rotation = pose.Rotation * Quaternion.Euler(entry.Rotation);
            Vector3 pivot = entry.Pivot ?? Vector3.zero;
            // The pivot keeps its place in the parent's space: where the base pose put it, plus
            // the registered offset.
            Vector3 pivotBefore = pose.Position + pose.Rotation * Vector3.Scale(pose.Scale, pivot);
            Vector3 position = pivotBefore + entry.Position - rotation * Vector3.Scale(scale, pivot);

            // Written only when something moved it, so a settled visual costs three compares.
            if (t.localScale != scale) t.localScale = scale;
            if (t.localRotation != rotation) t.localRotation = rotation;
            if (t.localPosition != position) t.localPosition = position;
        }
    }
}
