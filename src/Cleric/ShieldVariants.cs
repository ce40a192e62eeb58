/*
 * Defines a static table of shield buffs and turns each entry into a game status effect when
 * MakeAll runs. For each entry, MakeAll clones one existing status through SideLoader and swaps
 * its effects for stat changes built from the entry's non-zero numbers. It then attaches an icon
 * read from disk and an aura made from borrowed VFX prefabs. Both of those steps look the new
 * status up by the entry's Identifier, so they must run after the template is applied. Afterwards
 * the table is cross-checked against ShieldOfFaithVariants.Shields and any mismatch is logged.
 * Find and Announce serve runtime callers and match identifiers without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    // Shield of Faith made into a family of decisions.
    public static class ShieldVariants
    {
        /// <summary>
        /// Every variant is cloned from this existing status, so anything MakeAll does not override
        /// (such as the icon, when no file is found) is inherited from it.
        /// </summary>
        private const string CloneSourceIdentifier = "Defense Bonus";

        /// <summary>
        /// Runeguard's aura is two copies of the same borrowed FX with different tints and start
        /// delays, so their particles begin at 0.33 s and 0.66 s. This array is shared static data,
        /// so a change to it changes Runeguard's aura.
        /// </summary>
        public static readonly Layer[] RuneguardLayers = new[]
        {
            new Layer { VFX = "Runic Protection", Hex = "dd52ea", Opacity = 1f, Delay = 0.33f },
            new Layer { VFX = "Runic Protection", Hex = "629dcb", Opacity = 1f, Delay = 0.66f },
        };

        /// <summary>
        /// Each entry is built into a status named by its Identifier. Fields left unset keep the
        /// defaults declared in Shield, so for example every entry except Rotguard lasts 60
        /// seconds.
        /// </summary>
        public static readonly Shield[] All = new[]
        {
            new Shield
            {
                Identifier = "Flameguard",
                BlockSounds = new[] { "SFX_SKILL_ElemantalProjectileFire_Impact01", "SFX_SKILL_ElemantalProjectileFire_Impact02" },
                Description = "Controlled heat radiates from you. +1 Protection, +1 Barrier, and blocking burns those in front of you.",
                Protection = 1,
                Barrier = 1,
                AuraVFX = "ElemFireBuffFX",
                AuraOpacity = 0.5f,
                IconFile = "Flameguard.png",
                ExtraAuras = RunicLayer("FF8C1A"),
                BlockBlast = "HexTouchScorchBlast",
                BuildupStatus = "Burning",
                BuildupAmount = 33f,
                EnemyVFX = "Burn",
            },
            new Shield
            {
                Identifier = "Frostguard",
                BlockSounds = new[] { "SFX_SKILL_ElemantalProjectileIce_Impact01", "SFX_SKILL_ElemantalProjectileIce_Impact02", "SFX_SKILL_ElemantalProjectileIce_Impact03" },
                Description = "Chilling frost surrounds you. +2 Protection, and blocking slows those in front of you.",
                Protection = 2,
                Barrier = 0,
                AuraVFX = "ElemFrostBuffFX",
                AuraOpacity = 0.5f,
                IconFile = "Frostguard.png",
                ExtraAuras = RunicLayer("A8E6FF"),
                BlockBlast = "HexTouchChillBlast",
                BuildupStatus = "Slow Down",
                BuildupAmount = 33f,
                EnemyVFX = "Chill",
            },
            new Shield
            {
                Identifier = "Veilguard",
                BlockSounds = new[]
                {
                    "SFX_SKILL_ElemantalProjectileEthereal_Impact01",
                    "SFX_SKILL_ElemantalProjectileEthereal_Impact02",
                },
                Description = "You become partially ethereal. +50% status build-up resistance and you take 30% less physical damage - but your own blows land 30% softer.",
                BuildupResistance = 50,
                PhysicalDamageResistance = 30,
                PhysicalDamageBonus = -30,
                BlockSelfVFX = "VFXRunicBlade",
                AuraVFX = "ElemEtherealBuffFX",
                AuraOpacity = 0.5f,
                ApplyVFX = "VFXAetherBomb",
                ApplyVFXSeconds = 2f,
                ApplyVFXOpacity = 0.5f,
                IconFile = "Veilguard.png",
                ExtraAuras = RunicLayer("a775fd"),
            },
            new Shield
            {
                Identifier = "Shockguard",
                BlockSounds = new[] { "SFX_SKILL_ElemantalProjectileElectric_Impact01", "SFX_SKILL_ElemantalProjectileElectric_Impact02", "SFX_SKILL_ElemantalProjectileElectric_Impact03" },
                Description = "Lightning courses through you. +15% Impact Resistance, and blocking attacks jolts enemies in front of you.",
                ImpactResistance = 15,
                AuraVFX = "HexDoomVFX",
                AuraOpacity = 0.5f,
                IconFile = "Shockguard.png",
                ExtraAuras = RunicLayer("ffdd99"),
                BlockBlast = "HexTouchDoomBlast",
                BlockDamage = 2f,
                BlockDamageType = DamageType.Types.Electric,
                BlockImpact = 40f,
                EnemyVFX = "HexDoomVFX",
            },
            new Shield
            {
                Identifier = "Steelguard",
                Description = "Disciplined focus hardens your defenses. +3 Protection and 10% reduced stamina cost.",
                Protection = 3,
                StaminaCostReduction = 10,
                AuraVFX = "ElemLightBuffFX",
                AuraOpacity = 0.5f,
                IconFile = "Steelguard.png",
                ExtraAuras = RunicLayer("FFFFFF"),
            },
            new Shield
            {
                Identifier = "Warguard",
                Description = "Ferocity surges through you. +40% Impact Resistance, and every blow you turn aside feeds your rage - extending it if it burns, kindling it if it does not.",
                ImpactResistance = 30,
                SelfBoonStatus = "Rage",
                SelfBoonExtendSeconds = 5f,
                SelfBoonBuildup = 30f,
                AuraVFX = "VFXRage",
                AuraOpacity = 0.5f,
                IconFile = "Warguard.png",
                ExtraAuras = RunicLayer("8A0303"),
            },
            new Shield
            {
                Identifier = "Rotguard",
                BlockSounds = new[] { "SFX_SKILL_ElemantalProjectileWind_Impact01", "SFX_SKILL_ElemantalProjectileWind_Impact02" },
                Description = "Decay bursts from the shield with every blow it turns aside. When it fades, the corruption returns half of everything it rotted away.",
                Lifespan = 30f,
                IconFile = "Rotguard.png",
                AuraVFX = "HexPoisonNewFX",
                AuraOpacity = 0.5f,
                ExtraAuras = RunicLayer("B6E38C"),
                BlockBlast = "SlugHellCrystalProtectiveCloud",
                BlockDamage = 2f,
                BlockDamageType = DamageType.Types.Decay,
                BlockImpact = 0f,
                EnemyVFX = "HexPoisonVFX",
                EnemyVFXSeconds = 3f,
                ExpiryHealFraction = 0.5f,
                ExpiryRadius = 5f,
                ExpiryVFX = "SlugHellHealFX",
                ExpiryAudio = new[] { "heal1audio", "heal2audio", "heal3audio" },
            },
            new Shield
            {
                Identifier = "Spellguard",
                Description = "Incoming magical projectiles are redirected toward the nearest enemy when blocking. +2 Barrier.",
                Barrier = 2,
                IconFile = "Spellguard.png",
                ExtraAuras = RunicLayer("b6f8f1"),
            },
            new Shield
            {
                Identifier = "Runeguard",
                Description = "Runes spiral around you. +3 Barrier, and elemental blows you block are hurled back as their own hex.",
                Barrier = 3,
                IconFile = "Runeguard.png",
                ExtraAuras = RuneguardLayers,
            },
        };

        /// <summary>
        /// Returns a fresh one-layer array on each call, with full opacity, no delay and no height
        /// offset. Shields built with it therefore never share a layer array.
        /// </summary>
        public static ShieldVariants.Layer[] RunicLayer(string hex)
        {
            return new[]
            {
                new Layer
                {
                    VFX = "Runic Protection",
                    Hex = hex,
                    Opacity = 1f,
                },
            };
        }

        /// <summary>
        /// Linear, case-insensitive scan of All, so Find("flameguard") returns the Flameguard
        /// entry. The first match wins if two identifiers differ only by case.
        /// </summary>
        public static Shield Find(string identifier)
        {
            // Null or empty input returns null without scanning, which callers treat the same as
            // an unknown identifier.
            if (string.IsNullOrEmpty(identifier)) return null;

            for (int i = 0; i < All.Length; i++)
            {
                if (string.Equals(All[i].Identifier, identifier, StringComparison.OrdinalIgnoreCase))
                    return All[i];
            }
            return null;
        }

        /// <summary>
        /// Builds every entry in All, then validates the mappings. It is meant to run once, because
        /// each call instantiates new persistent aura objects.
        /// </summary>
        public static void MakeAll()
        {
            foreach (Shield shield in All)
            {
                // Entries with no identifier are skipped because the identifier is both the status
                // name and the key every later lookup uses.
                if (shield == null || string.IsNullOrEmpty(shield.Identifier)) continue;

                List<SL_Effect> effects = new List<SL_Effect>();

                // Only non-zero legs are written, so each variant shows only
                // the stats it actually changes.
                if (shield.Protection != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "PhysicalProtection", AffectQuantity = shield.Protection, IsModifier = false });

                if (shield.Barrier != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "Barrier", AffectQuantity = shield.Barrier, IsModifier = false });

                if (shield.BuildupResistance != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "StatusEffectBuildUpResistance", AffectQuantity = shield.BuildupResistance, IsModifier = false });

                if (shield.PhysicalDamageResistance != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "PhysicalResistance", AffectQuantity = shield.PhysicalDamageResistance, IsModifier = false });

                if (shield.PhysicalDamageBonus != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "PhysicalDamage", AffectQuantity = shield.PhysicalDamageBonus, IsModifier = false });

                if (shield.ImpactResistance != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "ImpactResistance", AffectQuantity = shield.ImpactResistance, IsModifier = false });

                // Stamina is a modifier rather than a flat add.
                if (shield.StaminaCostReduction != 0)
                    effects.Add(new SL_AffectStat { Stat_Tag = "StaminaCostReduction", AffectQuantity = shield.StaminaCostReduction, IsModifier = true });

                // Worked case: for Veilguard the list holds StatusEffectBuildUpResistance 50,
                // PhysicalResistance 30 and PhysicalDamage -30, while its zero Protection and
                // Barrier add nothing. Steelguard gets a flat PhysicalProtection 3 plus a
                // StaminaCostReduction 10 modifier.
                SL_StatusEffect card = new SL_StatusEffect
                {
                    Name = shield.Identifier,
                    Description = shield.Description,
                    TargetStatusIdentifier = CloneSourceIdentifier,
                    StatusIdentifier = shield.Identifier,
                    Lifespan = shield.Lifespan,
                    DisplayedInHUD = true,
                    IsHidden = false,
                    EffectBehaviour = EditBehaviours.Destroy,

                    Effects = new[]
                    {
                        new SL_EffectTransform
                        {
                            // The stat effects are placed under a child named "Effects".
                            // EditBehaviours.Destroy tells SideLoader to discard the clone
                            // source's existing effects there instead of keeping them alongside
                            // the new ones.
                            TransformName = "Effects",
                            Effects = effects.ToArray()
                        }
                    }
                };
                // Applying the template registers the cloned status. ApplyIcon and ApplyAura fetch
                // it by identifier next, and each quietly does nothing if that lookup returns
                // null.
                card.ApplyTemplate();
                ApplyIcon(shield);
                ApplyAura(shield);
            }

            // Runs only after the loop, so it sees the whole table. It only logs and changes no
            // state.
            CheckMappings();
        }

        /// <summary>
        /// Two passes: the first finds mapping values with no entry in All, and the second finds
        /// entries that no mapping value names. Both compare without regard to case, consistent
        /// with Find.
        /// </summary>
        private static void CheckMappings()
        {
            foreach (KeyValuePair<string, string> mapping in ShieldOfFaithVariants.Shields)
            {
                if (Find(mapping.Value) == null)
                    Plugin.Log?.LogWarning("[Shields] '" + mapping.Key + "' is mapped to '" + mapping.Value + "', which is not in ShieldVariants.All - that boon will grant the plain Shield of Faith. Check the spelling in both tables.");
            }

            // This nested scan is quadratic, but both tables are small and it runs once at build
            // time.
            foreach (Shield shield in All)
            {
                bool granted = false;
                foreach (KeyValuePair<string, string> mapping in ShieldOfFaithVariants.Shields)
                {
                    if (string.Equals(mapping.Value, shield.Identifier, StringComparison.OrdinalIgnoreCase))
                    {
                        granted = true;
                        break;
                    }
                }
                if (!granted)
                    Plugin.Log?.LogWarning("[Shields] '" + shield.Identifier + "' is built but no boon grants it - add a row to ShieldOfFaithVariants.Shields.");
            }
        }

        /// <summary>
        /// Plays the entry's one-off cast effect at the wearer's position. In the shown table only
        /// Veilguard sets ApplyVFX, so for other identifiers this returns immediately.
        /// </summary>
        public static void Announce(Character wearer, string identifier)
        {
            Shield shield = Find(identifier);
            if (wearer == null || shield == null || string.IsNullOrEmpty(shield.ApplyVFX)) return;

            try
            {
                // Length and opacity come from the entry, and the defaults are 2 seconds at full
                // opacity. A failure to play is caught and logged so that it cannot interrupt the
                // caller.
                Paladin.VFXPlayer.Play(shield.ApplyVFX, wearer.transform.position, wearer,
                    shield.ApplyVFXSeconds, null, null, null, false, false, false, shield.ApplyVFXOpacity);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": '" + shield.ApplyVFX + "' would not play on " + wearer.Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Chooses between two aura builders. A non-empty ExtraAuras takes precedence and the
        /// single AuraVFX is then ignored. Without layers, an entry needs an AuraVFX and must not
        /// be marked AuraAttached.
        /// </summary>
        private static void ApplyAura(Shield shield)
        {
            if (shield.ExtraAuras != null && shield.ExtraAuras.Length != 0)
            {
                BuildLayeredAura(shield);
                return;
            }
            if (string.IsNullOrEmpty(shield.AuraVFX)) return;

            // AuraAttached entries get their visuals elsewhere, so no FX is put on the status
            // here. The message records that choice.
            if (shield.AuraAttached)
            {
                Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": aura '" + shield.AuraVFX + "' is attached at cast time rather than carried by the status - see AuraAttached.");
                return;
            }

            StatusEffect status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(shield.Identifier);
            if (status == null) return;

            // The named prefab comes from the VFX player's lookup. An unknown name leaves the buff
            // working but without visuals.
            GameObject prefab = Paladin.VFXPlayer.FindPrefab(shield.AuraVFX);
            if (prefab == null)
            {
                Plugin.Log?.LogMessage("[Shields] '" + shield.AuraVFX + "' is not a known VFX - " + shield.Identifier + " will work but show no aura.");
                return;
            }

            // The aura is a persistent copy, renamed for identification, that acts as the status's
            // FX template. Marking it DontDestroyOnLoad keeps the reference held in
            // status.FXPrefab alive across scene loads.
            GameObject aura = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(aura);
            aura.name = shield.Identifier + "_Aura";

            // Fading runs before the optional tint. For example, an AuraOpacity of 0.5 is logged
            // below as "50% opacity".
            ItemVisualCleanup.FadeHierarchy(aura, shield.AuraOpacity, shield.Identifier + " aura");
            if (!string.IsNullOrEmpty(shield.AuraHex))
                ItemVisualCleanup.TintHierarchy(aura, ItemVisualCleanup.Hex(shield.AuraHex), shield.Identifier + " aura", true);

            // PrepareAura runs on the inactive-to-be template so that every copy the status spawns
            // inherits looping, visible particles.
            PrepareAura(aura, shield);

            // The instantiation mode follows the clone. If it carries a VFXSystem component the
            // status uses VFXSystem mode, otherwise Normal.
            bool isVfxSystem = aura.GetComponent<VFXSystem>() != null;
            status.FxInstantiation = isVfxSystem ? StatusEffect.FXInstantiationTypes.VFXSystem : StatusEffect.FXInstantiationTypes.Normal;
            status.PlayFXOnActivation = true;
            status.FXPrefab = aura.transform;
            // The template is deactivated after preparation so that it is not visible itself and
            // only serves as a source for copies.
            aura.SetActive(false);

            Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": aura '" + shield.AuraVFX + "' attached at " + (shield.AuraOpacity * 100f).ToString() + "% opacity, " + (isVfxSystem ? "VFX" : "Normal") + " mode.");
        }

        /// <summary>
        /// Builds one aura from the status FX of other statuses named by each layer. The first
        /// layer that builds becomes the root, and later layers are parented under it.
        /// </summary>
        private static void BuildLayeredAura(Shield shield)
        {
            StatusEffect status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(shield.Identifier);
            if (status == null) return;

            // firstSource supplies the instantiation mode and offset for the whole aura, so the
            // first successful layer decides how every layer is spawned.
            Transform root = null;
            StatusEffect firstSource = null;
            int built = 0;

            // Layers with no VFX, or whose source status has no FX prefab, are skipped. The
            // numbering in built counts only the layers actually made.
            foreach (Layer layer in shield.ExtraAuras)
            {
                if (layer == null || string.IsNullOrEmpty(layer.VFX)) continue;

                StatusEffect source = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(layer.VFX);
                if (source == null || source.FXPrefab == null)
                {
                    Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": '" + layer.VFX + "' has no status FX to borrow - layer skipped.");
                    continue;
                }

                if (firstSource == null)
                    firstSource = source;

                Transform piece = UnityEngine.Object.Instantiate(source.FXPrefab);
                piece.name = shield.Identifier + "_Layer" + built.ToString();

                if (!string.IsNullOrEmpty(layer.Hex))
                    ItemVisualCleanup.TintHierarchy(piece.gameObject, ItemVisualCleanup.Hex(layer.Hex), shield.Identifier + " layer" + built.ToString(), true);

                if (layer.Opacity < 1f)
                    ItemVisualCleanup.FadeHierarchy(piece.gameObject, layer.Opacity, null);

                // A positive Delay sets the start delay on every particle system in the copy,
                // including inactive ones. Runeguard uses this to stagger its two layers.
                if (layer.Delay > 0f)
                {
                    foreach (ParticleSystem ps in piece.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = ps.main;
                        main.startDelay = layer.Delay;
                    }
                }

                // Only the root is marked DontDestroyOnLoad. The layers parented under it persist
                // because they are its children.
                if (root == null)
                {
                    root = piece;
                    UnityEngine.Object.DontDestroyOnLoad(root.gameObject);
                }
                else
                {
                    // Non-root layers sit at the origin of the root, raised by their Height and
                    // with no rotation, whatever their own transform was. The root's own Height is
                    // not used.
                    piece.SetParent(root, false);
                    piece.localPosition = new Vector3(0f, layer.Height, 0f);
                    piece.localRotation = Quaternion.identity;
                }
                built++;
            }

            if (root == null)
            {
                Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": no layer could be built - the buff will work but wear nothing.");
                return;
            }

            // The status adopts the borrowed FX's spawn mode and offset so the composite aura is
            // placed where the first source's FX would have been.
            status.FxInstantiation = firstSource.FxInstantiation;
            status.FxOffset = firstSource.FxOffset;
            status.PlayFXOnActivation = true;
            status.FXPrefab = root;

            // In VFXSystem mode the root is kept inactive. In other modes it stays active but is
            // moved 10,000 units below the origin, out of view.
            if (firstSource.FxInstantiation == StatusEffect.FXInstantiationTypes.VFXSystem)
            {
                root.gameObject.SetActive(false);
            }
            else
            {
                root.gameObject.SetActive(true);
                root.position = new Vector3(0f, -10000f, 0f);
            }

            Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": aura built from " + built.ToString() + " layer(s) of '" + shield.ExtraAuras[0].VFX + "' (FxInstantiation=" + firstSource.FxInstantiation.ToString() + ", offset=" + firstSource.FxOffset.ToString() + ").");
        }

        /// <summary>
        /// Forces a copied effect to keep showing. It switches on every inactive descendant below
        /// the root and removes any Blast components. It also makes each particle system emit,
        /// render, loop and play on wake, with no stop action.
        /// </summary>
        private static void PrepareAura(GameObject clone, Shield shield)
        {
            if (clone == null) return;

            int switchedOn = 0;
            foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
            {
                // The clone's own root is excluded, so its active state stays under the caller's
                // control. ApplyAura switches it off afterwards.
                if (child == null || child.gameObject == clone || child.gameObject.activeSelf) continue;
                child.gameObject.SetActive(true);
                switchedOn++;
            }

            int blastsRemoved = 0;
            // DestroyImmediate removes the Blast components at once rather than at the end of the
            // frame, so they are gone before the template is stored on the status.
            foreach (Blast blast in clone.GetComponentsInChildren<Blast>(true))
            {
                UnityEngine.Object.DestroyImmediate(blast);
                blastsRemoved++;
            }

            int looped = 0;
            foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;

                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                    renderer.enabled = true;

                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.playOnAwake = true;
                main.stopAction = ParticleSystemStopAction.None;
                looped++;
            }

            // Logs only when something changed. An already-looping prefab with no hidden children
            // or blasts produces no message.
            if (blastsRemoved > 0 || looped > 0 || switchedOn > 0)
                Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": aura prepared - " + blastsRemoved.ToString() + " blast component(s) removed, " + switchedOn.ToString() + " child object(s) switched on, " + looped.ToString() + " particle system(s) set to loop on wake.");
        }

        /// <summary>
        /// Loads a PNG or JPG from a SideLoader/Texture2D folder beside the plugin assembly and
        /// uses it as the status's icon. If the file is missing or unreadable, the clone source's
        /// icon remains.
        /// </summary>
        private static void ApplyIcon(Shield shield)
        {
            if (string.IsNullOrEmpty(shield.IconFile)) return;

            StatusEffect status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(shield.Identifier);
            if (status == null) return;

            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "SideLoader", "Texture2D", shield.IconFile);
            if (!File.Exists(path))
            {
                Plugin.Log?.LogMessage("[Shields] " + shield.Identifier + ": no icon at '" + path + "' - it will use its clone source's icon until that file exists.");
                return;
            }

            // The 2x2 size is only a placeholder. LoadImage resizes the texture to the image's
            // real dimensions, or returns false and leaves the icon unchanged.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return;

            // The sprite covers the whole texture and pivots on its centre.
            status.OverrideIcon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Plain data for one variant. Only some fields are read in this class (identity, stats,
        /// lifespan, aura, icon and ApplyVFX), and the block and expiry fields are stored for use
        /// elsewhere.
        /// </summary>
        public class Shield
        {
            /// <summary>
            /// Used as status name, status identifier, lookup key and prefix for object names and
            /// log lines, so it must be unique without regard to case.
            /// </summary>
            public string Identifier;
            public string Description;
            public int Protection;
            public int Barrier;
            public int BuildupResistance;
            public int PhysicalDamageResistance;
            public int PhysicalDamageBonus;
            public string BlockSelfVFX;
            public int ImpactResistance;
            public int StaminaCostReduction;
            public string AuraVFX;
            public string AuraHex;
            public bool AuraAttached;
            public float AuraHeight;
            public Layer[] ExtraAuras;
            public int ShieldImbuePresetID;
            public string IconFile;
            public string BlockBlast;
            public string BuildupStatus;
            public float BuildupAmount;
            public string SelfBoonStatus;
            public float SelfBoonExtendSeconds;
            public float SelfBoonBuildup;
            public float BlockDamage;
            public DamageType.Types BlockDamageType;
            public float BlockImpact;
            public string EnemyVFX;
            public string[] BlockSounds;
            public string ApplyVFX;
            public float PulseSeconds;
            public float PulseDamage;
            public DamageType.Types PulseDamageType;
            public string PulseVFX;
            public string PulseEnemyVFX;
            public float ExpiryHeal;
            public float ExpiryHealFraction;
            public string ExpiryVFX;
            public string[] ExpiryAudio;
            /// <summary>
            /// Passed directly as the cloned status's lifespan, so every entry lasts 60 seconds
            /// unless it sets its own value, as Rotguard does with 30.
            /// </summary>
            public float Lifespan = 60f;
            public float BlockSelfVFXSeconds = 3f;
            public float BlockSelfVFXOpacity = 1f;
            /// <summary>
            /// The fraction passed to FadeHierarchy for a single-prefab aura. 1 keeps full opacity.
            /// </summary>
            public float AuraOpacity = 1f;
            public float EnemyVFXSeconds = 2f;
            public float ApplyVFXSeconds = 2f;
            public float ApplyVFXOpacity = 1f;
            public float PulseRadius = 2f;
            public float PulseEnemyVFXSeconds = 2f;
            public float ExpiryRadius = 5f;
        }

        /// <summary>
        /// One borrowed-FX piece of a layered aura. VFX names a status whose FXPrefab is copied,
        /// and Hex, if set, tints that copy.
        /// </summary>
        public class Layer
        {
            public string VFX;
            public string Hex;
            /// <summary>
            /// Start delay in seconds for every particle system in the layer. A value of 0 or less
            /// leaves the systems untouched.
            /// </summary>
            public float Delay;
            /// <summary>
            /// Vertical offset from the root. It applies only to layers after the first successful
            /// one.
            /// </summary>
            public float Height;
            /// <summary>
            /// Values below 1 fade the layer's copy. At the default of 1 no fade is applied.
            /// </summary>
            public float Opacity = 1f;
        }
    }
}
