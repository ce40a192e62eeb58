using SideLoader;
using SideLoader.Model;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric;

/// <summary>
/// Spiritual Weapon: casting it applies the Spiritual Weapon status effect. 
/// The skill hosts the cast audio and the summon effect.
/// </summary>
public static class SpiritualWeaponSkill
{
    /// <summary> The skill's item ID. </summary>
    public const int SpiritualWeaponID = -1986;

    /// <summary> Cooldown in seconds. </summary>
    const float Cooldown = 160f;

    /// <summary> Mana cost. </summary>
    const float ManaCost = 15f;

    /// <summary> Item ID of the skill used as template. </summary>
    const int SpellTemplateID = 8200180;

    /// <summary> AssetBundle of the cast audio. </summary>
    const string CastAudioBundle = "spiritualweaponaudio";

    /// <summary>
    /// Adds a new skill for the Cleric class Spiritual Weapon to the game's resources.
    /// </summary>
    /// <returns>Spiritual Weapon.</returns>
    public static Skill Init()
    {
        // The buff is registered before the skill refers to "Spiritual Weapon" by identifier.
        SpiritualWeaponStatusEffect.MakeBuff();

        Transform effectsTransform;

        var item = new SL_Skill
        {
            Name = "Spiritual Weapon",
            Description = "Invoke the ancient art of the Light Menders, shaping raw luminance into a conjured weapon." +
                " The manifested spear strikes nearby foes with searing lightning.",
            Target_ItemID = SpellTemplateID,
            New_ItemID = SpiritualWeaponID,

            SLPackName = Plugin.ModFolderName,
            SubfolderName = "Spiritual Weapon",
            EffectBehaviour = EditBehaviours.Destroy,

            CastType = Character.SpellCastType.Conjure,
            CastModifier = Character.SpellCastModifier.Immobilized,
            CastLocomotionEnabled = false,
            MobileCastMovementMult = -1.0f,
            CastSheatheRequired = 0,

            Cooldown = Cooldown,
            StaminaCost = 0f,
            ManaCost = ManaCost,
            DurabilityCost = 0f,
            DurabilityCostPercent = 0f,

            EffectTransforms =
            [
                new SL_EffectTransform
                {
                    TransformName = "Effects",
                    Effects =
                    [
                        new SL_AddStatusEffect
                        {
                            StatusEffect = "Spiritual Weapon",
                            ChanceToContract = 100
                        }
                    ]
                }
            ]
        };
        item.ApplyTemplate();

        Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(SpiritualWeaponID) as Skill;

        // Only cast effects are kept from the template, as EffectBehaviour Destroy discards its
        // originals.
        effectsTransform = skill.transform.Find("Effects");
        if (effectsTransform != null)
        {
            // The summon effect is set to MultiTargetClientOnly so each client runs it itself.
            effectsTransform.gameObject.AddComponent<SpiritualWeaponSummonEffect>().SyncType 
                = Effect.SyncTypes.MultiTargetClientOnly;
        }

        // Reuses or creates ActivationEffects to host the cast sound.
        var activationEffects = TinyHelper.TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
        activationEffects.gameObject.AddComponent<ClericPlaceholderSound>()
            .BundleName = CastAudioBundle;

        return skill;
    }
}
