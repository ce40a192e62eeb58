using SideLoader;
using System.Linq;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric;

/// <summary>
/// Configuration knobs for Spirit Guardians. Everything the player or a modder is likely to tune lives here.
/// </summary>
public static class SpiritGuardiansSkill
{
    /// <summary>
    /// The skill's item ID.
    /// </summary>
    public const int SpiritGuardiansID = -1985;

    /// <summary>Cooldown in seconds.</summary>
    private const float Cooldown = 160.0f;

    /// <summary>Mana cost.</summary>
    private const float ManaCost = 25.0f;

    /// <summary>The duration any spirit will persist before its own destruction.</summary>
    public const float Duration = 30.0f;

    /// <summary>The number of spirits orbiting the caster simultaneously.</summary>
    public const int ProjectileCount = 5;

    /// <summary>
    /// Distance from the caster to each spirit.
    /// </summary>
    public const float Radius = 2.5f;

    /// <summary>
    /// Meters above the foot position at which the spirits orbit.
    /// </summary>
    public const float GroundHeight = 0.75f;

    /// <summary>
    /// Local-scale multiplier applied to the spirits.
    /// </summary>
    public const float VisualScale = 1.0f;

    /// <summary>The orbit speed of the spirits in degrees per second.</summary>
    public const float AngularSpeedDegPerSec = 60.0f;

    /// <summary>
    /// The non-negative contact radius in meters.
    /// </summary>
    public const float ContactRadius = 1.75f;

    /// <summary>
    /// Non-negative cooldown in seconds before the same enemy can be hit again.
    /// </summary>
    public const float HitCooldownPerEnemy = 1.0f;

    /// <summary>Damage applied to enemies whose cooldowns permit it.</summary>
    public const float Damage = 5.0f;

    /// <summary>Knockback force applied to contacted enemies.</summary>
    public const float Knockback = 25.0f;

    /// <summary>
    /// Non-negative addition to the Cripple condition's buildup per contact.
    /// </summary>
    public const float CrippleBuildup = 20.0f;

    /// <summary>
    /// The status effect used to slow contacted enemies.
    /// </summary>
    public const string CrippleIdentifier = "Cripple";

    /// <summary>
    /// Particle identifier for the contact burst.
    /// </summary>
    public const string ImpactVFX = "HexTouchDoomBlast";

    /// <summary>
    /// Particle identifier for the optional expiry burst.
    /// </summary>
    public const string ExpiryVFX = "VFXBoonBolt";

    /// <summary>
    /// Lead time in seconds before expiry at which the expiry burst plays.
    /// </summary>
    public const float ExpiryVFXLeadTime = 1.0f;

    /// <summary>Optional cosmetic sink from ambient height to foot height.</summary>
    public const float ExpiryVFXHeightDrop = 0.6f;

    /// <summary>
    /// Projectile prefab used for the orbiting spirits.
    /// </summary>
    public const SL_ShootProjectile.ProjectilePrefabs Visual = SL_ShootProjectile.ProjectilePrefabs.RitualDaggerProjectile;

    /// <summary>
    /// Master switch: when false no companion is spawned.
    /// </summary>
    public const bool CompanionEnabled = true;

    /// <summary>
    /// Projectile prefab whose visual stands in for the companion.
    /// </summary>
    public const SL_ShootProjectile.ProjectilePrefabs CompanionCharm = SL_ShootProjectile.ProjectilePrefabs.RuffledWildflower;

    /// <summary>
    /// Multiplier on the prefab's localScale.
    /// </summary>
    public const float CompanionScale = 1.0f;

    /// <summary>
    /// Extra meters added to the spirits' GroundHeight to float the companion.
    /// </summary>
    public const float CompanionHeightOffset = 0.0f;

    /// <summary>
    /// Tint as a hex color string (RRGGBB), applied to the companion.
    /// </summary>
    public const string CompanionTintHex = "fff0d9";

