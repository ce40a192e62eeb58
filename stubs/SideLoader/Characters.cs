// Stand-in for SideLoader so the plug-in can run here: character templates, their spawning, trainers' skill trees and the template registry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader
{
    public enum CharSaveType { Scene, Temporary }

    public class SL_Character
    {
        public class VisualData
        {
            public Character.Gender Gender;
            public int SkinIndex;
            public int HeadVariationIndex;
            public int HairStyleIndex;
            public int HairColorIndex;
        }

        public event Action<Character, string> OnSpawn;

        public string UID;
        public string Name;
        public CharSaveType SaveType = CharSaveType.Temporary;
        public string SceneToSpawn;
        public Vector3 SpawnPosition;
        public Vector3 SpawnRotation;
        public Character.SpellCastType StartingPose = Character.SpellCastType.NONE;
        public Character.Factions? Faction;
        public float? Health;
        public float? HealthRegen;
        public int? Weapon_ID;
        public int? Shield_ID;
        public int? Helmet_ID;
        public int? Chest_ID;
        public int? Boots_ID;
        public int? Backpack_ID;
        public VisualData CharacterVisualsData;
        public SL_CharacterAI AI;

        public void ApplyTemplate()
        {
            if (string.IsNullOrEmpty(UID))
            {
                SL.LogWarning("SL_Character '" + Name + "' has no UID; it is not registered.");
                return;
            }
            CustomCharacters.Templates[UID] = this;
        }

        /// <summary>
        /// The character is built on this machine only, and extraRpcData goes straight to the local
        /// OnSpawn handlers. SideLoader sends the spawn to the other clients as an RPC.
        /// </summary>
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID = null, string extraRpcData = null)
        {
            string uid = string.IsNullOrEmpty(characterUID) ? UID : characterUID;
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null)
            {
                SL.LogWarning("SL_Character '" + UID + "': no CharacterManager, the spawn is refused.");
                return null;
            }
            if (manager.GetCharacter(uid) != null)
            {
                SL.LogWarning("SL_Character '" + UID + "': a character with the UID '" + uid + "' already exists, the spawn is refused.");
                return null;
            }
            Character character = Character.Create(Name ?? UID, position, false, Faction ?? Character.Factions.NONE);
            manager.RemoveCharacter(character);
            At.SetField(character, "m_uid", new UID(uid));
            manager.AddCharacter(character);
            character.SetName(Name ?? UID);
            character.transform.rotation = Quaternion.Euler(rotation);
            CustomCharacters.Spawned.Add(character);
            try
            {
                ApplyToCharacter(character, false);
            }
            catch (Exception ex)
            {
                SL.LogWarning("SL_Character '" + UID + "': applying the template failed:");
                SL.LogInnerException(ex);
            }
            if (OnSpawn != null)
            {
                foreach (Action<Character, string> handler in OnSpawn.GetInvocationList())
                {
                    try
                    {
                        handler(character, extraRpcData);
                    }
                    catch (Exception ex)
                    {
                        SL.LogInnerException(ex);
                    }
                }
            }
            return character;
        }

        public virtual void ApplyToCharacter(Character character, bool loadingFromSave)
        {
            if (Faction != null)
            {
                character.Faction = Faction.Value;
            }
            SetStats(character);
            if (CharacterVisualsData != null)
            {
                CharacterVisuals visuals = character.GetComponentInChildren<CharacterVisuals>(true);
                if (visuals != null)
                {
                    Reflect.CopyFields(CharacterVisualsData, visuals, null);
                }
            }
            foreach (int? id in new[] { Weapon_ID, Shield_ID, Helmet_ID, Chest_ID, Boots_ID, Backpack_ID })
            {
                Equip(character, id ?? -1);
            }
            AI?.Apply(character);
            if (StartingPose != Character.SpellCastType.NONE)
            {
                character.CastSpell(StartingPose, character.gameObject, Character.SpellCastModifier.Immobilized, 1, -1f);
            }
        }

        public virtual void SetStats(Character character)
        {
            CharacterStats stats = character.Stats;
            if (stats == null)
            {
                return;
            }
            if (Health != null)
            {
                SetStat(stats, Health.Value, "m_maxHealthStat");
            }
            if (HealthRegen != null)
            {
                SetStat(stats, HealthRegen.Value, "m_healthRegen");
            }
            stats.UpdateStats();
            stats.FullHealth();
        }

        private static void SetStat(CharacterStats stats, float value, string field)
        {
            if (At.GetField(stats, field) is Stat stat)
            {
                stat.BaseValue = value;
            }
        }

        private static void Equip(Character character, int itemID)
        {
            if (itemID == -1 || itemID == 0)
            {
                return;
            }
            if (ResourcesPrefabManager.Instance.GetItemPrefab(itemID) is Equipment prefab)
            {
                CharacterInventory inventory = character.Inventory ?? character.gameObject.AddComponent<CharacterInventory>();
                inventory.EquipInstantiate(prefab);
            }
            else
            {
                SL.LogWarning("SL_Character: item " + itemID + " is missing or not equipment.");
            }
        }
    }

    [XmlInclude(typeof(SL_CharacterAIMelee))]
    public abstract class SL_CharacterAI
    {
        internal abstract void Apply(Character character);
    }

    public class SL_CharacterAIMelee : SL_CharacterAI
    {
        public bool CanDodge;
        public bool CanBlock;
        public bool CanWanderFar;
        public bool ForceNonCombat;
        public bool Wander_FollowPlayer;
        public AISWander.WanderType Wander_Type = AISWander.WanderType.Wander;
        public float Wander_Speed = 1f;

        internal override void Apply(Character character)
        {
            character.IsAI = true;
            Transform root = character.transform.Find("AI");
            if (root == null)
            {
                root = new GameObject("AI").transform;
                root.SetParent(character.transform, false);
            }
            // The brain sits on the character itself (the plug-in reads it with GetComponent);
            // its states live under the "AI" child.
            CharacterAI ai = character.GetComponent<CharacterAI>() ?? character.gameObject.AddComponent<CharacterAI>();
            if (ai.NavMeshAgent == null)
            {
                character.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
            }
            Reflect.Set(ai, CanDodge, "CanDodge");
            Reflect.Set(ai, CanBlock, "CanBlock");
            Reflect.Set(ai, ForceNonCombat, "ForceNonCombat");
            Reflect.Set(ai, CanWanderFar, "CanWanderFar");
            AISWander wander = root.GetComponentInChildren<AISWander>(true) ?? root.gameObject.AddComponent<AISWander>();
            Reflect.Set(wander, Wander_Type, "m_wanderType", "WanderType");
            Reflect.Set(wander, Wander_FollowPlayer, "AutoFollowPlayer");
            Reflect.Set(wander, Wander_Speed, "Speed", "WanderSpeed");
        }
    }

    public class SL_CharacterTrainer : SL_Character
    {
        public string InitialDialogue;
        public SL_SkillTree SkillTree;

        public override void ApplyToCharacter(Character character, bool loadingFromSave)
        {
            // InitialDialogue is never read here. SideLoader writes it into the trainer's dialogue
            // tree as its opening statement.
            base.ApplyToCharacter(character, loadingFromSave);
            GameObject template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
            if (template == null)
            {
                SL.LogWarning("SL_CharacterTrainer '" + UID + "': the game has no trainer template.");
                return;
            }
            GameObject trainer = UnityEngine.Object.Instantiate(template, character.transform);
            trainer.transform.position = character.transform.position;
            if (SkillTree != null)
            {
                SkillTree.ApplyTemplate(trainer.GetComponentInChildren<Trainer>(true));
            }
        }
    }

    // A trainer's skill tree: rows of slots teaching skills by ID for a silver cost, bound to the
    // trainer that teaches it.
    public class SL_SkillTree
    {
        public string UID;
        public string Name;
        public List<SL_SkillRow> SkillRows = new List<SL_SkillRow>();

        internal void ApplyTemplate(Trainer trainer)
        {
            trainer.Slots.Clear();
            foreach (SL_SkillRow row in SkillRows)
            {
                foreach (SL_BaseSkillSlot baseSlot in row.Slots)
                {
                    if (baseSlot is SL_SkillSlot slot)
                    {
                        trainer.Slots.Add(new Trainer.Slot
                        {
                            Row = row.RowIndex, Column = slot.ColumnIndex, SkillID = slot.SkillID, SilverCost = slot.SilverCost,
                            Breakthrough = slot.Breakthrough, Requires = slot.RequiredSkillSlot,
                        });
                    }
                }
            }
        }
    }

    public class SL_SkillRow
    {
        public int RowIndex;
        public List<SL_BaseSkillSlot> Slots = new List<SL_BaseSkillSlot>();
    }

    [XmlInclude(typeof(SL_SkillSlot))]
    public abstract class SL_BaseSkillSlot
    {
        public int ColumnIndex;
        public Vector2 RequiredSkillSlot;
    }

    public class SL_SkillSlot : SL_BaseSkillSlot
    {
        public int SkillID;
        public int SilverCost;
        public bool Breakthrough;
    }

    public static class CustomCharacters
    {
        public static readonly Dictionary<string, SL_Character> Templates = new Dictionary<string, SL_Character>();
        internal static readonly List<Character> Spawned = new List<Character>();

        /// <summary>
        /// Only the copy on this machine is removed and destroyed. SideLoader sends the destruction
        /// to the other clients as an RPC.
        /// </summary>
        public static void DestroyCharacterRPC(Character character)
        {
            if (character == null)
            {
                return;
            }
            Spawned.Remove(character);
            CharacterManager.Instance?.RemoveCharacter(character);
            UnityEngine.Object.Destroy(character.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CleanupCharacters()
        {
            foreach (Character character in Spawned.ToArray())
            {
                DestroyCharacterRPC(character);
            }
            Spawned.Clear();
        }

        internal static void OnSceneLoaded(string sceneName)
        {
            // Every character spawned from a template is destroyed on each scene load, whatever
            // its SaveType. SideLoader destroys only Temporary characters and saves Scene
            // characters with their scene.
            CleanupCharacters();
            foreach (SL_Character template in new List<SL_Character>(Templates.Values))
            {
                if (!string.IsNullOrEmpty(template.SceneToSpawn) && template.SceneToSpawn == sceneName)
                {
                    template.Spawn(template.SpawnPosition, template.SpawnRotation);
                }
            }
        }
    }
}
