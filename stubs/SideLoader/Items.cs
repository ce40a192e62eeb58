// Stand-in for SideLoader so the plug-in can run here: item, skill, quest and status templates that clone game prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader
{
    /// <summary>
    /// Templates read from XML each clone a game prefab found by Target_ItemID or
    /// TargetStatusIdentifier, and GameBridge.GameKind picks the clone's kind from the template's
    /// own class. When the new ID or identifier differs from the target, the prefab is
    /// instantiated, deactivated and kept across scene loads; otherwise the source prefab itself is
    /// edited. ApplyToItem runs down the override chain, with each subclass calling its base first.
    /// Through Reflect it sets only the nullable fields that were given, then applies effect
    /// transforms, extensions, visuals and icons before the item is registered. Failures are caught
    /// and logged, so one bad template does not stop the others.
    /// </summary>
    public class SL_Item
    {
        public string SLPackName;
        public string SubfolderName;
        public int Target_ItemID = -1;
        public int New_ItemID = -1;
        public string Name;
        public string Description;
        public bool? IsUsable;
        public Character.SpellCastType? CastType;
        public Character.SpellCastModifier? CastModifier;
        public bool? CastLocomotionEnabled;
        public float? MobileCastMovementMult;
        public int? CastSheatheRequired;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] EffectTransforms;
        public SL_ItemExtension[] ItemExtensions;
        public SL_ItemVisual ItemVisuals;

        public void ApplyTemplate()
        {
            try
            {
                int newID = New_ItemID == -1 ? Target_ItemID : New_ItemID;
                Item source = ResourcesPrefabManager.Instance.GetOrCreateItemPrefab(Target_ItemID, GameBridge.GameKind(GetType(), typeof(Item)));
                if (source == null)
                {
                    SL.LogWarning("SL_Item '" + Name + "': no prefab with the target ID " + Target_ItemID + ".");
                    return;
                }
                Item item = source;
                if (newID != Target_ItemID)
                {
                    item = UnityEngine.Object.Instantiate(source.gameObject).GetComponent<Item>();
                    item.gameObject.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(item.gameObject);
                    item.ItemID = newID;
                }
                item.gameObject.name = newID + "_" + (Name ?? source.gameObject.name);
                ApplyToItem(item);
                ResourcesPrefabManager.Instance.RegisterItem(item);
            }
            catch (Exception ex)
            {
                SL.LogWarning("SL_Item '" + Name + "' (" + New_ItemID + ") could not be applied:");
                SL.LogInnerException(ex);
            }
        }

        internal virtual void ApplyToItem(Item item)
        {
            item.SetNames(Name, Description);
            if (IsUsable != null) Reflect.Set(item, IsUsable.Value, "IsUsable", "Usable");
            if (CastType != null) Reflect.Set(item, CastType.Value, "ActivateEffectAnimType", "CastType");
            if (CastModifier != null) Reflect.Set(item, CastModifier.Value, "CastModifier");
            if (CastLocomotionEnabled != null) Reflect.Set(item, CastLocomotionEnabled.Value, "CastLocomotionEnabled");
            if (MobileCastMovementMult != null) Reflect.Set(item, MobileCastMovementMult.Value, "MobileCastMovementMult");
            if (CastSheatheRequired != null) Reflect.Set(item, CastSheatheRequired.Value, "CastSheathRequired", "CastSheatheRequired");
            if (EffectTransforms != null)
            {
                SL_EffectTransform.ApplyTransformList(item.transform, EffectTransforms, EffectBehaviour);
            }
            foreach (SL_ItemExtension ext in ItemExtensions ?? new SL_ItemExtension[0])
            {
                ext.ApplyToItem(item);
            }
            ItemVisuals?.Apply(item, SL.GetSLPack(SLPackName));
            ApplyIcons(item);
        }

        private void ApplyIcons(Item item)
        {
            SLPack pack = SL.GetSLPack(SLPackName);
            if (pack == null || string.IsNullOrEmpty(SubfolderName))
            {
                return;
            }
            string dir = Path.Combine(pack.FolderPath, "Items", SubfolderName, "Textures");
            string icon = Path.Combine(dir, "icon.png");
            if (File.Exists(icon))
            {
                Sprite sprite = CustomTextures.CreateSprite(CustomTextures.LoadTexture(icon, false, false), CustomTextures.SpriteBorderTypes.ItemIcon);
                CustomItemVisuals.GetOrAddLink(item.ItemID).ItemIcon = sprite;
            }
            string treeIcon = Path.Combine(dir, "skillicon.png");
            if (File.Exists(treeIcon))
            {
                Sprite sprite = CustomTextures.CreateSprite(CustomTextures.LoadTexture(treeIcon, false, false), CustomTextures.SpriteBorderTypes.SkillTreeIcon);
                Reflect.Set(item, sprite, "SkillTreeIcon");
            }
        }
    }

    public class SL_Skill : SL_Item
    {
        public float? Cooldown;
        public float? StaminaCost;
        public float? ManaCost;
        public float? DurabilityCost;
        public float? DurabilityCostPercent;

        internal override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (Cooldown != null) Reflect.Set(item, Cooldown.Value, "Cooldown");
            if (StaminaCost != null) Reflect.Set(item, StaminaCost.Value, "StaminaCost");
            if (ManaCost != null) Reflect.Set(item, ManaCost.Value, "ManaCost");
            if (DurabilityCost != null) Reflect.Set(item, DurabilityCost.Value, "DurabilityCost");
            if (DurabilityCostPercent != null) Reflect.Set(item, DurabilityCostPercent.Value, "DurabilityCostPercent");
        }
    }

    public class SL_AttackSkill : SL_Skill
    {
        public Weapon.WeaponType[] RequiredWeaponTypes;

        internal override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (RequiredWeaponTypes != null) Reflect.Set(item, RequiredWeaponTypes, "RequiredWeaponTypes");
        }
    }

    public class SL_MeleeSkill : SL_AttackSkill
    {
    }

    public class SL_Quest : SL_Item
    {
        public bool? IsSideQuest;

        internal override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (IsSideQuest != null) Reflect.Set(item, IsSideQuest.Value, "IsSideQuest");
        }
    }

    // The item's own visual: the named prefab from one of the pack's asset bundles, else a copy of
    // the cloned item's visual (a blank placeholder when the game has none). Linked for the item
    // and registered under a path of its own.
    public class SL_ItemVisual
    {
        public string Prefab_AssetBundle;
        public string Prefab_Name;

        internal void Apply(Item item, SLPack pack)
        {
            Transform source = null;
            if (!string.IsNullOrEmpty(Prefab_AssetBundle))
            {
                if (pack != null && pack.AssetBundles.TryGetValue(Prefab_AssetBundle, out AssetBundle bundle) && bundle != null)
                {
                    source = bundle.LoadAsset<GameObject>(Prefab_Name)?.transform;
                }
                else
                {
                    SL.LogWarning("SL_ItemVisual for " + item.ItemID + ": the pack has no asset bundle '" + Prefab_AssetBundle + "'.");
                }
            }
            if (source == null)
            {
                source = item.GetItemVisual(false);
            }
            GameObject visual = source != null ? UnityEngine.Object.Instantiate(source.gameObject) : new GameObject();
            visual.name = source != null ? source.name : item.gameObject.name + "_Visual";
            if (visual.GetComponent<ItemVisual>() == null) visual.AddComponent<ItemVisual>();
            visual.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(visual);
            string path = "SLPack/" + item.ItemID + "/" + visual.name;
            item.VisualPrefabPath = path;
            ResourcesPrefabManager.Instance.RegisterItemVisual(path, visual.transform);
            CustomItemVisuals.GetOrAddLink(item.ItemID).ItemVisuals = visual.transform;
        }
    }

    public class SL_Equipment : SL_Item
    {
        public EquipmentSlot.EquipmentSlotIDs? EquipSlot;

        internal override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (EquipSlot != null && item is Equipment equipment) equipment.EquipSlot = EquipSlot.Value;
        }
    }

    public class SL_Armor : SL_Equipment
    {
    }

    public class SL_Bag : SL_Equipment
    {
    }

    public class SL_Weapon : SL_Equipment
    {
        public Weapon.WeaponType? WeaponType;

        internal override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (WeaponType != null && item is Weapon weapon) weapon.Type = WeaponType.Value;
        }
    }

    public class SL_RecipeItem : SL_Item
    {
    }

    // A crafting recipe, registered with the game's recipe manager under its UID.
    public class SL_Recipe
    {
        public string UID;

        public void ApplyTemplate()
        {
            if (string.IsNullOrEmpty(UID))
            {
                SL.LogWarning("SL_Recipe has no UID; it is not registered.");
                return;
            }
            // Only the UID is set on the new recipe. SideLoader's own SL_Recipe also carries
            // ingredients, results and a crafting station type, so a recipe registered by this
            // stub has none of them.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.UID = UID;
            recipe.name = UID;
            RecipeManager.RegisterRecipe(recipe);
        }
    }

    public abstract class SL_ItemExtension
    {
        internal abstract void ApplyToItem(Item item);
    }

    public class SL_QuestProgress : SL_ItemExtension
    {
        public SL_QuestLogEntrySignature[] LogSignatures;

        internal override void ApplyToItem(Item item)
        {
            QuestProgress progress = item.GetComponent<QuestProgress>() ?? item.gameObject.AddComponent<QuestProgress>();
            if (LogSignatures == null)
            {
                return;
            }
            if (progress.EditorLogSignatures == null)
            {
                progress.EditorLogSignatures = new List<QuestLogEntrySignature>();
            }
            progress.EditorLogSignatures.Clear();
            foreach (SL_QuestLogEntrySignature sig in LogSignatures)
            {
                progress.EditorLogSignatures.Add(sig.Create());
            }
        }
    }

    public class SL_QuestLogEntrySignature
    {
        public string UID;
        public string Text;
        public QuestLogEntrySignatureType Type;

        internal QuestLogEntrySignature Create()
        {
            return new QuestLogEntrySignature { UID = new UID(UID), Text = Text, Type = Type };
        }
    }

    public class SL_StatusEffect
    {
        public string TargetStatusIdentifier;
        public string StatusIdentifier;
        public string Name;
        public string Description;
        public float? Lifespan;
        public bool? DisplayedInHUD;
        public bool? IsHidden;
        public bool? IsMalusEffect;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] Effects;

        public void ApplyTemplate()
        {
            try
            {
                StatusEffect source = ResourcesPrefabManager.Instance.GetOrCreateStatusPrefab(TargetStatusIdentifier, GameBridge.GameKind(GetType(), typeof(StatusEffect)));
                if (source == null)
                {
                    SL.LogWarning("SL_StatusEffect '" + StatusIdentifier + "': no status '" + TargetStatusIdentifier + "' to clone.");
                    return;
                }
                string id = string.IsNullOrEmpty(StatusIdentifier) ? TargetStatusIdentifier : StatusIdentifier;
                StatusEffect status = source;
                if (id != TargetStatusIdentifier)
                {
                    status = UnityEngine.Object.Instantiate(source.gameObject).GetComponent<StatusEffect>();
                    status.gameObject.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(status.gameObject);
                }
                status.gameObject.name = id;
                At.SetField(status, "m_identifierName", id);
                if (Name != null) At.SetField(status, "m_nameLocKey", Name);
                if (Description != null) At.SetField(status, "m_descriptionLocKey", Description);
                if (Lifespan != null)
                {
                    status.StatusData = new StatusData(status.StatusData) { LifeSpan = Lifespan.Value };
                }
                if (DisplayedInHUD != null) status.DisplayInHud = DisplayedInHUD.Value;
                if (IsHidden != null) status.IsHidden = IsHidden.Value;
                if (IsMalusEffect != null) status.IsMalusEffect = IsMalusEffect.Value;
                if (Effects != null)
                {
                    SL_EffectTransform.ApplyTransformList(status.transform, Effects, EffectBehaviour);
                }
                ResourcesPrefabManager.Instance.RegisterStatus(status, id);
            }
            catch (Exception ex)
            {
                SL.LogWarning("SL_StatusEffect '" + StatusIdentifier + "' could not be applied:");
                SL.LogInnerException(ex);
            }
        }
    }
}
