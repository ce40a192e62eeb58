using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Grafts one item's visual onto another's: while a host item is worn, a copy of the donor
    /// item's visual rides on the host's visual, placed by the registered offset, rotation and
    /// scale. Skinned parts of the donor are bound to the host's bones, so grafted armour and
    /// capes follow the body; rigid parts take the offsets.
    /// </summary>
    public class GraftedVisuals : MonoBehaviour
    {
        private const float SyncIntervalSeconds = 0.25f;

        public class Graft
        {
            public int HostID;
            public int DonorID;
            public string Label;
            public EquipmentSlot.EquipmentSlotIDs Slot;
            /// <summary>The name the grafted copy carries under the host's visual.</summary>
            public string DonorName;
            public Vector3 PositionOffset;
            public Vector3 RotationOffset;
            /// <summary>Point in the host visual's space the graft turns and scales about; null = the centre of the donor's meshes.</summary>
            public Vector3? RotationPivotOverride;
            public float Scale;

            /// <summary>Inactive copy of the donor's visual, made by BuildTemplates.</summary>
            internal GameObject Template;
            internal Vector3 MeshCentre;
        }

        private class Attachment
        {
            public Graft Graft;
            public Transform Host;
            public GameObject Instance;
        }

        private static readonly List<Graft> _grafts = new List<Graft>();
        private static readonly List<Attachment> _attached = new List<Attachment>();
        /// <summary>Instance IDs of every live grafted copy, for IsGraftedInstance.</summary>
        private static readonly HashSet<int> _instanceIDs = new HashSet<int>();

        private float _nextSync;

        public static void Register(int hostID, int donorID, string label, EquipmentSlot.EquipmentSlotIDs slot,
            string donorName, Vector3 positionOffset, Vector3 rotationOffset, float scale, Vector3? rotationPivotOverride)
        {
            _grafts.Add(new Graft
            {
                HostID = hostID,
                DonorID = donorID,
                Label = label ?? ("item " + hostID),
                Slot = slot,
                DonorName = string.IsNullOrEmpty(donorName) ? ("Graft_" + donorID) : donorName,
                PositionOffset = positionOffset,
                RotationOffset = rotationOffset,
                RotationPivotOverride = rotationPivotOverride,
                Scale = scale > 0f ? scale : 1f,
            });
        }

        /// <summary>Copies every registered donor's visual into an inactive template. Runs after the pack is loaded.</summary>
        public static void BuildTemplates()
        {
            int built = 0;
            foreach (Graft graft in _grafts)
            {
                if (BuildTemplate(graft)) built++;
            }
            Plugin.Log?.LogMessage("[Graft] Built " + built + " of " + _grafts.Count + " graft template(s).");
        }

        public static Graft Find(int hostID, int donorID)
        {
            foreach (Graft graft in _grafts)
            {
                if (graft.HostID == hostID && graft.DonorID == donorID) return graft;
            }
            return null;
        }

        /// <summary>Replaces every worn copy of the graft with a fresh one at its current offsets.</summary>
        public static void RebuildAndReattach(Graft graft)
        {
            if (graft == null) return;
            if (graft.Template == null && !BuildTemplate(graft)) return;

            for (int i = _attached.Count - 1; i >= 0; i--)
            {
                Attachment a = _attached[i];
                if (a.Graft != graft) continue;
                Transform host = a.Host;
                Detach(i);
                if (host != null) Attach(graft, host);
            }
        }

        /// <summary>True when the transform belongs to a grafted copy rather than to the host's own visual.</summary>
        public static bool IsGraftedInstance(Transform t)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                if (_instanceIDs.Contains(cur.gameObject.GetInstanceID())) return true;
            }
            return false;
        }

        private void Update()
        {
            if (_grafts.Count == 0) return;
            if (Time.time < _nextSync) return;
            _nextSync = Time.time + SyncIntervalSeconds;

            CoopGate.Guard("GraftedVisuals", Sync);
        }

        /// <summary>Attaches grafts to newly worn hosts and removes them from visuals no longer worn by the host.</summary>
        private static void Sync()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return;

            HashSet<Attachment> keep = new HashSet<Attachment>();
            foreach (Character c in cm.Characters.Values)
            {
                if (c == null || c.Inventory == null || c.Inventory.Equipment == null) continue;
                foreach (Graft graft in _grafts)
                {
                    if (graft.Template == null) continue;
                    Item item = c.Inventory.Equipment.GetEquippedItem(graft.Slot);
                    if (item == null || item.ItemID != graft.HostID) continue;
                    ItemVisual visual = item.CurrentVisual;
                    if (visual == null) continue;

                    Attachment found = FindAttachment(graft, visual.transform);
                    if (found == null) found = Attach(graft, visual.transform);
                    if (found != null) keep.Add(found);
                }
            }

            // The game reuses visual objects, so a copy left on a visual that no longer shows
            // the host would turn up on some other item.
            for (int i = _attached.Count - 1; i >= 0; i--)
            {
                if (!keep.Contains(_attached[i])) Detach(i);
            }
        }

        private static Attachment FindAttachment(Graft graft, Transform host)
        {
            foreach (Attachment a in _attached)
            {
                if (a.Graft == graft && a.Host == host && a.Instance != null) return a;
            }
            return null;
        }

        private static Attachment Attach(Graft graft, Transform host)
        {
            GameObject instance = Object.Instantiate(graft.Template, host, false);
            instance.name = graft.DonorName;
            // Registered before the bones are bound, so the copy's own skeleton is not taken
            // for the host's.
            _instanceIDs.Add(instance.GetInstanceID());
            Place(graft, instance.transform);
            BindBones(instance.transform, host);
            instance.SetActive(true);

            Attachment a = new Attachment { Graft = graft, Host = host, Instance = instance };
            _attached.Add(a);
            return a;
        }

        private static void Detach(int index)
        {
            Attachment a = _attached[index];
            _attached.RemoveAt(index);
            if (a.Instance == null) return;
            _instanceIDs.Remove(a.Instance.GetInstanceID());
            Object.Destroy(a.Instance);
        }

        /// <summary>
        /// Scales and turns the copy about its pivot, then shifts it by the position offset; all
        /// in the host visual's space.
        /// </summary>
        private static void Place(Graft graft, Transform t)
        {
            Quaternion rotation = Quaternion.Euler(graft.RotationOffset);
            Vector3 pivot = graft.RotationPivotOverride ?? graft.MeshCentre;
            t.localScale = Vector3.one * graft.Scale;
            t.localRotation = rotation;
            t.localPosition = pivot - rotation * (pivot * graft.Scale) + graft.PositionOffset;
        }

        /// <summary>
        /// Points the copy's skinned meshes at the host's bones of the same name, so they deform
        /// with the wearer; bones the host lacks keep the donor's.
        /// </summary>
        private static void BindBones(Transform graftRoot, Transform host)
        {
            SkinnedMeshRenderer[] skinned = graftRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinned.Length == 0) return;

            Dictionary<string, Transform> hostBones = new Dictionary<string, Transform>();
            foreach (SkinnedMeshRenderer smr in host.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || IsGraftedInstance(smr.transform)) continue;
                if (smr.rootBone != null && !hostBones.ContainsKey(smr.rootBone.name)) hostBones[smr.rootBone.name] = smr.rootBone;
                foreach (Transform bone in smr.bones)
                {
                    if (bone != null && !hostBones.ContainsKey(bone.name)) hostBones[bone.name] = bone;
                }
            }
            if (hostBones.Count == 0) return;

            foreach (SkinnedMeshRenderer smr in skinned)
            {
                Transform[] bones = smr.bones;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null && hostBones.TryGetValue(bones[i].name, out Transform match)) bones[i] = match;
                }
                smr.bones = bones;
                if (smr.rootBone != null && hostBones.TryGetValue(smr.rootBone.name, out Transform root)) smr.rootBone = root;
            }
        }

        private static bool BuildTemplate(Graft graft)
        {
            Item donor = ResourcesPrefabManager.Instance.GetItemPrefab(graft.DonorID);
            if (donor == null)
            {
                Plugin.Log?.LogMessage("[Graft] '" + graft.Label + "': donor item " + graft.DonorID + " not found - skipped.");
                return false;
            }

            // The pack's own clone first, so the donor's custom textures come along; else the
            // game's visual prefab.
            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(donor);
            Transform source = link != null ? link.ItemVisuals : null;
            if (source == null) source = ResourcesPrefabManager.Instance.GetItemVisualPrefab(donor.VisualPrefabPath);
            if (source == null)
            {
                Plugin.Log?.LogMessage("[Graft] '" + graft.Label + "': donor " + graft.DonorID + " has no visual - skipped.");
                return false;
            }

            if (graft.Template != null) Object.Destroy(graft.Template);

            GameObject template = Object.Instantiate(source.gameObject);
            template.SetActive(false);
            Object.DontDestroyOnLoad(template);
            template.name = graft.DonorName;
            template.transform.localPosition = Vector3.zero;
            template.transform.localRotation = Quaternion.identity;
            template.transform.localScale = Vector3.one;

            // The copy is scenery on the host: no second ItemVisual for the game to find, and no
            // physics to collide with the wearer.
            foreach (ItemVisual iv in template.GetComponentsInChildren<ItemVisual>(true)) Object.DestroyImmediate(iv);
            foreach (Rigidbody rb in template.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
            foreach (Collider col in template.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);

            graft.Template = template;
            graft.MeshCentre = MeshCentre(template.transform);
            Plugin.Log?.LogMessage("[Graft] '" + graft.Label + "': " + donor.Name + " (" + graft.DonorID + ") ready to graft onto "
                + graft.HostID + " as '" + graft.DonorName + "', default pivot " + graft.MeshCentre + ".");
            return true;
        }

        /// <summary>Centre of the template's mesh bounds in its root's space; the root's origin when it has no mesh.</summary>
        private static Vector3 MeshCentre(Transform root)
        {
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;

            void Include(Transform t, Mesh mesh)
            {
                if (mesh == null) return;
                Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 p = root.InverseTransformPoint(t.TransformPoint(corner));
                    if (!any) { min = p; max = p; any = true; }
                    else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                }
            }

            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true)) Include(mf.transform, mf.sharedMesh);
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Include(smr.transform, smr.sharedMesh);
            return any ? (min + max) * 0.5f : Vector3.zero;
        }
    }
}
