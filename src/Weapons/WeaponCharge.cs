/*
 * Keeps a registry of charge configs and stores a character's charge as one status effect per
 * level, so the current level is read back by probing those statuses from the top level down.
 * Register builds, in order, the level statuses, a projectile template for projectile payloads,
 * the primed visual template and an on-hit component on the weapon prefab. AddStack and ApplyLevel
 * move a character between levels by cleansing and adding statuses. ClearAll removes every level
 * and also drops the driver's remembered level.
 */
using System.Collections.Generic;
using System.IO;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // Each charge level is its own status effect, named "<BaseId>_<level>" and cloned from a vanilla status.
    // Every level below the top one expires after the stack duration; the top level lasts until it is spent.
    public static class WeaponCharge
    {
        /// <summary>
        /// Every level status is built from this existing status identifier, passed as
        /// TargetStatusIdentifier in MakeStatus.
        /// </summary>
        private const string CloneSource = "Defense Bonus";

        /// <summary>
        /// Kept in registration order; ForWeapon and ByBaseId return the first match, so a later
        /// config with the same weapon ID or BaseId is built but never returned by those lookups.
        /// </summary>
        public static readonly List<WeaponChargeConfig> All = new List<WeaponChargeConfig>();

        public static void Register(WeaponChargeConfig cfg)
        {
            // A null config or empty BaseId is dropped silently before anything is registered or
            // built.
            if (cfg == null || string.IsNullOrEmpty(cfg.BaseId)) return;
            All.Add(cfg);
            MakeStatuses(cfg);
            // Only projectile payloads get a projectile template; every registered charge gets a
            // primed visual template.
            if (cfg.Payload == ChargePayload.Projectile) WeaponChargeProjectile.BuildTemplate(cfg);
            WeaponChargePrimedVFX.BuildTemplate(cfg);
            AttachOnHitEffect(cfg);
        }

        public static WeaponChargeConfig ForWeapon(int itemID)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i].WeaponItemID == itemID) return All[i];
            return null;
        }

        public static WeaponChargeConfig ByBaseId(string baseId)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i].BaseId == baseId) return All[i];
            return null;
        }

        /// <summary>
        /// Example: BaseId "Sunblade" at level 2 gives "Sunblade_2".
        /// </summary>
        private static string StatusId(WeaponChargeConfig cfg, int level)
        {
            return string.Format("{0}_{1}", cfg.BaseId, level);
        }

        private static bool HasLevel(Character c, WeaponChargeConfig cfg, int level)
        {
            return c.StatusEffectMngr.HasStatusOfAge(StatusId(cfg, level), 0f);
        }

        public static int GetStacks(Character c, WeaponChargeConfig cfg)
        {
            if (c == null || cfg == null || c.StatusEffectMngr == null) return 0;
            // Scanning downward returns the highest level present. Example: with MaxStacks 3 and
            // only "_2" on the character, level 3 misses and 2 is returned. With no level present
            // the result is 0.
            for (int level = cfg.MaxStacks; level >= 1; level--)
                if (HasLevel(c, cfg, level)) return level;
            return 0;
        }

        public static bool IsPrimed(Character c, WeaponChargeConfig cfg)
        {
            return cfg != null && GetStacks(c, cfg) >= cfg.MaxStacks;
        }

        public static void AddStack(Character c, WeaponChargeConfig cfg)
        {
            if (c == null || cfg == null || !c.Alive || c.StatusEffectMngr == null) return;
            int stacks = GetStacks(c, cfg);
            // Already primed: nothing changes, so the top level keeps its non-expiring status.
            if (stacks >= cfg.MaxStacks) return;
            // The current level is cleansed before the next is added, so only one level status
            // stays on the character. Example: at 1 stack, "_1" is removed and "_2" added. At 0
            // stacks there is nothing to cleanse.
            if (stacks > 0) c.StatusEffectMngr.CleanseStatusEffect(StatusId(cfg, stacks));
            c.StatusEffectMngr.AddStatusEffect(StatusId(cfg, stacks + 1));
        }

        public static void ApplyLevel(Character c, WeaponChargeConfig cfg, int level)
        {
            if (c == null || cfg == null || !c.Alive || c.StatusEffectMngr == null) return;
            // Levels outside 1..MaxStacks are ignored, including 0; removing the charge goes
            // through ClearAll.
            if (level < 1 || level > cfg.MaxStacks) return;
            // Unlike AddStack, this cleanses every other level, not just the current one.
            for (int i = 1; i <= cfg.MaxStacks; i++)
                if (i != level) c.StatusEffectMngr.CleanseStatusEffect(StatusId(cfg, i));
            c.StatusEffectMngr.AddStatusEffect(StatusId(cfg, level));
        }

        public static void ClearAll(Character c, WeaponChargeConfig cfg)
        {
            if (c == null || cfg == null || c.StatusEffectMngr == null) return;
            for (int i = 1; i <= cfg.MaxStacks; i++)
                c.StatusEffectMngr.CleanseStatusEffect(StatusId(cfg, i));
            // Without this, the driver's Tick would still remember the last level and, seeing 0
            // stacks, restore one level below it.
            WeaponChargeDriver.Forget(c, cfg);
        }

        public static bool IsWeaponEquipped(Character c, WeaponChargeConfig cfg)
        {
            if (c == null || cfg == null || c.Inventory == null || c.Inventory.Equipment == null) return false;
            // Only the right-hand slot is checked.
            Item held = c.Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand);
            return held != null && held.ItemID == cfg.WeaponItemID;
        }

        private static void MakeStatuses(WeaponChargeConfig cfg)
        {
            for (int level = 1; level <= cfg.MaxStacks; level++)
            {
                bool primed = level == cfg.MaxStacks;
                // Example: MaxStacks 3 and StackDuration 10 give levels 1 and 2 a 10s lifespan,
                // and level 3 a lifespan of -1.
                float lifespan = primed ? -1f : cfg.StackDuration;
                // Example: "Sunblade (2/3)", or "Sunblade (3/3) - Primed" for the top level.
                string name = primed
                    ? string.Format("{0} ({1}/{2}) - Primed", cfg.BaseId, level, cfg.MaxStacks)
                    : string.Format("{0} ({1}/{2})", cfg.BaseId, level, cfg.MaxStacks);

                string payload;
                // Only the description text differs; Projectile and any other payload fall to the
                // default wording.
                switch (cfg.Payload)
                {
                    case ChargePayload.HealBurst:
                        // F0 shows whole numbers, so a HealHealth of 25.6 reads as "26".
                        payload = string.Format("restores {0:F0} health and {1:F0} stamina to ", cfg.HealHealth, cfg.HealStamina)
                            + string.Format("you and allies within {0:F0}m", cfg.HealRadius);
                        break;
                    case ChargePayload.DamageBurst:
                        payload = string.Format("erupts for {0:F0} lightning damage and heavy impact to ", cfg.BurstDamage)
                            + string.Format("every enemy within {0:F0}m", cfg.BurstRadius);
                        break;
                    default:
                        payload = "releases the stored light";
                        break;
                }

                // Only LightIntoHeavy has its own wording; every other trigger value,
                // LightLightHeavy included, is described as an opening heavy.
                string trigger = cfg.Trigger == ChargeTrigger.LightIntoHeavy
                    ? "Your next heavy attack chained straight out of a light attack"
                    : "Your next OPENING heavy attack (the heavy attack button pressed on its own, not chained out of a light attack)";

                string description = primed
                    ? "Primed. " + trigger + " " + payload + ", then the charge is spent. Lost if you unequip the weapon."
                    : "Light gathers in the weapon. Land another hit with " + cfg.WeaponDisplayName + " within "
                        + string.Format("{0:F0}s or this drops a level. ({1}/{2})", cfg.StackDuration, level, cfg.MaxStacks);

                MakeStatus(StatusId(cfg, level), name, lifespan, description);
            }
        }

        private static void MakeStatus(string identifier, string displayName, float lifespan, string description)
        {
            var status = new SL_StatusEffect();
            status.Name = displayName;
            status.Description = description;
            status.TargetStatusIdentifier = CloneSource;
            status.StatusIdentifier = identifier;
            status.Lifespan = lifespan;
            status.DisplayedInHUD = true;
            status.IsHidden = false;
            // Destroy with a single empty "Effects" transform leaves the cloned status with no
            // effects, so each level serves as a marker and HUD entry.
            status.EffectBehaviour = EditBehaviours.Destroy;
            status.Effects = new SL_EffectTransform[]
            {
                new SL_EffectTransform() { TransformName = "Effects", Effects = new SL_Effect[0] }
            };
            // This must run before LoadIcon, which looks up the status prefab by this identifier
            // and returns early if it is missing.
            status.ApplyTemplate();
            LoadIcon(identifier);
        }

        // Icons are optional: a PNG named after the status in the plugin's SideLoader/Texture2D folder.
        private static void LoadIcon(string identifier)
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
            if (prefab == null) return;
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "SideLoader", "Texture2D", identifier + ".png");
            if (!File.Exists(path)) return;
            // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // An unreadable PNG leaves the default icon in place.
            if (!tex.LoadImage(File.ReadAllBytes(path))) return;
            prefab.OverrideIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private static void AttachOnHitEffect(WeaponChargeConfig cfg)
        {
            Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(cfg.WeaponItemID);
            if (prefab == null)
            {
                // The config stays registered with its statuses, but nothing on the weapon adds
                // stacks.
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": weapon " + cfg.WeaponItemID.ToString() + " not found - stacks will never build.");
                return;
            }
            // Reuses an existing "HitEffects" child on the prefab or creates one.
            Transform hitEffects = prefab.transform.Find("HitEffects") ?? TinyHelper.TinyGameObjectManager.GetOrMake(prefab.transform, "HitEffects", true, false);
            // Guards against a second attachment when the same weapon is registered again; the
            // first config's BaseId stays on the component.
            if (hitEffects.GetComponent<WeaponChargeOnHitEffect>() != null)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": on-hit effect already attached - skipping.");
                return;
            }
            hitEffects.gameObject.AddComponent<WeaponChargeOnHitEffect>().BaseId = cfg.BaseId;
            Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": on-hit stack builder attached to " + cfg.WeaponDisplayName + ".");
        }
    }
}
