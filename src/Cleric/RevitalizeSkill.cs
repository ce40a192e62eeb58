/*
 * Defines the Revitalize spell by cloning a template attack skill. After a one-second delay, the
 * caster gains the Revitalize status. At the same moment, an invisible allied blast around the
 * caster gives each character it hits the same status plus flat stamina and mana. Init first runs
 * the network and buff setup, then builds the skill, strips inherited visuals and hides the blast.
 * It then sets the icon and adds the revive, sound and visual components to the prefab. HitDelay
 * ties the status, the blast and the revive effect to the same moment.
 */
using Champions_of_Elatt.Paladin;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public static class RevitalizeSkill
    {
        public const int RevitalizeID = -1988;

        private const float Cooldown = 300f;
        private const float ManaCost = 40f;

        /// <summary>
        /// Radius of the allied blast; it is public so other classes can read it.
        /// </summary>
        public const float Radius = 15f;

        public const float ReviveBurntHealthCleared = 0.75f;
        public const float ReviveHealthPercent = 0.25f;
        public const float ReviveStaminaPercent = 0.25f;

        public const float InstantStamina = 20f;
        public const float InstantMana = 20f;

        public const float HitDelay = 1f;

        public const string CastAudioBundle = "revitalizeaudio";

        private const int SpellTemplateID = 8200180;

        public static Skill Init()
        {
            // These calls run before ApplyTemplate, so their setup exists before the skill that
            // names the "Revitalize" status effect is built.
            RevitalizeNetwork.Setup();
            RevitalizeStatusEffect.MakeBuff();

            SideLoader.SL_AttackSkill sl = new SideLoader.SL_AttackSkill
            {
                Name = "Revitalize",
                Description = "Raise fallen allies, removing burnt health, and invigorate all nearby allies, granting 0.5 health, stamina, and mana recovery, and half the duration of all debuffs.",

                Target_ItemID = SpellTemplateID,
                New_ItemID = RevitalizeID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Revitalize",
                EffectBehaviour = SideLoader.EditBehaviours.Override,

                CastType = Character.SpellCastType.Serenity,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                CastSheatheRequired = 0,

                Cooldown = Cooldown,
                StaminaCost = 0f,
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
                            new SideLoader.SL_AddStatusEffect
                            {
                                // The blast below ignores the shooter, so the caster receives the
                                // status through this separate delayed effect instead.
                                StatusEffect = "Revitalize",
                                ChanceToContract = 100,
                                Delay = HitDelay,
                            },

                            new SideLoader.SL_ShootBlast
                            {
                                Delay = HitDelay,

                                CastPosition = Shooter.CastPositionType.Appendage,
                                LocalPositionAdd = new Vector3(0f, 1.0f, 0f),
                                TargetType = Shooter.TargetTypes.Allies,
                                TransformName = "ShooterTransform",

                                BaseBlast             = SideLoader.SL_ShootBlast.BlastPrefabs.Runic_Holy,
                                Radius                = Radius,
                                RefreshTime           = -1f,
                                BlastLifespan         = 0f,
                                InstantiatedAmount    = 1,
                                Interruptible         = false,
                                MaxHitTargetCount     = -1,

                                HitOnShoot               = true,
                                IgnoreShooter            = true,
                                ParentToShootTransform   = false,

                                ImpactSoundMaterial = EquipmentSoundMaterials.Cloth,
                                DontPlayHitSound    = true,

                                BlastEffects = new SideLoader.SL_EffectTransform[]
                                {
                                    new SideLoader.SL_EffectTransform()
                                    {
                                        // Applied to every character the blast hits: the status,
                                        // 20 stamina, and 20 mana as a flat recovery rather than a
                                        // modifier.
                                        TransformName = "Effects",
                                        Effects = new SideLoader.SL_Effect[]
                                        {
                                             new SideLoader.SL_AddStatusEffect
                                             {
                                                 StatusEffect = "Revitalize",
                                                 ChanceToContract = 100
                                             },

                                            new SideLoader.SL_AffectStamina
                                            {
                                                AffectQuantity = InstantStamina
                                            },
                                            new SideLoader.SL_AffectMana
                                            {
                                                AffectType = AffectMana.AffectTypes.Recovery,
                                                AffectQuantity = InstantMana,
                                                IsModifier = false
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            };
            // Must run before the prefab lookup by RevitalizeID below.
            sl.ApplyTemplate();

            Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(RevitalizeID) as Skill;
            SkillInheritedVFX.Strip(skill, "Revitalize");

            ShootBlast blast = skill.GetComponentInChildren<ShootBlast>(true);
            // The blast prefab keeps its hit behaviour; only its visuals and sounds are removed,
            // and a RevitalizeBlastMarker is added to it.
            if (blast != null && blast.BaseBlast != null)
            {
                MakeBlastInvisible(blast);

                blast.BaseBlast.gameObject.AddComponent<RevitalizeBlastMarker>();
            }

            CustomSkillIcon.Apply(skill, "-1988_Revitalize");

            Transform effectsAnchor = skill.transform.Find("Effects");
            // The revive effect also waits HitDelay, so raising allies lines up with the blast and
            // the status.
            if (effectsAnchor != null)
                effectsAnchor.gameObject.AddComponent<RevitalizeReviveEffect>().Delay = HitDelay;

            // The cast sound and visuals go on an ActivationEffects child, which is created if
            // absent.
            Component activation = TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
            activation.gameObject.AddComponent<ClericPlaceholderSound>().BundleName = CastAudioBundle;
            activation.gameObject.AddComponent<RevitalizeVFXEffect>();

            return skill;
        }

        /// <summary>
        /// Hides a blast prefab without removing its logic. It destroys the ExplosionFX and
        /// ShootSound children and the particle systems it finds, then disables renderers, lights
        /// and audio sources.
        /// </summary>
        private static void MakeBlastInvisible(ShootBlast shootBlast)
        {
            if (shootBlast == null || shootBlast.BaseBlast == null) { return; }

            GameObject baseBlast = shootBlast.BaseBlast.gameObject;

            Transform explosion = baseBlast.transform.Find("ExplosionFX");
            if (explosion != null) UnityEngine.Object.Destroy(explosion.gameObject);

            Transform shootSound = baseBlast.transform.Find("ShootSound");
            if (shootSound != null) UnityEngine.Object.Destroy(shootSound.gameObject);

            // These searches skip inactive children because includeInactive is not passed. Destroy
            // is deferred, so children destroyed above can still be found by them.
            foreach (ParticleSystem ps in baseBlast.GetComponentsInChildren<ParticleSystem>())
                UnityEngine.Object.Destroy(ps);

            foreach (Renderer r in baseBlast.GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (Light l in baseBlast.GetComponentsInChildren<Light>()) l.enabled = false;
            foreach (AudioSource a in baseBlast.GetComponentsInChildren<AudioSource>()) a.enabled = false;
        }
    }
}
