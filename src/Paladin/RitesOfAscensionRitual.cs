using System;
using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.Quests;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The rite itself, whoever performs it: a timed run of steps around the performer, after
    /// which the catalyst is consumed into the Exalted Blade in the performer's hands, the
    /// performer is branded with Ascendant's Mark and Completed is raised. A performer who dies
    /// mid-rite completes nothing.
    /// </summary>
    public static class RitesOfAscensionRitual
    {
        /// <summary>Euler angles that turn a prefab's forward axis to point straight up.</summary>
        public static readonly Vector3 Up_FromForward = new Vector3(-90f, 0f, 0f);

        public class Step
        {
            public string Label;
            /// <summary>Seconds this step holds before the next one begins.</summary>
            public float Duration;
            public string VFX;
            public float Height;
            /// <summary>Fire the VFX upward from above the performer instead of on them.</summary>
            public bool Upward;
            public Color? Tint;
            /// <summary>A GlobalAudioManager sound name, or null.</summary>
            public string Sound;

            public Step(string label, float duration, string vfx, float height = 0f,
                        bool upward = false, Color? tint = null, string sound = null)
            {
                Label = label;
                Duration = duration;
                VFX = vfx;
                Height = height;
                Upward = upward;
                Tint = tint;
                Sound = sound;
            }
        }

        private static readonly Color Radiance = new Color(1f, 0.97f, 0.9f, 0.8f);

        public static readonly Step[] Steps =
        {
            new Step("The leyline stirs beneath the performer", 3f, "VFXForceRaise", sound: "SFX_SKILL_ShieldCharge_Whoosh"),
            new Step("The catalyst answers", 3f, "VFXBoonBolt", 1f, tint: Radiance),
            new Step("Light climbs the leyline", 3.5f, "ForcePush", 1.4f, upward: true, tint: Radiance),
            new Step("Ascension", 3f, "VFXRunicBlade", 0f, tint: DivineSmiteVFXEffect.WhiteGold),
        };

        public static float TotalDuration
        {
            get
            {
                float total = 0f;
                foreach (Step s in Steps) total += s.Duration;
                return total;
            }
        }

        public static event Action<Character> Completed;

        private static readonly HashSet<string> _performing = new HashSet<string>();

        public static void Perform(Character performer)
        {
            if (performer == null) return;
            string uid = performer.UID.ToString();
            // A second cast while the first is still running is ignored, so the rite never
            // completes twice for one performance.
            if (!_performing.Add(uid))
            {
                Plugin.Log?.LogMessage("[Rites] " + performer.Name + " is already performing the rite.");
                return;
            }
            Plugin.Log?.LogMessage("[Rites] " + performer.Name + " begins the rite (" + Steps.Length + " steps, " + TotalDuration.ToString("0.0") + "s).");
            QuestDirector.Run(PerformRoutine(performer, uid));
        }

        private static IEnumerator PerformRoutine(Character performer, string uid)
        {
            for (int i = 0; i < Steps.Length; i++)
            {
                if (performer == null || !performer.Alive)
                {
                    _performing.Remove(uid);
                    Plugin.Log?.LogMessage("[Rites] The performer fell during step " + (i + 1) + " - the rite is broken.");
                    yield break;
                }
                PlayStep(Steps[i], performer);
                yield return new WaitForSeconds(Steps[i].Duration);
            }

            _performing.Remove(uid);
            if (performer == null || !performer.Alive)
            {
                Plugin.Log?.LogMessage("[Rites] The performer fell as the rite ended - nothing completed.");
                yield break;
            }

            int consumed = DestroyEveryCatalyst(performer);
            // The consumed catalyst becomes the Exalted Blade in the performer's hands.
            if (consumed > 0)
                performer.Inventory.EquipInstantiate(ResourcesPrefabManager.Instance.GetItemPrefab(ConfluxBattle.ExaltedBladeID) as Equipment);
            AscendantsMarkPassive.Apply(performer);
            Plugin.Log?.LogMessage("[Rites] " + performer.Name + " completed the rite (" + consumed + " catalyst(s) consumed).");
            Completed?.Invoke(performer);
        }

        private static void PlayStep(Step step, Character performer)
        {
            Plugin.Log?.LogMessage("[Rites] " + step.Label + ".");
            if (!string.IsNullOrEmpty(step.VFX))
            {
                if (step.Upward)
                {
                    Vector3 pos = performer.transform.position + Vector3.up * step.Height;
                    CoopVFX.PlayAt(step.VFX, pos, step.Tint, step.Duration + 1f, Quaternion.Euler(Up_FromForward));
                }
                else
                {
                    CoopVFX.PlayOn(step.VFX, performer, step.Tint, step.Duration + 1f, step.Height);
                }
            }
            if (!string.IsNullOrEmpty(step.Sound))
                CoopVFX.PlaySoundAt(step.Sound, performer.transform.position);
        }

        /// <summary>
        /// Destroys every catalyst the character holds, equipped or carried; returns how many.
        /// </summary>
        public static int DestroyEveryCatalyst(Character character)
        {
            if (character == null || character.Inventory == null || ItemManager.Instance == null) return 0;
            int catalystID = RitesOfAscensionRequirements.RequiredWeaponID;
            // Collected by UID first, so an item found both equipped and owned is destroyed once.
            var uids = new HashSet<string>();
            try
            {
                EquipmentSlot[] slots = character.Inventory.Equipment != null ? character.Inventory.Equipment.EquipmentSlots : null;
                if (slots != null)
                {
                    foreach (EquipmentSlot slot in slots)
                    {
                        if (slot != null && slot.EquippedItem != null && slot.EquippedItem.ItemID == catalystID)
                            uids.Add(slot.EquippedItem.UID);
                    }
                }
                List<Item> owned = character.Inventory.GetOwnedItems(catalystID);
                if (owned != null)
                {
                    foreach (Item item in owned)
                        if (item != null) uids.Add(item.UID);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Rites] Could not read " + character.Name + "'s catalysts: " + e.Message);
            }

            foreach (string itemUID in uids) ItemManager.Instance.DestroyItem(itemUID);
            return uids.Count;
        }
    }
}
