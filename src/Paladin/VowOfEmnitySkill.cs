/*
 * Creates the Vow of Enmity attack skill. It first registers the Compel Duel debuff, then clones
 * an existing skill template into a shout that needs a sheathe setting of 1, costs 10 mana and has
 * a 120 cooldown. On cast the skill fires one auto-targeted projectile, and each hit applies
 * Compel Duel and plays three visual effects. After ApplyTemplate it looks up the new prefab and
 * attaches sound and VFX components to the ActivationEffects child and an auto-target component to
 * the Effects child.
 */
using Champions_of_Elatt.Spellblade;
using SideLoader;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class VowOfEmnitySkill
    {
        public const int VowOfEmnityID = -1996;

        private const int JinxID = 8201000;

        /// <summary>
        /// Radius handed to the projectile's AutoTargetRange, kept separate from its TargetRange of
        /// 80.
        /// </summary>
        private const float AutoTargetRange = 25f;

        public static Skill Init()
        {
            // Runs before the skill is built, ahead of the hit effect that refers to the Compel
            // Duel status by name.
            CompelDuelStatusEffect.MakeDebuff();

            var item = new SL_AttackSkill
            {
                Name = "Vow of Enmity",
                Description = "Mark a foe with divine judgment, drawing their aggression, reducing their decay and ethereal damage by 10% as well as weakening their lightning resistance by 10%.",
                Target_ItemID = JinxID,
                New_ItemID = VowOfEmnityID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Vow of Emnity",
                EffectBehaviour = EditBehaviours.ReplaceAll,

                CastType = Character.SpellCastType.Shout,
                CastModifier = Character.SpellCastModifier.Normal,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                CastSheatheRequired = 1,

                Cooldown = 120,
                StaminaCost = 0f,
                ManaCost = 10,
                DurabilityCost = 0f,
                DurabilityCostPercent = 0f,

                EffectTransforms = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            // This is firing the projectile we're adding the hit effects onto.
                            new SL_ShootProjectile
                            {
                                // The projectile spawns 1.5 units above the caster and fires one
                                // MustShoot shot 0.1 s late at the closest character within 25
                                // units at any angle. Because EndMode is Lifespan and DisableOnHit
                                // is false, it lasts the full 5 s even after it hits.
                                CastPosition = Shooter.CastPositionType.Local,
                                LocalPositionAdd = new Vector3(0, 1.5f, 0),
                                TargetType = Shooter.TargetTypes.Local,
                                TransformName = "ShooterTransform",

                                BaseProjectile = SL_ShootProjectile.ProjectilePrefabs.HitRounding,
                                ProjectileShots = new SL_ShootProjectile.SL_ProjectileShot[]
                                {
                                    new SL_ShootProjectile.SL_ProjectileShot { MustShoot = true },
                                },
                                Lifespan = 5,
                                LateShootTime = 0.1f,
                                Unblockable = true,
                                EffectsOnlyIfHitCharacter = false,
                                EndMode = Projectile.EndLifeMode.Lifespan,
                                DisableOnHit = false,
                                IgnoreShooterCollision = true,

                                TargetingMode = ShootProjectile.TargetMode.ClosestToCharacterAutoTarget,
                                TargetCountPerProjectile = 1,
                                TargetRange = 80f,
                                AutoTarget = true,
                                AutoTargetMaxAngle = 360,
                                AutoTargetRange = AutoTargetRange,
                                ProjectileForce = 50,
                                ImpactSoundMaterial = EquipmentSoundMaterials.Lightning,

                                ProjectileEffects = new SL_EffectTransform[]
                                {
                                    new SL_EffectTransform
                                    {
                                        // These effects run where the projectile hits; with
                                        // EffectsOnlyIfHitCharacter false they can also fire when
                                        // no character is struck.
                                        TransformName = "HitEffects",
                                        Effects = new SL_Effect[]
                                        {
                                            new SL_AddStatusEffect
                                            {
                                                // Compel Duel is named by its string here, with a
                                                // contract chance of 100.
                                                StatusEffect = "Compel Duel",
                                                ChanceToContract = 100
                                            },
                                            new SL_PlayVFX
                                            {
                                                VFXPrefab = SL_PlayVFX.VFXPrefabs.LightningProcBig
                                            },
                                            new SL_PlayVFX
                                            {
                                                VFXPrefab = SL_PlayVFX.VFXPrefabs.ImpactE_Ethereal
                                            },
                                            new SL_PlayVFX
                                            {
                                                VFXPrefab = SL_PlayVFX.VFXPrefabs.Bell
                                            },
                                        }
                                    },
                                }
                            }
                        }
                    }
                }
            };
            // Must run before the prefab lookup below, which reads the prefab under VowOfEmnityID.
            item.ApplyTemplate();

            Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(VowOfEmnityID) as Skill;
            // Finds or creates ActivationEffects and adds the sound and VFX components there.
            Transform activationEffects = TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
            activationEffects.gameObject.AddComponent<VowOfEmnitySoundEffect>();
            activationEffects.gameObject.AddComponent<VowOfEmnityVFXEffect>();

            // Uses the same child name as the EffectTransform declared above, so the auto-target
            // component joins the transform that holds the projectile effect.
            Transform fxRoot = TinyGameObjectManager.GetOrMake(skill.transform, "Effects", true, false);
            fxRoot.gameObject.AddComponent<VowOfEmnityAutoTargetEffect>();

            return skill;
        }
    }
}
