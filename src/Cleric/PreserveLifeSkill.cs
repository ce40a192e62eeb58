/*
 * Defines the Preserve Life spell. Init clones a template attack skill into a new ID that fires up
 * to four healing projectiles. It then edits the built prefab: it adds the custom shooter,
 * projectile, hit and cast components and removes the template's hit effects and shoot sound.
 * FindNearbyAlly and ApplyPercentHeal are public helpers. The first picks a living, same-faction,
 * non-summon character near the caster; the second restores a share of a character's missing
 * health and stamina. Ally lookups go through one static cache keyed on the caster, and every
 * caller shares it.
 */
using System;
using Champions_of_Elatt.Paladin;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public static class PreserveLifeSkill
    {
        public const int PreserveLifeID = -1989;

        private const float Cooldown = 60f;
        private const float ManaCost = 20f;
        private const float StaminaCost = 0f;

        public const float AllyRange = 20f;
        /// <summary>
        /// Sets both the number of shot entries and the instantiated projectile count in Init.
        /// </summary>
        private const int MaxAllyTargets = 4;

        public const float ProjectileSpeed = 13f;
        private const float ProjectileDrag = 0f;
        private const float ProjectileLifespan = 30f;

        public const float StallPickupDelay = 2f;
        public const float StallPickupRadius = 2.25f;
        public const float SpentLingerSeconds = 3f;
        public const float MaxProjectileLifetime = 30f;
        public const float StallDescendSpeed = 3f;
        public const float StallGroundOffset = 0.9f;

        /// <summary>
        /// These are fractions of the missing amount, not of the maximum; see ApplyPercentHeal.
        /// </summary>
        public const float HealMissingHealthPct = 0.40f;
        public const float HealMissingStaminaPct = 0.25f;
        public const float HealMissingManaPct = 0f;

        public const string CastAudioBundle = "preservelifeaudio";
        public const string SelfHealAudioBundle = "preservelifeselfhealaudio";
        public const string HealAudioBundleA = "heal1audio";
        public const string HealAudioBundleB = "heal2audio";
        public const string HealAudioBundleC = "heal3audio";

        public const float SelfHealVFXDelay = 0.75f;

        private const int ManaPushID = 8100130;

        private const SideLoader.SL_ShootProjectile.ProjectilePrefabs HealProjectile =
            SideLoader.SL_ShootProjectile.ProjectilePrefabs.GreaterHeal;

        /// <summary>
        /// This is a single-entry cache: the last caster asked about, the unscaled time of that
        /// request and the answer it got, which may be null.
        /// </summary>
        private const float AllyCacheSeconds = 0.2f;
        private static Character _lastAskedBy = null;
        private static float _lastAskedAt = -99f;
        private static Character _lastFound = null;

        public static Character FindNearbyAlly(Character caster, float range)
        {
            if (caster == null) return null;

            // A repeat call for the same caster within 0.2 s of unscaled time returns the stored
            // answer, even a null one, without a physics query. For example, a call at t=5.00
            // followed by one at 5.15 reuses the result, while a call at 5.25 searches again.
            if (_lastAskedBy == caster && Time.unscaledTime - _lastAskedAt < AllyCacheSeconds)
                return _lastFound;

            _lastAskedBy = caster;
            _lastAskedAt = Time.unscaledTime;
            _lastFound = SearchForAlly(caster, range);
            return _lastFound;
        }

        /// <summary>
        /// Returns the first qualifying owner in the order OverlapSphere reports the colliders,
        /// which is not necessarily the closest. Any exception from the query yields null.
        /// </summary>
        private static Character SearchForAlly(Character caster, float range)
        {
            Collider[] hits;
            try
            {
                hits = Physics.OverlapSphere(caster.CenterPosition, range, Global.LockingPointsMask);
            }
            catch { return null; }
            if (hits == null) return null;

            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i] == null) continue;
                // Only colliders that carry a LockingPoint count, and the character is taken from
                // that point's owner.
                LockingPoint lp = hits[i].GetComponent<LockingPoint>();
                if (lp == null) continue;
                Character ch = lp.OwnerChar;
                if (ch == null) continue;
                // Skips the caster, dead characters, other factions and characters that
                // SpiritualWeaponManager reports as summons.
                if (ch == caster) continue;
                if (!ch.Alive) continue;
                if (ch.Faction != caster.Faction) continue;
                if (SpiritualWeaponManager.IsSummon(ch)) continue;

                return ch;
            }
            return null;
        }

        public static readonly string[] SelfHealVFX =
        {
            "VFX_RunicHeal",
            "VFXCallToElements",
        };

        /// <summary>
        /// Restores fixed fractions of what is missing, so the heal shrinks as the target fills up.
        /// With max health 500 and current health 300, missing is 200 and 200 × 0.40 = 80 health is
        /// added. A stat that is already full gets no call.
        /// </summary>
        public static void ApplyPercentHeal(Character target)
        {
            if (target == null) return;
            CharacterStats stats = target.Stats;
            if (stats == null) return;

            float missingHealth = stats.ActiveMaxHealth - stats.CurrentHealth;
            float missingStamina = stats.ActiveMaxStamina - stats.CurrentStamina;
            float missingMana = stats.ActiveMaxMana - stats.CurrentMana;

            if (missingHealth > 0f) stats.AffectHealth(missingHealth * HealMissingHealthPct);
            if (missingStamina > 0f) stats.AffectStamina(missingStamina * HealMissingStaminaPct);
            // With HealMissingManaPct at zero, this call adds no mana.
            if (missingMana > 0f) stats.RestaureMana(null, missingMana * HealMissingManaPct);
        }

        public static Skill Init()
        {
            // Builds MaxAllyTargets shot entries, matching InstantiatedAmount below, so the
            // shooter has one slot per possible target.
            SideLoader.SL_ShootProjectile.SL_ProjectileShot[] oneProjectileEach =
                new SideLoader.SL_ShootProjectile.SL_ProjectileShot[MaxAllyTargets];
            for (int i = 0; i < oneProjectileEach.Length; i++)
            {
                oneProjectileEach[i] = new SideLoader.SL_ShootProjectile.SL_ProjectileShot
                {
                    MustShoot = false,
                };
            }

            // The description is built from the heal fractions, so it reads 40% and 25% with the
            // current values and follows any change to them.
            SideLoader.SL_AttackSkill heal = new SideLoader.SL_AttackSkill
            {
                Name = "Preserve Life",
                Description = "Release healing motes that seek injured allies, restoring " + ((int)(HealMissingHealthPct * 100f)) + "% missing health and " + ((int)(HealMissingStaminaPct * 100f)) + "% missing stamina. If no allies are nearby, you receive the blessing instead.",

                Target_ItemID = ManaPushID,
                New_ItemID = PreserveLifeID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Preserve Life",
                EffectBehaviour = SideLoader.EditBehaviours.Override,

                CastType = Character.SpellCastType.GreaterHeal,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                CastSheatheRequired = 0,

                Cooldown = Cooldown,
                StaminaCost = StaminaCost,
                ManaCost = ManaCost,
                DurabilityCost = 0f,
                DurabilityCostPercent = 0f,
                RequiredWeaponTypes = new Weapon.WeaponType[0],

                EffectTransforms = new SideLoader.SL_EffectTransform[]
                {
                     new SideLoader.SL_EffectTransform()
                     {
                         TransformName = "Effects",
                         Effects = new SideLoader.SL_Effect[]
                         {
                             new SideLoader.SL_ShootProjectile
                             {
                                 CastPosition     = Shooter.CastPositionType.Appendage,
                                 LocalPositionAdd = new Vector3(0f, 1.4f, 0.5f),
                                 TargetType       = Shooter.TargetTypes.Enemies,
                                 TransformName    = "ShooterTransform",

                                 BaseProjectile        = HealProjectile,
                                 ProjectileShots       = oneProjectileEach,
                                 InstantiatedAmount    = MaxAllyTargets,

                                 Lifespan             = ProjectileLifespan,
                                 LateShootTime        = 0.1f,

                                Unblockable                     = true,
                                EffectsOnlyIfHitCharacter       = true, 
                                EndMode                         = Projectile.EndLifeMode.NoLife,
                                DisableOnHit                    = false,

                                 IgnoreShooterCollision   = true,

                                TargetingMode            = ShootProjectile.TargetMode.ClosestTarget,
                                TargetCountPerProjectile = 1,
                                TargetRange              = AllyRange,
                                AutoTarget               = false,
                                AutoTargetMaxAngle       = 360f,
                                AutoTargetRange          = AllyRange,
                                
                                ProjectileForce = ProjectileSpeed,
                                ImpactSoundMaterial              = EquipmentSoundMaterials.Cloth,
                             },
                         },
                     },
                },
            };
            // Creates the item under PreserveLifeID; the prefab lookup below depends on this
            // having run.
            heal.ApplyTemplate();

            Skill root = ResourcesPrefabManager.Instance.GetItemPrefab(PreserveLifeID) as Skill;

            // Writes a private Item field through reflection, setting it to the ManaPush cast
            // type.
            SideLoader.At.SetField<Item>(root,
                "m_alternateActivateEffectAnimType",
                Character.SpellCastType.ManaPush);
            ShootProjectile sp = root.GetComponentInChildren<ShootProjectile>(true);
            if (sp != null)
            {
                // Keeps the shooter from choosing the caster as a target.
                sp.DontFindTargetSelf = true;

                // Components added here go on the prefab, so each instance cloned from it carries
                // them.
                sp.gameObject.AddComponent<PreserveLifeShooterMarker>();

                if (sp.BaseProjectile != null)
                {
                       Rigidbody rb = sp.BaseProjectile.GetComponent<Rigidbody>();
                     if (rb != null)
                     {
                         // With zero drag and angular drag, the rigidbody's motion is not damped
                         // in flight.
                         rb.drag = ProjectileDrag;
                         rb.angularDrag = ProjectileDrag;
                     }
                }
                SilenceVanillaAudio(sp.BaseProjectile);
                if (sp.BaseProjectile != null)
                {
                    Effect[] baseEffects = sp.BaseProjectile.GetComponentsInChildren<Effect>(true);
                    for (int i = 0; i < baseEffects.Length; i++)
                    {
                        Effect e = baseEffects[i];
                        if (e == null) continue;

                        // Removes every template effect whose object name contains "Hit", leaving
                        // hits to the custom heal component added below. DestroyImmediate makes
                        // the removal take effect at once, before that component is added.
                        if (e.gameObject.name.Contains("Hit"))
                            UnityEngine.Object.DestroyImmediate(e);
                    }

                    // Reuses an existing HitEffects child or creates one.
                    Transform hitAnchor = sp.BaseProjectile.transform.Find("HitEffects")
                        ?? TinyGameObjectManager.GetOrMake(sp.BaseProjectile.transform, "HitEffects", true, false);
                    hitAnchor.gameObject.AddComponent<PreserveLifeHealOnHitEffect>();

                    // PreserveLifeProjectile goes on the projectile root, so it is cloned with
                    // every shot.
                    sp.BaseProjectile.gameObject.AddComponent<PreserveLifeProjectile>();
                }
            }

            // The cast effect is attached only if the prefab has an "Effects" child.
            Transform cast = root.transform.Find("Effects");
            if (cast != null) cast.gameObject.AddComponent<PreserveLifeCastEffect>();

            return root;
        }

        private static void SilenceVanillaAudio(Projectile baseProjectile)
        {
            if (baseProjectile == null) return;
            // Destroy is deferred to the end of the frame, unlike the DestroyImmediate calls in
            // Init.
            Transform shootSound = baseProjectile.transform.Find("ShootSound");
            if (shootSound != null) UnityEngine.Object.Destroy(shootSound.gameObject);
        }
    }
}
