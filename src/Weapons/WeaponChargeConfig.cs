/*
 * Holds the data describing one weapon charge: the weapon, its trigger, whether it pays out as a
 * projectile or a burst, and its damage, timings, visual effects, heal amounts and status effects.
 * BuildDamageList turns the configured damages into a game DamageList. IsReady reports whether a
 * projectile payload has its template set yet.
 */
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    /// <summary>
    /// An extra item to take a primed visual from; the tint, shape length scale and position offset
    /// each stay null unless given.
    /// </summary>
    public class PrimedVFXExtraSource
    {
        public int ItemID;
        public Color? Tint;
        public float? ShapeLengthScale;
        public Vector3? PositionOffset;

        public PrimedVFXExtraSource(int itemID, Color? tint = null, float? shapeLengthScale = null, Vector3? positionOffset = null)
        {
            ItemID = itemID;
            Tint = tint;
            ShapeLengthScale = shapeLengthScale;
            PositionOffset = positionOffset;
        }
    }

    // Declarative configuration of one weapon charge.
    public class WeaponChargeConfig
    {
        public string BaseId;
        public string WeaponDisplayName;
        public int WeaponItemID;
        public ChargePayload Payload;
        public ChargeTrigger Trigger;
        public SideLoader.SL_ShootProjectile.ProjectilePrefabs Projectile;
        public float ComboWindow = 1.5f;
        public int MaxStacks = 5;
        public float StackDuration = 5f;
        public float LightningDamage = 10f;
        public float ImpactDamage = 100f;
        public ChargeDamage[] Damages;           // empty means a single lightning payload
        public float Speed = 14f;
        public float HitRadius = 1.5f;
        public float FireDelay = 0.6f;
        public float DespawnAfter = 6f;
        public float OpeningWindow = 1f;
        public float SpawnHeightOffset;
        /// <summary>
        /// These three arrays default to empty, whereas Damages defaults to null, which
        /// BuildDamageList handles.
        /// </summary>
        public ChargeVFX[] BurstVFX = new ChargeVFX[0];
        public ChargeVFX[] HitVFX = new ChargeVFX[0];
        public ChargeStatus[] HitStatusEffects = new ChargeStatus[0];
        public float HealRadius = 10f;
        public float HealHealth = 15f;
        public float HealStamina = 15f;
        public Color? VFXTint;

        public bool FlatTrajectory;

        public float LightComboLockout;
        public bool AlsoLightLightHeavyHeavy;

        public bool Piercing;

        public string BurstAudioBundle;
        public float BurstAudioDelay;

        public string HealedVFX;

        public bool BurstVFXAtFeet;
        public float BurstVFXForwardOffset;
        public float BurstRadius = 10f;
        public float BurstDamage = 5f;
        public float BurstImpact = 90f;

        public bool PrimedVFXLoop = true;

        public float? PrimedVFXShapeLengthScale;

        public int PrimedVFXSourceItemID;
        public PrimedVFXExtraSource[] PrimedVFXExtraSources;

        public Color? PrimedVFXTint;

        public Vector3? PrimedVFXPositionOffset;

        public GameObject PrimedVFXTemplate;

        public GameObject ProjectileTemplate;
        /// <summary>
        /// Ready when the payload is a burst, or, for a projectile payload, once a projectile
        /// template has been set.
        /// </summary>
        public bool IsReady => Payload != ChargePayload.Projectile || ProjectileTemplate != null;

        /// <summary>
        /// Example: with Damages null and LightningDamage 10, this gives one Electric entry of 10.
        /// With two entries, Fire 20 and Decay 5, it gives those two types in the same order.
        /// </summary>
        public DamageList BuildDamageList()
        {
            if (Damages == null || Damages.Length == 0)
            {
                return new DamageList(DamageType.Types.Electric, LightningDamage);
            }

            DamageType[] list = new DamageType[Damages.Length];
            for (int i = 0; i < Damages.Length; i++)
            {
                list[i] = new DamageType(Damages[i].Type, Damages[i].Amount);
            }
            return new DamageList(list);
        }
    }
}
