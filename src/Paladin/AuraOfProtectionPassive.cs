/*
 * Registers three linked pieces for a protection aura: a visible 3-second buff adding 3
 * PhysicalProtection, a hidden infinite "Source" status that pulses an invisible ally blast
 * carrying that buff, and a passive skill that adds the Source to whoever learns it. Init builds
 * them in that order, and each later piece names by identifier a status that an earlier one
 * registered. The Source is a clone of a vanilla status edited through reflection, with its own
 * family and signature.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TinyHelper;
using UnityEngine;
using static SideLoader.SL_ShootBlast;
using static TinyHelper.TinyGameObjectManager;
using SideLoader;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    // Passive aura: grants 3 Protection while you carry Aura of Protection.
    // Carriers maintain a hidden "Source" status that refreshes every second and blasts
    // the "Aura of Protection" status onto characters within 5m. The buff lasts 3s.
    //
    // The player's "Source" status uses its own EffectSignature: the cloned signature is
    // removed, a new EffectSignature child is added with a fresh UID, and both
    // StatusData.EffectSignature and StatusEffectFamily.EffectSignature are set to it.
    //
    // A Character.LateUpdate patch checks the local player every 2 seconds and re-adds
    // the "Source" status when a carrier of the skill no longer has it.

    public class AuraOfProtectionPassive
    {
        /// <summary>
        /// Negative item ID of the passive; the LateUpdate postfix checks the player's knowledge of
        /// this ID.
        /// </summary>
        public const int AuraOfProtectionID = -1993;

        private const int PassiveTemplateID = 8205280;
        /// <summary>
        /// Identifier of the vanilla status from which both the buff and the Source are cloned.
        /// </summary>
        private const string CloneSourceIdentifier = "Defense Bonus";
        public const float AuraRadius = 5f;
        /// <summary>
        /// With a 1s pulse and a 3s lifespan, an ally inside 5m is hit again about every second. An
        /// ally who leaves range keeps the buff for up to about 3s after the last pulse.
        /// </summary>
        public const float BuffLifespan = 3f;
        public const float PulseInterval = 1f;

        public static void Init()
        {
            // The blast inside the Source adds "Aura of Protection", and the passive adds "Aura of
            // Protection Source". Each status is therefore set up before the piece that names it.
            MakeBuffStatusEffect();
            MakeCarrierStatusEffect();
            MakePassiveSkill();
        }

        // ------------------------------------------------------------------
        //  Buff: +3 Protection
        // ------------------------------------------------------------------

        private static void MakeBuffStatusEffect()
        {
            var statusEffect = new SL_StatusEffect
            {
                Name = "Aura of Protection",
                Description = "Elatt's holy aura granting 3 Barrier and 3 Protection.",
                TargetStatusIdentifier = CloneSourceIdentifier,
                StatusIdentifier = "Aura of Protection",
                Lifespan = BuffLifespan,
                DisplayedInHUD = true,
                IsHidden = false,
                EffectBehaviour = EditBehaviours.Overwrite,
                Effects = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat
                            {
                                // Only physical protection is added, and the AffectStat is flat
                                // because IsModifier is false.
                                Stat_Tag = "PhysicalProtection",
                                AffectQuantity = 3,
                                IsModifier = false
                            },
                        }
                    }
                }
            };
            statusEffect.ApplyTemplate();
            // Runs after ApplyTemplate because it looks up the new buff by its identifier.
            ApplyBuffIcon();
        }

        private static void ApplyBuffIcon()
        {
            var buff = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Aura of Protection");
            if (buff == null) return;
            
            // The icon is read from a SideLoader/Texture2D folder beside the plugin's DLL. A
            // missing file leaves the cloned icon unchanged.
            var texturePath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "SideLoader", "Texture2D", "Aura of Protection.png");
            if (!File.Exists(texturePath)) return;
            
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // PNG's dimensions. A false result skips the icon override.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(texturePath))) return;
            // The sprite spans the whole loaded texture, with its pivot at the centre.
            buff.OverrideIcon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // ------------------------------------------------------------------
        //  Source: hidden per-carrier status that pulses the buff to nearby characters
        // ------------------------------------------------------------------

        private static void MakeCarrierStatusEffect()
        {
            // Step 1: Add to prefab dictionary so GetStatusEffectPrefab can find us
            var prefabs = (Dictionary<string, StatusEffect>)SideLoader.At.GetFieldStatic(typeof(ResourcesPrefabManager), "STATUSEFFECT_PREFABS");

            // Cloned directly from the vanilla status's GameObject rather than authored through
            // SL_StatusEffect, so the fields below are set directly or by reflection.
            var go = TinyHelper.TinyGameObjectManager.InstantiateClone(
                ResourcesPrefabManager.Instance.GetStatusEffectPrefab(CloneSourceIdentifier).gameObject,
                "Aura of Protection Source",
                false, true);
            var statusEffect = go.GetComponent<StatusEffect>();

            // Stored under this key before anything asks for "Aura of Protection Source" by name.
            // An existing entry with the same key is replaced.
            prefabs["Aura of Protection Source"] = statusEffect;

            // Step 2: Set identifier via reflection
            SideLoader.At.SetField(statusEffect, "m_identifierName", "Aura of Protection Source");
            SideLoader.At.SetField(statusEffect, "m_nameLocKey", "Aura of Protection Source");
            SideLoader.At.SetField(statusEffect, "m_descriptionLocKey", "Radiating a protective aura to nearby allies.");

            // The Source's effects run once per PulseInterval, and this is what makes the blast
            // pulse every second.
            statusEffect.RefreshRate = PulseInterval;
            statusEffect.IsHidden = true;
            statusEffect.DisplayInHud = false;
            statusEffect.IsMalusEffect = false;
            // Cleared so that the Source neither depends on nor removes another status inherited
            // from the clone.
            statusEffect.RequiredStatus = null;
            statusEffect.RemoveRequiredStatus = false;

            SideLoader.At.SetField(statusEffect, "m_purgeable", false);

            // Step 3: Create unique family so this doesn't merge with vanilla
            var connectedFamily = new StatusEffectFamily
            {
                Name = "Aura of Protection Source",
                StackBehavior = StatusEffectFamily.StackBehaviors.Parallel,
                MaxStackCount = -1,
                LengthType = StatusEffectFamily.LengthTypes.Infinite
            };
            // A freshly generated UID keeps this family distinct from the one the clone came with.
            SideLoader.At.SetField(connectedFamily, "m_uid", UID.Generate());
            SideLoader.At.SetField(statusEffect, "m_bindFamily", connectedFamily);
            // Bind mode ties the status to the family built just above instead of the cloned one.
            SideLoader.At.SetField(statusEffect, "m_familyMode", StatusEffect.FamilyModes.Bind);

            // Step 4: Fix StatusData lifespan to infinite
            var statusData = new StatusData(statusEffect.StatusData);
            // -1 gives the Source an infinite lifespan, matching the family's Infinite length
            // type. The buff's own 3s lifespan is separate from this.
            statusData.LifeSpan = -1f;
            statusEffect.StatusData = statusData;

            // The clone's stack may still hold the old data, so its first entry is replaced with
            // the infinite copy. A null or empty stack is left alone.
            var statusStack = (List<StatusData>)SideLoader.At.GetField(statusEffect, "m_statusStack");
            if (statusStack != null && statusStack.Count > 0)
            {
                statusStack[0] = statusData;
            }

            // Step 5: Find and destroy clonedSignature
            var clonedSignature = statusEffect.GetComponentInChildren<EffectSignature>();
            if (clonedSignature != null)
            {
                // GameObject.Destroy takes effect at the end of the frame, but nothing below
                // searches for the old signature; the new one is referenced directly.
                GameObject.Destroy(clonedSignature.gameObject);
            }

            // Step 6: Create custom EffectSignature with fresh UID
            var sigGo = TinyHelper.TinyGameObjectManager.MakeFreshObject("Signature", true, true);
            sigGo.transform.SetParent(statusEffect.transform);
            var customSignature = sigGo.AddComponent<EffectSignature>();
            // A new UID keeps this signature separate from the vanilla status's signature.
            customSignature.SignatureUID = UID.Generate();

            // Step 7: Wire up signature to both StatusData and Family
            statusData.EffectSignature = customSignature;
            connectedFamily.EffectSignature = customSignature;

            // Step 8: Create Effects child and attach our VFX + ShootBlast components
            var effectsGo = TinyHelper.TinyGameObjectManager.MakeFreshObject("Effects", true, true, customSignature.transform);
            var vfx = effectsGo.AddComponent<AuraOfProtectionEffect>();
            // UseOnce false lets the VFX effect run on every pulse rather than only the first.
            vfx.UseOnce = false;
							
            // IgnoreShooter false lets the blast hit the carrier too, so the carrier receives the
            // buff along with allies within AuraRadius.
            ShootBlast sb = new SL_ShootBlast
            {
                CastPosition = Shooter.CastPositionType.Local,
                TargetType = Shooter.TargetTypes.Allies,
                TransformName = "ShooterTransform",
                BaseBlast = SL_ShootBlast.BlastPrefabs.OvenBomb,
                Radius = AuraRadius,
                RefreshTime = -1f,
                BlastLifespan = 0f,
                InstantiatedAmount = 1,
                MaxHitTargetCount = -1,
                HitOnShoot = true,
                IgnoreShooter = false,
                ImpactSoundMaterial = EquipmentSoundMaterials.Absorb,
                DontPlayHitSound = true,
                EffectBehaviour = EditBehaviours.Overwrite,
                BlastEffects = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AddStatusEffect
                            {
                                StatusEffect = "Aura of Protection",
                                ChanceToContract = 100
                            }
                        }
                    }
                }
            }.ApplyToTransform(effectsGo.transform) as ShootBlast;

            // Otherwise the oven-bomb blast would show and sound an explosion every second. Its
            // visuals and audio are stripped after the ShootBlast is built.
            MakeBlastInvisible(sb);

            // Step 9: Wire up the EffectSignature to hold both effect components
            customSignature.Effects = new List<Effect>() { sb, vfx };
        }

        private static void MakeBlastInvisible(ShootBlast shootBlast)
        {
            // Returns without changes when the blast was not built or has no base blast.
            if (shootBlast == null || shootBlast.BaseBlast == null)
                return;

            // The edits below are made on the ShootBlast's BaseBlast object itself.
            var blastGo = shootBlast.BaseBlast.gameObject;

            // Remove explosion particles and sound
            var explosionFX = blastGo.transform.Find("ExplosionFX");
            if (explosionFX != null)
                GameObject.Destroy(explosionFX.gameObject);

            var shootSound = blastGo.transform.Find("ShootSound");
            if (shootSound != null)
                GameObject.Destroy(shootSound.gameObject);

            // Remove any remaining particle systems
            foreach (var ps in blastGo.GetComponentsInChildren<ParticleSystem>())
                GameObject.Destroy(ps);

            // Hide visual renderers
            foreach (var renderer in blastGo.GetComponentsInChildren<Renderer>())
                renderer.enabled = false;

            // Hide any lights
            foreach (var light in blastGo.GetComponentsInChildren<Light>())
                light.enabled = false;

            // Hide any child audio sources
            foreach (var audio in blastGo.GetComponentsInChildren<AudioSource>())
                audio.enabled = false;
        }

        // ------------------------------------------------------------------
        //  Passive skill author
        // ------------------------------------------------------------------

        private static void MakePassiveSkill()
        {
            // The passive's only effect adds the Source status. The protection itself comes from
            // the buff that the Source blasts.
            var passive = new SL_Skill
            {
                Name = "Aura of Protection",
                Description = "Elatt's grace radiates from you, granting 3 Barrier and 3 Protection. Allies near you share in your sanctified aura.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = AuraOfProtectionID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Aura of Protection",
                EffectBehaviour = EditBehaviours.Overwrite,
                IsUsable = false,
                CastType = Character.SpellCastType.None,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                Cooldown = 0,
                StaminaCost = 0,
                ManaCost = 0,
                EffectTransforms = new[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Passive",
                        Effects = new SL_Effect[]
                        {
                            new SL_AddStatusEffect
                            {
                                StatusEffect = "Aura of Protection Source",
                                ChanceToContract = 100,
                            }
                        }
                    }
                }
            };
            passive.ApplyTemplate();
        }
    }

    /// <summary>
    /// This postfix runs after every Character's LateUpdate, and any character that is not a local
    /// player returns at once.
    /// </summary>
    [HarmonyPatch(typeof(Character), "LateUpdate")]
    public static class AuraOfProtectionCarrierRefresh
    {
        /// <summary>
        /// Static and shared by all characters. It starts at 0, so the first local-player update
        /// checks immediately.
        /// </summary>
        private static float _nextCheck = 0f;

        private static void Postfix(Character __instance)
        {
            if (!__instance.IsLocalPlayer)
                return;

            if (Time.time < _nextCheck)
                return;

            // The next check is set 2s ahead whether or not anything is added: a check at 10.3s
            // blocks further checks until 12.3s.
            _nextCheck = Time.time + 2f;
            if (!TinyHelper.SkillRequirements.SafeHasSkillKnowledge(__instance, AuraOfProtectionPassive.AuraOfProtectionID))
                return;

            // Skips the add when the Source is already present, so the status is not stacked every
            // 2s.
            if (__instance.StatusEffectMngr.HasStatusEffect("Aura of Protection Source"))
                return;

            __instance.StatusEffectMngr.AddStatusEffect("Aura of Protection Source");
        }
    }
}
