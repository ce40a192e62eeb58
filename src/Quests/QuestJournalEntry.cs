/*
 * Wraps one quest journal entry for the SideLoader library. Build turns the public fields into an
 * SL_Quest template, applies it and logs whether the resulting item prefab carries every objective
 * signature. Grant gives the entry to the first local character's quest knowledge, and Remove
 * takes it back. ShowObjective, Complete and SuppressPendingNotification then act on that held
 * copy's QuestProgress. Each of these finds the copy through Get, which caches it in _granted
 * until Forget or Remove clears it, so Build must run before Grant, and Grant before the line and
 * completion calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    // One mod-owned journal entry: defines itself as a quest item and knows how to give itself
    // to the local character, unlock its objective lines and mark itself completed.
    public class QuestJournalEntry
    {
        /// <summary>
        /// Pairs an objective's UID with its text. Build uses the UID as the log signature UID, and
        /// ShowObjective looks the signature up by the same string.
        /// </summary>
        public class Objective
        {
            public string UID;
            public string Text;

            public Objective(string uid, string text)
            {
                UID = uid;
                Text = text;
            }
        }

        /// <summary>
        /// Passed to the template as Target_ItemID, while ItemID becomes New_ItemID. Every lookup
        /// in this class uses ItemID only.
        /// </summary>
        public int TemplateID = 7011620;
        public int ItemID;
        public string Name;
        public string Description;
        public Objective[] Objectives = new Objective[0];
        public bool IsSideQuest = true;

        private SL_Quest _template;
        /// <summary>
        /// Cached held copy of the entry, set by Get or Grant and cleared by Forget or Remove.
        /// </summary>
        private Quest _granted;
        /// <summary>
        /// Objective UIDs already warned about, so each failing UID is logged once until it
        /// succeeds.
        /// </summary>
        private readonly HashSet<string> _complained = new HashSet<string>();
        /// <summary>
        /// Static, so the missing-fields notice is logged once per process across all entries, not
        /// once per entry.
        /// </summary>
        private static bool _warnedAboutFields;

        // ---------- defining ----------

        public void Build()
        {
            // Signatures follow the order of the Objectives array, one per objective, all typed as
            // objectives.
            List<SL_QuestLogEntrySignature> signatures = new List<SL_QuestLogEntrySignature>();
            foreach (Objective objective in Objectives)
            {
                signatures.Add(new SL_QuestLogEntrySignature
                {
                    UID = objective.UID,
                    Text = objective.Text,
                    Type = QuestLogEntrySignatureType.Objective,
                });
            }

            _template = new SL_Quest
            {
                Target_ItemID = TemplateID,
                New_ItemID = ItemID,
                Name = Name,
                Description = Description,
                IsSideQuest = IsSideQuest,
                ItemExtensions = new SL_ItemExtension[]
                {
                    new SL_QuestProgress { LogSignatures = signatures.ToArray() },
                },
            };
            // The check runs after the template is applied so that it reads the prefab this call
            // produced.
            _template.ApplyTemplate();

            CheckBuilt();
        }

        // Reports whether the built item exists and carries all of its objective signatures.
        private void CheckBuilt()
        {
            Item built = ResourcesPrefabManager.Instance.GetItemPrefab(ItemID);

            // -1 only when the prefab is missing. A prefab without QuestProgress or a signature
            // list counts as 0. For example, 3 objectives with 2 carried signatures logs "carries
            // 2 of 3".
            int carried = -1;
            if (built != null)
            {
                QuestProgress progress = built.GetComponent<QuestProgress>();
                carried = progress != null && progress.EditorLogSignatures != null
                    ? progress.EditorLogSignatures.Count : 0;
            }

            if (built == null)
            {
                Plugin.Log?.LogWarning("[Quest] Journal entry " + ItemID + " ('" + Name + "') = MISSING - it will never appear in the journal.");
            }
            else if (carried < Objectives.Length)
            {
                Plugin.Log?.LogWarning("[Quest] Journal entry " + ItemID + " ('" + Name + "') = built, but carries " + carried + " of " + Objectives.Length + " objective signature(s) - the missing lines can never appear.");
            }
            else
            {
                Plugin.Log?.LogMessage("[Quest] Journal entry " + ItemID + " ('" + Name + "') = OK (" + carried + " objective line(s)).");
            }
        }

        // ---------- holding ----------

        private static CharacterQuestKnowledge Knowledge
        {
            get
            {
                // Only the first local character is used, and null is returned until it and its
                // inventory exist.
                Character character = CharacterManager.Instance != null
                    ? CharacterManager.Instance.GetFirstLocalCharacter()
                    : null;
                if (character == null || character.Inventory == null) return null;
                return character.Inventory.QuestKnowledge;
            }
        }

        public bool IsPresent { get { return Get() != null; } }

        public Quest Get()
        {
            // A cached copy is returned without asking the knowledge again, so it can outlive a
            // character change until Forget is called.
            if (_granted != null) return _granted;

            CharacterQuestKnowledge knowledge = Knowledge;
            if (knowledge == null || !knowledge.IsItemLearned(ItemID)) return null;

            _granted = knowledge.GetItemFromItemID(ItemID) as Quest;
            return _granted;
        }

        public void Forget() { _granted = null; }

        // ---------- giving ----------

        public void Grant()
        {
            CharacterQuestKnowledge knowledge = Knowledge;
            // Does nothing when no character is ready or the entry is already learned, so repeated
            // calls never add a duplicate.
            if (knowledge == null || knowledge.IsItemLearned(ItemID)) return;

            Quest quest = ItemManager.Instance.GenerateItemNetwork(ItemID) as Quest;
            if (quest == null)
            {
                Plugin.Log?.LogError("[Quest] Could not generate journal entry " + ItemID + " ('" + Name + "') - it will not appear.");
                return;
            }

            // The new item is parented under the knowledge object before it is added to it.
            quest.transform.SetParent(knowledge.transform);
            knowledge.AddItem(quest);
            _granted = quest;

            QuestProgress progress = quest.GetComponent<QuestProgress>();
            // EnableQuest runs only when the component exists. The log below reports the case
            // where it does not.
            if (progress != null) progress.EnableQuest();

            if (progress == null)
            {
                Plugin.Log?.LogMessage("[Quest] Journal entry '" + Name + "' added - BUT IT HAS NO QuestProgress, so no objective line can ever appear on it.");
            }
            else
            {
                Plugin.Log?.LogMessage("[Quest] Journal entry '" + Name + "' added.");
            }
        }

        public void Remove()
        {
            CharacterQuestKnowledge knowledge = Knowledge;
            if (knowledge == null || !knowledge.IsItemLearned(ItemID)) return;

            // Learned but not retrievable is treated as nothing to remove, and the cache is left
            // as it is.
            Item item = knowledge.GetItemFromItemID(ItemID);
            if (item == null) return;

            // The item is taken out of the knowledge before its game object is destroyed, and the
            // cache is cleared afterwards.
            knowledge.RemoveItem(item);
            UnityEngine.Object.Destroy(item.gameObject);
            _granted = null;

            Plugin.Log?.LogMessage("[Quest] Journal entry '" + Name + "' removed.");
        }

        // ---------- lines and completion ----------

        // Unlock one objective line.  Safe to repeat - a line already in the requested state is
        // left alone.
        public void ShowObjective(string objectiveUID, bool completed)
        {
            QuestProgress progress = Progress();
            if (progress == null)
            {
                // HashSet.Add returns true only the first time, which limits the warning to one
                // per objective UID.
                if (_complained.Add(objectiveUID))
                {
                    Plugin.Log?.LogWarning("[Quest] '" + Name + "': cannot show objective '" + objectiveUID + "' - the player's copy of the entry has no QuestProgress (present in journal: " + IsPresent + "). The page will be blank.");
                }
                return;
            }

            QuestLogEntrySignature signature = progress.GetLogSignature(new UID(objectiveUID));
            if (signature == null)
            {
                if (_complained.Add(objectiveUID))
                {
                    Plugin.Log?.LogWarning("[Quest] '" + Name + "': objective '" + objectiveUID + "' is not in the entry's log signatures - it was never applied to item " + ItemID + ", so this line can never appear.");
                }
                return;
            }
            // Success clears the complaint, so a later failure for this UID warns again.
            _complained.Remove(objectiveUID);

            QuestLogEntry existing = ExistingLine(progress, signature.UID);
            // Skips the update when the line already exists in the requested state. For example,
            // an existing open line with completed=true falls through and is updated.
            if (existing != null && existing.IsCompleted == completed) return;

            progress.UpdateLogEntry(signature.UID, false, signature, completed);
        }

        // Cancels the pending "log updated" notification of this entry and marks it up to date.
        public void SuppressPendingNotification()
        {
            QuestProgress progress = Progress();
            if (progress == null) return;

            try
            {
                FieldInfo pendingField = Field("m_notificationPending");
                FieldInfo requiredField = Field("m_notificationRequired");

                // Neither flag is written unless both exist as bool fields, so the notification is
                // never half-cancelled.
                if (pendingField == null || requiredField == null)
                {
                    if (!_warnedAboutFields)
                    {
                        _warnedAboutFields = true;
                        Plugin.Log?.LogMessage("[Quest] QuestProgress does not expose the notification flags under the expected names - the log-updated toast will show on load. Harmless, and safer than half-cancelling it.");
                    }
                    return;
                }

                // The scheduled notification call is cancelled, both flags are cleared, and only
                // then is the entry marked up to date.
                progress.CancelInvoke("DelayedUpdateNotification");
                pendingField.SetValue(progress, false);
                requiredField.SetValue(progress, false);
                progress.SetIsUpToDate();
            }
            catch (Exception e)
            {
                // A reflection failure is logged as a message rather than a warning, and the
                // notification is left to show.
                Plugin.Log?.LogMessage("[Quest] '" + Name + "': could not stand down the log-updated notification (" + e.Message + ") - it will show, harmlessly.");
            }
        }

        private static FieldInfo Field(string fieldName)
        {
            FieldInfo field = typeof(QuestProgress).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            // A field with the right name but a non-bool type is treated as absent.
            return field != null && field.FieldType == typeof(bool) ? field : null;
        }

        private static QuestLogEntry ExistingLine(QuestProgress progress, UID signatureUID)
        {
            // A linear scan that returns the first non-null entry whose signature UID matches, or
            // null when there is no progress or no entries.
            IList<QuestLogEntry> entries = progress != null ? progress.LogEntries : null;
            if (entries == null) return null;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && entries[i].SignatureUID == signatureUID) return entries[i];
            }
            return null;
        }

        public void Complete()
        {
            QuestProgress progress = Progress();
            // Does nothing when the entry is not held or has no QuestProgress.
            if (progress != null) progress.SetIsCompleted(true);
        }

        private QuestProgress Progress()
        {
            Quest quest = Get();
            // Goes through Get, so it uses the cached copy when one is set.
            return quest != null ? quest.GetComponent<QuestProgress>() : null;
        }
    }
}