    /// <summary>
    /// Opacity of the companion in [0,1].
    /// </summary>
    public const float CompanionOpacity = 0.75f;

    /// <summary>
    /// Trail handling modes for the spirits' visuals.
    /// </summary>
    public enum TrailHandling
    {
        /// <summary>Trails left exactly as the prefab ships them.</summary>
        Stock,

        /// <summary>
        /// The members below Stock are choices for the spirits' trail treatment; only TrailMode
        /// selects among them.
        /// </summary>
        RebaseWorld,

        RebaseAll,

        AttachTrails,

        RebaseAndAttach,

        RebaseNoTrails,

        NoTrails
    }

    /// <summary>
    /// Trail handling mode used for the spirits' visuals.
    /// </summary>
    public const TrailHandling TrailMode = TrailHandling.Stock;

    /// <summary>
    /// Particle-name fragments neutralized per spirit.
    /// </summary>
    public static readonly string[] DisableParticleNames = [];

    /// <summary>
    /// Multiplier on every particle emission rate per spirit. 
    /// 1 leaves the prefab authoring untouched.
    /// </summary>
    public const float EmissionBoost = 2.0f;

    /// <summary>
    /// Multiplier on every particle lifetime per spirit.
    /// </summary>
    public const float LifetimeBoost = 4.0f;

    /// <summary>
    /// When true, TrailRenderer components in the spirits' visuals are disabled.
    /// </summary>
    public const bool DisableTrailRenderers = false;

    /// <summary>
    /// AssetBundle carrying the cast audio.
    /// </summary>
    public const string CastAudioBundle = "spiritguardiansaudio";

    /// <summary>
    /// Item ID of the skill used as template.
    /// </summary>
    private const int ConjureID = 8100150;

    /// <summary>
    /// Adds a new skill for the Cleric class Spirit Guardians to the game's resources.
    /// </summary>
    /// <returns>Spirit Guardians.</returns>
    public static Skill Init()
    {
        // Registers the status effect first, since the skill applies "Spirit Guardians" by
        // identifier.
        SpiritGuardiansStatusEffect.MakeBuff();

        Transform effectsTransform;

        SL_AttackSkill item = (new SL_AttackSkill()
        {
            Name = "Spirit Guardians",
            Description = "Call forth radiant spirits to protect you, " +
                "striking any foe who nears with lightning and " +
                "staggering force, slowing their pursuit.",
            Target_ItemID = ConjureID,
            New_ItemID = SpiritGuardiansID,
            
            SLPackName = Plugin.ModFolderName, 
            SubfolderName = "Spirit Guardians",
            EffectBehaviour = EditBehaviours.Destroy,

            CastModifier = Character.SpellCastModifier.Immobilized, 
            CastLocomotionEnabled = false, // Can't move while casting.
            MobileCastMovementMult = -1.0f,
            CastSheatheRequired = 0,

            Cooldown = Cooldown,
            StaminaCost = 0.0f,
            ManaCost = ManaCost,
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
                        new SL_AddStatusEffect 
                        {
                            StatusEffect = "Spirit Guardians",
                            ChanceToContract = 100
                        }
                    ]
                }
            ]
        });
        item.ApplyTemplate();

        Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(SpiritGuardiansID) as Skill;

        // The summon effect is attached next to the status application, so it runs with the same
        // cast; a template without an Effects child gets no summon.
        effectsTransform = skill.transform.Find("Effects");
        if (effectsTransform != null)
        {
            effectsTransform.gameObject.AddComponent<SpiritGuardiansSummonEffect>();
        }

        // Cast audio and visual effects are kept on ActivationEffects so they play at activation,
        // separate from the Effects transform.
        var activationEffects = TinyHelper.TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
        activationEffects.gameObject.AddComponent<ClericPlaceholderSound>()
            .BundleName = CastAudioBundle;
        activationEffects.gameObject.AddComponent<SpiritGuardiansVFXEffect>();

        return skill;
    }
}
