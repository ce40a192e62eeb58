/*
 * Init builds the skill in one fixed sequence: it fills an SL_AttackSkill definition, applies it
 * so SideLoader creates the prefab, fetches that prefab by BlessedID, and then changes it. The VFX
 * strip, icon, audio component, blast silencing and cast-effect component all act on the object
 * returned after ApplyTemplate, so none of them can move above it. The caster receives "Shared
 * Guidance" twice over: once from the plain "Effects" transform and once from the mirror blast,
 * which also reaches allies.
 */
using Champions_of_Elatt.Paladin;
using SideLoader;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Defines the "Guidance of The Winds" skill by cloning template 8200180. It gives "Shared
    /// Guidance" to the caster and, through the mirror blast, to allies within 5 m, and attaches
    /// cast audio and VFX.
    /// </summary>
    public static class BlessedSkill
    {
        /// <summary>
        /// Used both as the ID of the new item and as the key that fetches the finished prefab
        /// after ApplyTemplate.
        /// </summary>
        public const int BlessedID = -1987;
        const float Cooldown = 60f;
        const float ManaCost = 5f;
        public const string CastAudioBundle = "guidanceaudio";
        public const float BundleAudioDelay = 0f;
        public const float GameSoundDelay = 1.1f;
        public const float HeadBlastDelay = 1.6f;
        public const float ImpactSoundDelay = 1.1f;
        public const string CastGameSound = "SFX_SKILL_ShieldCharge_Whoosh";
        public const string HeadBlast = "ForcePush";
        public const float HeadHeight = 1.4f;
        public const float HeadBlastLifetime = 4f;
        private const int BlessedTemplateID = 8200180;

        /// Extra transform added under the skill item that holds the mirror's
        /// shoot-blast effect.
        public const string MirrorTransformName = "BlockEffects_GuideOfWindsMirror";

        /// <summary>
        /// An expression-bodied property, so each read builds a fresh white Color at half alpha.
        /// </summary>
        public static Color HeadBlastTint => new Color(1f, 1f, 1f, 0.5f);
        /// <summary>
        /// Read from RitesOfAscensionRitual.Up_FromForward at each access instead of being copied
        /// once.
        /// </summary>
        public static Vector3 HeadBlastAim => RitesOfAscensionRitual.Up_FromForward;

        public static Skill Init()
        {
            var skillSL = new SL_AttackSkill();
            skillSL.Name = "Guidance of The Winds";
            skillSL.Description = "Call upon the Inside Wind, the breath of the soul. Your next boon flows through you, carried by the Winds of Kindness and Reason, weaving your spirit’s strength into nearby allies.";
            skillSL.Target_ItemID = BlessedTemplateID;
            skillSL.New_ItemID = BlessedID;
            skillSL.SLPackName = Plugin.ModFolderName;
            skillSL.SubfolderName = "Bless";
            // With Overwrite, the EffectTransforms assigned below replace the effects inherited
            // from template 8200180.
            skillSL.EffectBehaviour = EditBehaviours.Overwrite;
            skillSL.CastType = Character.SpellCastType.Fast;
            skillSL.CastModifier = Character.SpellCastModifier.Immobilized;
            skillSL.CastLocomotionEnabled = false;
            skillSL.MobileCastMovementMult = -1;
            skillSL.CastSheatheRequired = 0;
            skillSL.Cooldown = Cooldown;
            skillSL.StaminaCost = 0f;
            skillSL.ManaCost = ManaCost;
            skillSL.DurabilityCost = 0f;
            skillSL.DurabilityCostPercent = 0f;
            skillSL.RequiredWeaponTypes = new Weapon.WeaponType[] { };

            // The first transform applies the status to the caster directly. The second shoots an
            // ally-targeted blast whose own "Effects" transform applies the same status to each
            // character hit.
            skillSL.EffectTransforms = new[]
            {
                new SL_EffectTransform
                {
                    TransformName = "Effects",
                    Effects = new SL_Effect[]
                    {
                        new SL_AddStatusEffect { StatusEffect = "Shared Guidance", ChanceToContract = 100 },
                    }
                },
                new SL_EffectTransform
                {
                    TransformName = MirrorTransformName,
                    Effects = new SL_Effect[]
                    {
                        new SL_ShootBlast
                        {
                            // The blast is placed relative to the caster and raised 1 m. It
                            // reaches allies within 5 m, and because IgnoreShooter is false, the
                            // caster is not excluded from it.
                            CastPosition = Shooter.CastPositionType.Local,
                            LocalPositionAdd = new Vector3(0, 1f, 0),
                            TargetType = Shooter.TargetTypes.Allies,
                            TransformName = "MirrorShooter",
                            BaseBlast = SL_ShootBlast.BlastPrefabs.ForcePush,
                            Radius = 5f,
                            RefreshTime = -1f,
                            BlastLifespan = 0f,
                            InstantiatedAmount = 1,
                            IgnoreShooter = false,
                            BlastEffects = new SL_EffectTransform[]
                            {
                                new SL_EffectTransform
                                {
                                    TransformName = "Effects",
                                    Effects = new SL_Effect[]
                                    {
                                        new SL_AddStatusEffect { StatusEffect = "Shared Guidance", ChanceToContract = 100 },
                                    }
                                }
                            },
                        }
                    }
                }
            };

            // This creates and registers the prefab under BlessedID, and the GetItemPrefab lookup
            // below depends on that.
            skillSL.ApplyTemplate();

            // Every later step changes this one prefab object.
            Skill skillPrefab = ResourcesPrefabManager.Instance.GetItemPrefab(BlessedID) as Skill;
            // Passes the inherited skill's name to SkillInheritedVFX.Strip before the new audio
            // and effects are attached.
            SkillInheritedVFX.Strip(skillPrefab, "Guide of Winds");
            CustomSkillIcon.Apply(skillPrefab, "-1987_Bless");

            // Reuses or creates the "ActivationEffects" child. Both the sound component and
            // GuideOfWindsCastEffect are attached to it.
            var activationEffects = TinyGameObjectManager.GetOrMake(skillPrefab.transform, "ActivationEffects", true, false);
            // ClericPlaceholderSound gets the "guidanceaudio" bundle with a zero delay.
            var placeholderComp = activationEffects.gameObject.AddComponent<ClericPlaceholderSound>();
            placeholderComp.BundleName = CastAudioBundle;
            placeholderComp.DelaySeconds = BundleAudioDelay;

            // The mirror's delivery blast stays invisible and silent; only the
            // trigger's own coloured blast is shown.
            foreach (var blast in skillPrefab.GetComponentsInChildren<ShootBlast>(true))
            {
                // Blasts without a parent are skipped, since the name test below reads the parent.
                if (blast == null || blast.transform.parent == null) continue;
                // A blast matches when it sits on the mirror transform itself or directly under
                // it. Any other ShootBlast found, including inactive ones, is left untouched.
                if (blast.transform.parent.name != MirrorTransformName && blast.transform.name != MirrorTransformName) continue;

                ShieldOfFaithSkill.MakeBlastInvisible(blast);
                // Logged once for each matched blast.
                Plugin.Log?.LogMessage("[GuideOfWinds] The mirror's delivery blast has been silenced - only the trigger's own coloured blast is seen and heard now.");
            }

            // Added last, on the same ActivationEffects object as the sound component.
            activationEffects.gameObject.AddComponent<GuideOfWindsCastEffect>();
            return skillPrefab;
        }
    }
}
