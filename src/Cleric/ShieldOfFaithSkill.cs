using SideLoader;
using System;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric;

/// <summary>
/// Shield of Faith: active skill that grants the Shield of Faith status effect 
/// to the player and nearby allies through an invisible blast.
/// </summary>
public class ShieldOfFaithSkill
{
    /// <summary>
    /// The skill's item ID.
    /// </summary>
    public const int ShieldOfFaithID = -1990;
    /// <summary>
    /// Item ID of the skill used as template.
    /// </summary>
    private const int InfuseFireID = 8200103;

    /// <summary>
    /// Imbue preset ID of the lightning shield.
    /// </summary>
    private const int LightningShieldImbuePresetID = 216;

    /// <summary>
    /// Flat ally aura radius in meters used for nearby ally shield propagation.
    /// </summary>
    public const float AllyRadius = 5.0f;

    /// <summary> 
    /// The duration in seconds of a weapon imbuement.
    /// </summary>
    private const float ImbueLifespan = 180.0f;

    /// <summary>
    /// Name of the AssetBundle holding the cast audio.
    /// </summary>
    const string CastAudioBundle = "shieldoffaithaudio";

    /// <summary>
    /// Grip animation forced while casting.
    /// </summary>
    private static readonly Weapon.WeaponType ForcedGripWeaponType = Weapon.WeaponType.Mace_1H;


    /// <summary>
    /// Adds the Shield of Faith skill to the game's resources.
    /// </summary>
    /// <returns>Shield of Faith.</returns>
    public static Skill Init()
    {
        // The buff must be registered before the template below, since the blast adds the "Shield
        // of Faith" status effect by its identifier.
        ShieldOfFaithStatusEffect.MakeBuff();

        ShootBlast[] shootBlasts;

        SL_AttackSkill item = (new SL_AttackSkill()
        {
            Name = "Shield of Faith",
            Description = "Call upon the Wind of Passion, letting its " +
                "fierce conviction shape your last acquired boon into a " +
                "protective art, carrying its protection through you, " +
                "sharing part of it with nearby allies.",
            Target_ItemID = InfuseFireID,
            New_ItemID = ShieldOfFaithID,

            SLPackName = Plugin.ModFolderName, 
            SubfolderName = "Shield of Faith",
            EffectBehaviour = EditBehaviours.Destroy,

            CastType = Character.SpellCastType.SelfImbue, 
            CastModifier = Character.SpellCastModifier.Immobilized, 
            CastLocomotionEnabled = false,
            MobileCastMovementMult = -1.0f,
            CastSheatheRequired = 2, // Weapon in Hand

            Cooldown = 120,
            StaminaCost = 0.0f,
            ManaCost = 10,
            DurabilityCost = 0.0f,
            DurabilityCostPercent = 0.0f,
            RequiredWeaponTypes = [],

            EffectTransforms =
            [
                new SL_EffectTransform
                {
                    TransformName = "Effects",
                    Effects = 
                    [
                        new SL_ShootBlast
                        {
                            CastPosition = Shooter.CastPositionType.Local,
                            LocalPositionAdd = new Vector3 (0.0f, 1.0f, 0.0f ),
                            TargetType = Shooter.TargetTypes.Allies,
                            TransformName = "ShooterTransform",

                            // Invisible blast and Ally Radius.
                            BaseBlast = SL_ShootBlast.BlastPrefabs.Purify,
                            Radius = AllyRadius,
                            RefreshTime = -1.0f,  // One-time blast.
                            BlastLifespan = 0.0f,
                            InstantiatedAmount = 1,
                            Interruptible = false,
                            MaxHitTargetCount = -1,
                            HitOnShoot = true,
                            IgnoreShooter = false,
                            ParentToShootTransform = false,
                            ImpactSoundMaterial = EquipmentSoundMaterials.SilkBandageEquipmentSound,
                            DontPlayHitSound=true,
                            EffectBehaviour = EditBehaviours.Destroy,

                            BlastEffects = 
                            [
                                new SL_EffectTransform
                                {
                                    TransformName = "Effects",
                                    Effects = 
                                    [
                                        new SL_AddStatusEffect 
                                        {
                                            StatusEffect = "Shield of Faith",
                                            ChanceToContract = 100
                                        }
                                    ]
                                }
                            ]
                        }
                    ]
                }
            ]
        });
        // The prefab only exists after ApplyTemplate, so the lookup below must follow it.
        item.ApplyTemplate();

        Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(ShieldOfFaithID) as Skill;
        CustomSkillIcon.Apply(skill, "-1990_Shield of Faith");
        // The grip selector and cast sound hang off the ActivationEffects child, created here if
        // the template lacks one.
        var activationEffects = TinyHelper.TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);

        activationEffects.gameObject.AddComponent<CustomGrip.WeaponSkillAnimationSelector>()
            .WeaponType = ForcedGripWeaponType;

        activationEffects.gameObject.AddComponent<ClericPlaceholderSound>()
            .BundleName = CastAudioBundle;

        // Hidden children are included because the blast transforms may be inactive on the prefab.
        shootBlasts = skill.GetComponentsInChildren<ShootBlast>(true);
        if (shootBlasts.Length > 0)
        {
            // Only the first blast is stripped of visuals; the skill defines exactly one.
            MakeBlastInvisible(shootBlasts[0]);
            if (shootBlasts[0].BaseBlast.transform.Find("Effects") is Transform blastEffectsTransform)
            {
                blastEffectsTransform.gameObject.AddComponent<ShieldOfFaithImbueVFXEffect>();
            }
        }

        return skill;
    }

    /// <summary>
    ///  Hides a blast by destroying its explosion effect, shoot sound and particle systems, 
    ///  and disabling its renderers, lights and audio sources.
    /// </summary>
    /// <param name="shootBlast">The blast whose BaseBlast is to be rendered invisible.</param>
    public static void MakeBlastInvisible(ShootBlast shootBlast)
    {
        // A missing blast or BaseBlast leaves nothing to hide, so the call is a no-op.
        if (shootBlast == null || shootBlast.BaseBlast == null) 
        { return; }

        GameObject blastObject = shootBlast.BaseBlast.gameObject;

        Transform explosionFxTransform = blastObject.transform.Find("ExplosionFX");
        if (explosionFxTransform != null)
        { UnityEngine.Object.Destroy(explosionFxTransform.gameObject); }

        Transform shootSoundTransform = blastObject.transform.Find("ShootSound");
        if (shootSoundTransform != null)
        { UnityEngine.Object.Destroy(shootSoundTransform.gameObject); }

        // Particle system components are destroyed while renderers, lights and audio are only
        // disabled, keeping those objects in place for the blast's other children.
        foreach (ParticleSystem system in blastObject.GetComponentsInChildren<ParticleSystem>())
        {
            UnityEngine.Object.Destroy(system);
        }

        foreach (Renderer renderer in blastObject.GetComponentsInChildren<Renderer>())
        {
            renderer.enabled = false;
        }

        foreach (Light light in blastObject.GetComponentsInChildren<Light>())
        {
            light.enabled = false;
        }

        foreach (AudioSource audio in blastObject.GetComponentsInChildren<AudioSource>())
        {
            audio.enabled = false;
        }
    }
}
