/*
 * Shows glowing eye effects on local players while they carry a given item. Each component's
 * Update runs a sweep at most once per CheckIntervalSeconds through CoopGate.Guard. For each local
 * player, the sweep compares whether the item is in the inventory with whether eyes are open in
 * the static _open map, and on a mismatch it calls SetLocal and passes the same change to CoopVFX.
 * SetLocal closes any previous effects, then attaches one object per Eyes entry, parented to the
 * head bone when one is found, and records them under the character's UID.
 */
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt
{
    // The Watcher eyes, as a talisman anyone can wear.
    //
    // Carrying it is all that matters. Detection comes only from ticks on
    // characters flagged IsLocalPlayer.
    public class WatcherEyesTalisman : MonoBehaviour
    {
        /// <summary>
        /// Negative ID of the carried item; Carrying and Count look it up in the inventory.
        /// </summary>
        public const int ItemID = -1915;
        public const float CheckIntervalSeconds = 1f;
        /// <summary>
        /// Hex colour used as the GhostEyes tint, paired with WatcherGlow as its glow boost.
        /// </summary>
        public const string WatcherPurple = "9a04f1";
        public const float WatcherGlow = 2f;
        /// <summary>
        /// Counted only for the diagnostic report and never for the on/off decision.
        /// </summary>
        public const int ClonedFromItemID = 6000040;
        const float ReportIntervalSeconds = 10f;

        // ---- the eyes ----------------------------------------------------------
        //
        // Offsets are in the local space of whatever the Anchor transform is.
        //
        // Enabling WatcherEyesTalisman.Diagnostic logs the head bone's name.

        public enum Anchor { Head, Body }

        /// <summary>
        /// One effect to spawn. Name is passed to EndlessVFX.AttachTo, Side, Height and Forward
        /// become localPosition as (x, y, z), and Rotation is in Euler degrees.
        /// </summary>
        public class Eye
        {
            public string Name;
            public Anchor PinnedTo;
            public float Height;
            public float Forward;
            public float Side;
            public Vector3 Rotation = Vector3.zero;
            public float Scale = 1f;
            public float Opacity = 1f;
            public string TintHex;         // null keeps the authored glow colour
            public float GlowBoost = 1f;

            public Eye(string name) { Name = name; }
        }

        public static readonly Eye[] Eyes = new Eye[]
        {
            new Eye("GhostEyes")
            {
                // PinnedTo defaults to Head, so this -1.675 height is measured in the head bone's
                // space.
                Height = -1.675f,
                Forward = 0.005f,
                Side = 0f,
                Scale = 1f,
                Opacity = 0.8f,
                TintHex = WatcherPurple,
                GlowBoost = WatcherGlow
            },
        };

        /// <summary>
        /// When true, Sweep logs once whether the item exists and reports each player every
        /// ReportIntervalSeconds, and AnchorFor logs the head bone name once.
        /// </summary>
        public static bool Diagnostic = false;

        /// <summary>
        /// Maps a character's UID string to the objects spawned for it; a non-empty list means the
        /// eyes are showing.
        /// </summary>
        static readonly Dictionary<string, List<GameObject>> _open = new Dictionary<string, List<GameObject>>();
        /// <summary>
        /// Per instance, so each component paces its own sweeps, while the map they update is
        /// shared.
        /// </summary>
        float _nextCheck;

        void Update()
        {
            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckIntervalSeconds;

            CoopGate.Guard("WatcherEyesTalisman", Sweep);
        }

        /// <summary>
        /// Static, so the diagnostic timing and the one-time messages hold across all instances.
        /// </summary>
        static float _nextReport;
        static bool _saidHello;
        static string _bone;

        // How long a missing item is given for SideLoader to catch up before it counts
        // as a real failure.
        const float ItemGraceSeconds = 60f;

        static void Sweep()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null)
            {
                return;
            }

            // Time.time counts from game start, so the warning can only fire after 60 seconds with
            // no item. Either branch sets _saidHello, so at most one of these messages is ever
            // logged.
            if (Diagnostic && !_saidHello)
            {
                // The most useful single fact this class can report: whether SideLoader
                // actually produced an item.
                Item probe = null;
                // An exception during the lookup is treated the same as a missing item.
                try
                {
                    probe = ResourcesPrefabManager.Instance.GetItemPrefab(ItemID);
                }
                catch
                {
                }
                if (probe != null)
                {
                    _saidHello = true;
                    Plugin.Log?.LogMessage("[WatcherEyes] Item " + ItemID + " loaded as '" + probe.Name + "'.");
                }
                else if (Time.time > ItemGraceSeconds)
                {
                    _saidHello = true;
                    Plugin.Log?.LogWarning("[WatcherEyes] Item " + ItemID + " still does not exist after " + ItemGraceSeconds + "s - SideLoader never applied its XML, so it cannot be carried and nothing here will ever fire.");
                }
            }

            // Decided once per sweep, so every local player is reported in the same pass.
            bool report = Diagnostic && Time.time >= _nextReport;
            if (report)
            {
                _nextReport = Time.time + ReportIntervalSeconds;
            }

            foreach (Character character in cm.Characters.Values)
            {
                if (character == null || !character.IsLocalPlayer)
                {
                    continue;
                }

                // A character whose UID cannot be read is skipped for this sweep.
                string uid;
                try
                {
                    uid = character.UID.ToString();
                }
                catch
                {
                    continue;
                }

                bool carrying = Carrying(character);
                // A missing key, a null list and an empty list all count as closed.
                bool open = _open.ContainsKey(uid) && _open[uid] != null && _open[uid].Count > 0;

                if (report)
                {
                    Plugin.Log?.LogMessage("[WatcherEyes] " + character.Name + ": talisman=" + Count(character, ItemID)
                        + " ghostEye=" + Count(character, ClonedFromItemID) + " showing=" + open);
                }

                // Work happens only on a change, so a steady state costs one inventory count per
                // player per sweep.
                if (carrying == open)
                {
                    continue;
                }

                SetLocal(character, carrying);
                CoopVFX.SetWatcherEyes(uid, carrying);
            }
        }

        static bool Carrying(Character character)
        {
            return Count(character, ItemID) > 0;
        }

        /// <summary>
        /// An exception or a missing inventory yields 0, which reads as not carrying.
        /// </summary>
        static int Count(Character character, int itemID)
        {
            try
            {
                return character.Inventory != null ? character.Inventory.ItemCount(itemID) : 0;
            }
            catch
            {
                return 0;
            }
        }

        // ---- attaching ---------------------------------------------------------

        // Shows the eyes on `character`, closing whatever was open.
        public static void SetLocal(Character character, bool on)
        {
            // With on false this only closes. With on true any existing set is destroyed and
            // rebuilt, so repeated calls never stack effects.
            if (character == null)
            {
                return;
            }

            string uid;
            try
            {
                uid = character.UID.ToString();
            }
            catch
            {
                return;
            }

            Close(uid);
            if (!on)
            {
                return;
            }

            List<GameObject> opened = new List<GameObject>();
            // Entries with no name, and effects that fail to attach, are skipped, so fewer objects
            // than Eyes.Length may open.
            for (int i = 0; i < Eyes.Length; i++)
            {
                Eye eye = Eyes[i];
                if (eye == null || string.IsNullOrEmpty(eye.Name))
                {
                    continue;
                }

                GameObject obj = EndlessVFX.AttachTo(eye.Name, character, eye.Scale, 0f, null, 0f, eye.Opacity);
                if (obj == null)
                {
                    continue;
                }

                Transform anchor = AnchorFor(character, eye.PinnedTo);
                if (anchor != null)
                {
                    // false keeps the local values, which are overwritten just below anyway; with
                    // no anchor the offsets apply relative to whatever parent AttachTo gave the
                    // object.
                    obj.transform.SetParent(anchor, false);
                }
                obj.transform.localPosition = new Vector3(eye.Side, eye.Height, eye.Forward);
                obj.transform.localRotation = Quaternion.Euler(eye.Rotation);

                if (!string.IsNullOrEmpty(eye.TintHex))
                {
                    SpectralGlowRecolour.RecolourGlow(
                        obj.transform,
                        null,
                        ItemVisualCleanup.Hex(eye.TintHex),
                        "WatcherEyes/" + eye.Name,
                        eye.GlowBoost,
                        true);
                }

                opened.Add(obj);
            }

            // Nothing is recorded when no effect opened, so the next sweep still sees the eyes as
            // closed and tries again.
            if (opened.Count == 0)
            {
                return;
            }

            _open[uid] = opened;
            Plugin.Log?.LogMessage("[WatcherEyes] Opened on " + character.Name + " (" + opened.Count + " of " + Eyes.Length + " effect(s)).");
        }

        // Anchored to the HEAD BONE, not the body transform. The body root is only
        // used when the head bone cannot be found.
        static Transform AnchorFor(Character character, Anchor anchor)
        {
            // Body anchors return null, leaving the parenting that AttachTo chose.
            if (anchor != Anchor.Head)
            {
                return null;
            }

            Transform head = null;
            try
            {
                // GetBoneTransform finds bones only on humanoid rigs; any exception leaves head
                // null.
                if (character.Animator != null)
                {
                    head = character.Animator.GetBoneTransform(HumanBodyBones.Head);
                }
            }
            catch
            {
            }

            if (head != null)
            {
                // _bone only gates this message, so the bone name is logged once.
                if (Diagnostic && _bone == null)
                {
                    _bone = head.name;
                    Plugin.Log?.LogMessage("[WatcherEyes] Head bone is '" + head.name + "' - the offsets are in ITS local space, not the character's.");
                }
                return head;
            }

            Plugin.Log?.LogMessage("[WatcherEyes] " + character.Name + " has no head bone - the eyes stay on the body root and will not follow head movement.");
            return null;
        }

        static void Close(string uid)
        {
            if (!_open.TryGetValue(uid, out List<GameObject> opened))
            {
                return;
            }
            // The entry is removed even when its list is null.
            _open.Remove(uid);

            if (opened == null)
            {
                return;
            }
            for (int i = 0; i < opened.Count; i++)
            {
                if (opened[i] != null)
                {
                    // Destroy is deferred to the end of the current frame rather than happening
                    // immediately.
                    Object.Destroy(opened[i]);
                }
            }
        }

        public static void CloseFor(string uid)
        {
            // Null or empty UIDs are ignored.
            if (!string.IsNullOrEmpty(uid))
            {
                Close(uid);
            }
        }
    }
}
