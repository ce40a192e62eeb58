// Stand-in for SideLoader so the plug-in can run here: effect templates that add the game's effect components.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader
{
    public class SL_EffectTransform
    {
        public string TransformName;
        public SL_Effect[] Effects;
        public SL_EffectCondition[] EffectConditions;

        internal static void ApplyTransformList(Transform parent, SL_EffectTransform[] list, EditBehaviours behaviour)
        {
            if (behaviour != EditBehaviours.AddOrEdit && behaviour != EditBehaviours.NONE)
            {
                for (int i = parent.childCount - 1; i >= 0; i--)
                {
                    Transform child = parent.GetChild(i);
                    if (child.GetComponentsInChildren<Effect>(true).Length > 0 || HasCondition(child))
                    {
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                    }
                }
            }
            foreach (SL_EffectTransform et in list ?? new SL_EffectTransform[0])
            {
                et?.ApplyToParent(parent);
            }
        }

        private static bool HasCondition(Transform t)
        {
            Type type = Placeholders.GameType("EffectCondition");
            if (type == null)
            {
                return false;
            }
            foreach (Transform child in t.GetComponentsInChildren<Transform>(true))
            {
                if (child.GetComponent(type) != null)
                {
                    return true;
                }
            }
            return false;
        }

        internal Transform ApplyToParent(Transform parent)
        {
            string name = string.IsNullOrEmpty(TransformName) ? "Effects" : TransformName;
            Transform t = parent.Find(name);
            if (t == null)
            {
                t = new GameObject(name).transform;
                t.SetParent(parent, false);
            }
            foreach (SL_Effect effect in Effects ?? new SL_Effect[0])
            {
                effect?.ApplyToTransform(t);
            }
            foreach (SL_EffectCondition condition in EffectConditions ?? new SL_EffectCondition[0])
            {
                condition?.ApplyToTransform(t);
            }
            return t;
        }
    }

    [XmlInclude(typeof(SL_AddStatusEffect)), XmlInclude(typeof(SL_AffectStat)), XmlInclude(typeof(SL_AffectMana)), XmlInclude(typeof(SL_AffectStamina))]
    [XmlInclude(typeof(SL_PlayVFX)), XmlInclude(typeof(SL_WeaponDamage)), XmlInclude(typeof(SL_ShootBlast)), XmlInclude(typeof(SL_ShootProjectile)), XmlInclude(typeof(SL_Summon))]
    public abstract class SL_Effect
    {
        public float Delay;

        // The game component each template adds, found by its name in the game's assembly.
        internal virtual string GameTypeName => GetType().Name.Substring(3);

        public Effect ApplyToTransform(Transform t)
        {
            Type type = typeof(Effect).Assembly.GetType(GameTypeName);
            if (type == null || !typeof(Effect).IsAssignableFrom(type))
            {
                SL.LogWarning(GetType().Name + ": the game has no effect component '" + GameTypeName + "'.");
                return null;
            }
            Effect component = (Effect)t.gameObject.AddComponent(type);
            Reflect.Set(component, Delay, "Delay");
            ApplyToComponent(component);
            return component;
        }

        internal virtual void ApplyToComponent(Effect component)
        {
            Reflect.CopyFields(this, component, typeof(SL_Effect));
        }
    }

    public class SL_AddStatusEffect : SL_Effect
    {
        public string StatusEffect;
        public int ChanceToContract = 100;

        internal override void ApplyToComponent(Effect component)
        {
            StatusEffect status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(StatusEffect);
            if (status == null)
            {
                SL.LogWarning("SL_AddStatusEffect: no status effect '" + StatusEffect + "'.");
            }
            Reflect.Set(component, status, "Status");
            Reflect.Set(component, ChanceToContract, "BaseChancesToContract", "ChancesToContract", "ChanceToContract");
        }
    }

    public class SL_AffectStat : SL_Effect
    {
        public string Stat_Tag;
        public float AffectQuantity;
        public bool IsModifier;

        internal override void ApplyToComponent(Effect component)
        {
            Reflect.Set(component, Stat_Tag, "AffectedStat", "Stat_Tag", "StatTag");
            Reflect.Set(component, AffectQuantity, "Value", "AffectQuantity");
            Reflect.Set(component, IsModifier, "IsModifier");
        }
    }

    public class SL_AffectStamina : SL_Effect
    {
        public float AffectQuantity;

        internal override void ApplyToComponent(Effect component) => Reflect.Set(component, AffectQuantity, "AffectQuantity", "Value");
    }

    public class SL_AffectMana : SL_Effect
    {
        public float AffectQuantity;
        public AffectMana.AffectTypes AffectType;
        public bool IsModifier;

        internal override void ApplyToComponent(Effect component)
        {
            Reflect.Set(component, AffectQuantity, "Value", "AffectQuantity");
            Reflect.Set(component, AffectType, "AffectType");
            Reflect.Set(component, IsModifier, "IsModifier");
        }
    }

    public class SL_WeaponDamage : SL_Effect
    {
        public float WeaponDamageMult = 1f;
        public float WeaponKnockbackMult = 1f;
    }

    public class SL_PlayVFX : SL_Effect
    {
        public enum VFXPrefabs
        {
            None, Bell, ImpactE_Ethereal, LightningProcBig, HexDoomVFX, JinxProjectile_VFXDoom, mdl_cha_burningManFXspark,
            NewGhostOneHandedAlly_v_VFXDeathGhost, NewGhostOneHandedWill_v_VFXDeathGhost, TormentBlast_NormalDoom_VfxDoom,
            VFX_RunicHeal, VFXAetherBomb, VFXAnkleBlow, VFXBoonBolt, VFXBoonDecay, VFXBoonEthereal, VFXBoonFire, VFXBoonIce,
            VFXCageBossMultiStrikeWind, VFXCallToElements, VFXCounter, VFXFinisherBlow, VFXForceBubble, VFXForceRaise,
            VFXJuggernaut, VFXLeapAttack, VFXMaceFillAbsorb, VFXMultiStrikeWind, VFXPreciseStrike, VFXRage, VFXRunicBlade,
            VFXShieldAbsorb, VFXSniperShot,
        }

        public VFXPrefabs VFXPrefab;

        private static readonly Dictionary<VFXPrefabs, GameObject> Cache = new Dictionary<VFXPrefabs, GameObject>();

        public static GameObject GetVfxSystem(VFXPrefabs prefab)
        {
            return prefab == VFXPrefabs.None ? null : Placeholders.Get(Cache, prefab, "VFXSystem");
        }

        internal override void ApplyToComponent(Effect component)
        {
            GameObject vfx = GetVfxSystem(VFXPrefab);
            Reflect.Set(component, vfx, "VFXPrefab", "VFX");
        }
    }

    public abstract class SL_Shooter : SL_Effect
    {
        public Shooter.CastPositionType CastPosition;
        public Vector3 LocalPositionAdd;
        public Shooter.TargetTypes TargetType;
        public string TransformName = "ShooterTransform";

        // The shooter's own copy of its base prefab: inactive and kept across scene loads.
        protected static GameObject PersistentCopy(GameObject source)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            copy.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(copy);
            return copy;
        }
    }

    public class SL_ShootBlast : SL_Shooter
    {
        public enum BlastPrefabs
        {
            None, ChimesHealBlast, ChimesReverbBlastLarge, ChimesReverbBlastSmall, DrumHealBlast, DrumReverbBlastSmall,
            EliteImmaculateLaser, EliteSupremeShellSpecialLaser, FireLinger, ForcePush, GongStrikeWind, GrenadeShrapnelBlast,
            GrenadeSparkBlast, HexTouchChillBlast, HexTouchCurseBlast, HexTouchDoomBlast, HexTouchHauntBlast, HexTouchScorchBlast,
            InstrumentReverbBlast, MatriarchExplosion, OvenBomb, Purify, Runic_Holy, TorcrabJump, TormentBlast,
        }

        public BlastPrefabs BaseBlast;
        public float Radius;
        public float RefreshTime;
        public float BlastLifespan;
        public int InstantiatedAmount = 1;
        public bool Interruptible;
        public int MaxHitTargetCount = -1;
        public bool HitOnShoot;
        public bool IgnoreShooter;
        public bool ParentToShootTransform;
        public EquipmentSoundMaterials ImpactSoundMaterial;
        public bool DontPlayHitSound;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] BlastEffects;

        private static readonly Dictionary<BlastPrefabs, GameObject> Cache = new Dictionary<BlastPrefabs, GameObject>();

        public static GameObject GetBlastPrefab(BlastPrefabs prefab)
        {
            return prefab == BlastPrefabs.None ? null : Placeholders.Get(Cache, prefab, "Blast");
        }

        internal override void ApplyToComponent(Effect component)
        {
            Reflect.CopyFields(this, component, typeof(SL_Effect), nameof(BaseBlast), nameof(BlastEffects), nameof(EffectBehaviour));
            GameObject source = GetBlastPrefab(BaseBlast);
            if (source == null)
            {
                return;
            }
            GameObject copy = PersistentCopy(source);
            Component blast = copy.GetComponent(Placeholders.GameType("Blast"));
            Reflect.Set(blast, Radius, "Radius");
            Reflect.Set(blast, RefreshTime, "RefreshTime");
            Reflect.Set(blast, BlastLifespan, "Lifespan");
            Reflect.Set(blast, MaxHitTargetCount, "MaxHitTargetCount");
            Reflect.Set(blast, HitOnShoot, "HitOnShoot");
            Reflect.Set(blast, IgnoreShooter, "IgnoreShooter");
            Reflect.Set(blast, ImpactSoundMaterial, "ImpactSoundMaterial");
            Reflect.Set(blast, DontPlayHitSound, "DontPlayHitSound");
            Reflect.Set(component, blast, "BaseBlast");
            SL_EffectTransform.ApplyTransformList(copy.transform, BlastEffects, EffectBehaviour);
        }
    }

    public class SL_ShootProjectile : SL_Shooter
    {
        public enum ProjectilePrefabs
        {
            None, GreaterHeal, HitRounding, RitualDaggerProjectile, RuffledWildflower,
        }

        public class SL_ProjectileShot
        {
            public bool MustShoot;
        }

        public ProjectilePrefabs BaseProjectile;
        public SL_ProjectileShot[] ProjectileShots;
        public int InstantiatedAmount = 1;
        public float Lifespan;
        public float LateShootTime;
        public bool Unblockable;
        public bool EffectsOnlyIfHitCharacter;
        public Projectile.EndLifeMode EndMode;
        public bool DisableOnHit;
        public bool IgnoreShooterCollision;
        public ShootProjectile.TargetMode TargetingMode;
        public int TargetCountPerProjectile = 1;
        public float TargetRange;
        public bool AutoTarget;
        public float AutoTargetMaxAngle;
        public float AutoTargetRange;
        public float ProjectileForce;
        public EquipmentSoundMaterials ImpactSoundMaterial;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] ProjectileEffects;

        private static readonly Dictionary<ProjectilePrefabs, GameObject> Cache = new Dictionary<ProjectilePrefabs, GameObject>();

        public static GameObject GetProjectilePrefab(ProjectilePrefabs prefab)
        {
            return prefab == ProjectilePrefabs.None ? null : Placeholders.Get(Cache, prefab, "Projectile");
        }

        internal override void ApplyToComponent(Effect component)
        {
            Reflect.CopyFields(this, component, typeof(SL_Effect), nameof(BaseProjectile), nameof(ProjectileEffects), nameof(EffectBehaviour),
                nameof(ProjectileShots), nameof(Lifespan), nameof(Unblockable), nameof(EffectsOnlyIfHitCharacter), nameof(EndMode),
                nameof(DisableOnHit), nameof(IgnoreShooterCollision), nameof(ImpactSoundMaterial));
            Reflect.Set(component, ProjectileShots?.Length ?? 0, "ProjectileShotCount");
            Reflect.Set(component, ProjectileShots, "ProjectileShots");
            GameObject source = GetProjectilePrefab(BaseProjectile);
            if (source == null)
            {
                return;
            }
            GameObject copy = PersistentCopy(source);
            Component projectile = copy.GetComponent(Placeholders.GameType("Projectile"));
            Reflect.Set(projectile, Lifespan, "Lifespan");
            Reflect.Set(projectile, Unblockable, "Unblockable");
            Reflect.Set(projectile, EffectsOnlyIfHitCharacter, "EffectsOnlyIfHitCharacter");
            Reflect.Set(projectile, EndMode, "EndMode");
            Reflect.Set(projectile, DisableOnHit, "DisableOnHit");
            Reflect.Set(projectile, IgnoreShooterCollision, "IgnoreShooterCollision");
            Reflect.Set(projectile, ImpactSoundMaterial, "ImpactSoundMaterial");
            Reflect.Set(component, projectile, "BaseProjectile");
            SL_EffectTransform.ApplyTransformList(copy.transform, ProjectileEffects, EffectBehaviour);
        }
    }

    public class SL_Summon : SL_Effect
    {
        public enum PrefabTypes { Item, Resource }

        public string Prefab;
        public PrefabTypes SummonPrefabType;
        public int BufferSize = 1;
        public bool LimitOfOne;
        public Summon.InstantiationManagement SummonMode;
        public Summon.SummonPositionTypes PositionType;
        public float MinDistance;
        public float MaxDistance;
        public bool SameDirectionAsSummoner;
        public Vector3 SummonLocalForward;
        public bool IgnoreOnDestroy;

        internal override void ApplyToComponent(Effect component)
        {
            Reflect.CopyFields(this, component, typeof(SL_Effect), nameof(Prefab), nameof(SummonPrefabType));
            Transform prefab = null;
            // Only Item prefabs are looked up here. With SummonPrefabType set to Resource, the
            // prefab stays null, the warning is logged and the component gets no prefab.
            // SideLoader loads a Resource prefab by its path from the game's resources.
            if (SummonPrefabType == PrefabTypes.Item && int.TryParse(Prefab, out int id))
            {
                prefab = ResourcesPrefabManager.Instance.GetItemPrefab(id)?.transform;
            }
            if (prefab == null)
            {
                SL.LogWarning("SL_Summon: no prefab '" + Prefab + "'.");
                return;
            }
            Reflect.Set(component, prefab, "SummonedPrefab", "Prefab");
        }
    }

    [XmlInclude(typeof(SL_ProximitySoulSpotCondition))]
    public abstract class SL_EffectCondition
    {
        internal virtual string GameTypeName => GetType().Name.Substring(3);

        internal Component ApplyToTransform(Transform t)
        {
            Type type = Placeholders.GameType(GameTypeName);
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                SL.LogWarning(GetType().Name + ": the game has no condition component '" + GameTypeName + "'.");
                return null;
            }
            Component component = t.gameObject.AddComponent(type);
            Reflect.CopyFields(this, component, null);
            return component;
        }
    }

    public class SL_ProximitySoulSpotCondition : SL_EffectCondition
    {
        public float Distance;
    }

    // Stand-in prefabs for the game's named VFX, blasts and projectiles: blank persistent objects
    // holding the matching game component (the art itself is not here).
    internal static class Placeholders
    {
        internal static Type GameType(string name) => typeof(Effect).Assembly.GetType(name);

        internal static GameObject Get<TEnum>(Dictionary<TEnum, GameObject> cache, TEnum key, string component)
        {
            if (cache.TryGetValue(key, out GameObject go) && go != null)
            {
                return go;
            }
            go = new GameObject(key.ToString());
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            Type type = GameType(component);
            if (type != null)
            {
                go.AddComponent(type);
            }
            if (component == "Projectile")
            {
                // The game's projectiles are physics bodies.
                go.AddComponent<Rigidbody>().useGravity = false;
            }
            cache[key] = go;
            return go;
        }
    }
}
