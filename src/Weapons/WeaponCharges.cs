/*
 * Builds one WeaponChargeConfig per chargeable weapon and passes each to WeaponCharge.Register
 * from Init, after WeaponChargeNetwork.Setup has run. The nested static classes hold the numbers,
 * colours and VFX lists that Init copies into each config, so Init itself only wires fields
 * together. Lightshot, Healing Incense and Shockwave set a Payload burst. Spearbolt and Gigas Wave
 * set a Projectile, which WeaponChargeProjectile turns into a cloned bolt whose WeaponChargeBolt
 * hits characters along its path. White and WhiteBlue are shared by the nested classes and
 * PrimedFX.
 */
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    /// <summary>
    /// Registration of the chargeable weapons. Everything about a weapon lives in its
    /// WeaponChargeConfig: the trigger, the payload and its damage or healing, the burst and hit
    /// VFX, the projectile, the audio and the primed VFX. Tuning is a number change here.
    /// </summary>
    public static class WeaponCharges
    {
        /// <summary>
        /// Pure white, used as the tint of the zero-delay burst effects of Lightshot and Gigas Wave
        /// and of the Halberd's primed VFX.
        /// </summary>
        public static readonly Color White     = ItemVisualCleanup.Hex("ffffff");
        /// <summary>
        /// Alias of ItemVisualCleanup.WhiteBlue, so the nested classes and PrimedFX can use the
        /// short name; the Spearbolt, Shockwave, Lightlance and Mighty Gavel effects take their
        /// tint from it.
        /// </summary>
        public static readonly Color WhiteBlue = ItemVisualCleanup.WhiteBlue;

        /// <summary>The scorch mark left where the Lightshot burst lands.</summary>
        public const string DivineSmiteScorchVFX = "JinxProjectile_VFXScorch";

        public const string HolyBlazeVFX = "HolyBlazeVFX";

        /// <summary>The Exalted Blade.</summary>
        public const int ExaltedBladeID = -1961;

        /// <summary>Elatt's Lightlance.</summary>
        public const int LightlanceID = -1946;

        /// <summary>The Devotee's Mace.</summary>
        public const int DevoteesMaceID = -1951;

        /// <summary>The Mighty Gavel.</summary>
        public const int MightyGavelID = -1960;

        /// <summary>The Lightreaver Halberd.</summary>
        public const int LightreaverHalberdID = -1947;

        /// <summary>
        /// The dispersion burst several charges share.
        /// </summary>
        public static class DispersionFireFX
        {
            /// <summary>
            /// Effect name passed as the first ChargeVFX argument; Lightshot and Gigas Wave both
            /// include this burst through Entry.
            /// </summary>
            public const string Name = "DispersionFire";

            /// <summary>
            /// Channel values above 1 make this tint brighter than any plain colour, with blue
            /// strongest at 4.1 and red weakest at 1.6.
            /// </summary>
            public static readonly Color Tint = new Color(1.6f, 2.4f, 4.1f, 1f);

            /// <summary>
            /// Forward, Height and Lifetime are fed positionally into every Entry, so each weapon
            /// using the dispersion shares its placement and six-second life; only the delay
            /// differs.
            /// </summary>
            public const float  Forward  = 4f;
            public const float  Height   = 0f;
            public const float  Lifetime = 6f;

            /// <summary>
            /// Builds a new ChargeVFX per call with the remaining flags fixed. Lightshot passes 0.6
            /// and Gigas Wave 1.1, each equal to its own FireDelay.
            /// </summary>
            public static ChargeVFX Entry(float delay) => new ChargeVFX(
                Name, Tint, delay, Lifetime, false, Forward, true, Height, null, true, false, true);
        }

        /// <summary>
        /// Registers five configs in a fixed order, each a new object, so no two weapons share
        /// config state. Lightshot, Spearbolt and Healing Incense set no Trigger and keep the
        /// config's default. Mighty Gavel uses LightIntoHeavy and the Halberd LightLightHeavy, both
        /// with a 3.5 second ComboWindow. The two bolt configs give Projectile as an enum value
        /// cast from a number and set FlatTrajectory and a 0.3 SpawnHeightOffset, so the bolt
        /// leaves 0.3 above the shooter's centre with downward forces and slowdown removed.
        /// </summary>
        public static void Init()
        {
            // Register the network receiver before anything else.
            WeaponChargeNetwork.Setup();

            // The Exalted Blade's damage burst.
            WeaponCharge.Register(new WeaponChargeConfig
            {
                BaseId           = "Lightshot",
                WeaponDisplayName = "The Exalted Blade",
                WeaponItemID     = WeaponCharges.ExaltedBladeID,
                Payload          = ChargePayload.DamageBurst,
                BurstDamage      = Lightshot.Damage,
                BurstImpact      = Lightshot.Impact,
                BurstRadius      = Lightshot.Radius,
                BurstVFX         = Lightshot.BurstVFX,
                HitVFX           = Lightshot.HitVFX,
                BurstAudioBundle = Lightshot.AudioBundle,
                BurstAudioDelay  = Lightshot.AudioDelay,
                FireDelay        = Lightshot.FireDelay,
                MaxStacks        = Lightshot.MaxStacks,
                StackDuration    = Lightshot.StackDuration,
                OpeningWindow    = Lightshot.OpeningWindow,
                PrimedVFXSourceItemID = PrimedFX.ExaltedBlade,
                PrimedVFXTint         = PrimedFX.ExaltedBladeTint,
                PrimedVFXLoop         = PrimedFX.Loop
            });

            // Elatt's Lightlance fires a piercing bolt.
            WeaponCharge.Register(new WeaponChargeConfig
            {
                BaseId           = "Spearbolt",
                WeaponDisplayName = "Elatt's Lightlance",
                WeaponItemID     = WeaponCharges.LightlanceID,
                Projectile       = (SL_ShootProjectile.ProjectilePrefabs)99,
                LightningDamage  = Spearbolt.Damage,
                ImpactDamage     = Spearbolt.Impact,
                Speed            = Spearbolt.Speed,
                Piercing         = Spearbolt.Piercing,
                HitRadius        = Spearbolt.HitRadius,
                FireDelay        = Spearbolt.FireDelay,
                DespawnAfter     = Spearbolt.Lifetime,
                FlatTrajectory   = true,

                // Released above the centre of mass; see WeaponChargeProjectile.Fire.
                SpawnHeightOffset = 0.3f,

                // Tinted to match its burst.
                VFXTint          = WeaponCharges.Spearbolt.Tint,
                BurstVFX         = Spearbolt.BurstVFX,
                HitVFX           = Spearbolt.HitVFX,
                HitStatusEffects = Spearbolt.HitStatus,
                BurstAudioBundle = Spearbolt.AudioBundle,
                BurstAudioDelay  = Spearbolt.AudioDelay,
                MaxStacks        = Spearbolt.MaxStacks,
                StackDuration    = Spearbolt.StackDuration,
                OpeningWindow    = Spearbolt.OpeningWindow,
                PrimedVFXSourceItemID = PrimedFX.Lightlance,
                PrimedVFXTint         = PrimedFX.LightlanceTint,
                PrimedVFXLoop         = PrimedFX.Loop
            });

            // The Devotee's Mace heals health and stamina around the wielder.
            WeaponCharge.Register(new WeaponChargeConfig
            {
                BaseId           = "Healing Incense",
                WeaponDisplayName = "Devotee's Mace",
                WeaponItemID     = WeaponCharges.DevoteesMaceID,
                Payload          = ChargePayload.HealBurst,
                HealHealth       = HealingIncense.Health,
                HealStamina      = HealingIncense.Stamina,
                HealRadius       = HealingIncense.Radius,
                BurstVFX         = HealingIncense.BurstVFX,
                HealedVFX        = HealingIncense.HealedVFX,
                BurstAudioBundle = HealingIncense.SelfHealAudioBundle,
                BurstAudioDelay  = HealingIncense.SelfHealAudioDelay,
                FireDelay        = HealingIncense.Delay,
                MaxStacks        = HealingIncense.MaxStacks,
                StackDuration    = HealingIncense.StackDuration,
                OpeningWindow    = HealingIncense.OpeningWindow,
                PrimedVFXSourceItemID = PrimedFX.DevoteesMace,
                PrimedVFXTint         = PrimedFX.DevoteesMaceTint,
                PrimedVFXLoop         = PrimedFX.Loop,

                LightComboLockout = HealingIncense.LightComboLockout,

                AlsoLightLightHeavyHeavy = true,
                ComboWindow = HealingIncense.ComboWindow
            });

            // The Mighty Gavel's damage burst, on a Light into Heavy.
            WeaponCharge.Register(new WeaponChargeConfig
            {
                BaseId           = "Shockwave",
                WeaponDisplayName = "Mighty Gavel",
                WeaponItemID     = WeaponCharges.MightyGavelID,
                Trigger          = ChargeTrigger.LightIntoHeavy,
                ComboWindow      = Shockwave.ComboWindow,
                Payload          = ChargePayload.DamageBurst,
                BurstDamage      = Shockwave.Damage,
                BurstImpact      = Shockwave.Impact,
                BurstRadius      = Shockwave.Radius,
                BurstVFX         = Shockwave.BurstVFX,
                HitVFX           = Shockwave.HitVFX,
                HitStatusEffects = Shockwave.HitStatus,

                // Burst at the feet, a step forward of the wielder.
                BurstVFXAtFeet       = Shockwave.AtFeet,
                BurstVFXForwardOffset = Shockwave.ForwardOffset,
                BurstAudioBundle     = Shockwave.AudioBundle,
                BurstAudioDelay      = Shockwave.AudioDelay,
                FireDelay        = Shockwave.Delay,
                MaxStacks        = Shockwave.MaxStacks,
                StackDuration    = Shockwave.StackDuration,
                PrimedVFXSourceItemID = PrimedFX.MightyGavel,
                PrimedVFXTint         = PrimedFX.MightyGavelTint,
                PrimedVFXLoop         = PrimedFX.Loop,

                // The primed VFX is halved along its length.
                PrimedVFXShapeLengthScale = PrimedFX.MightyGavelShapeLengthScale,

                PrimedVFXPositionOffset   = WeaponCharges.PrimedFX.MightyGavelPositionOffset
            });

            // The Lightreaver Halberd fires a piercing bolt on a Light-Light-Heavy. Its primed
            // VFX also layers the old halberd's own effect.
            WeaponCharge.Register(new WeaponChargeConfig
            {
                BaseId = "Gigas Wave", WeaponDisplayName = "Lightreaver Halberd", WeaponItemID = WeaponCharges.LightreaverHalberdID,
                Trigger = ChargeTrigger.LightLightHeavy, ComboWindow = GigasWave.ComboWindow,
                Projectile = (SL_ShootProjectile.ProjectilePrefabs)169,
                Damages = GigasWave.Damage, ImpactDamage = GigasWave.Impact, Speed = GigasWave.Speed,
                Piercing = GigasWave.Piercing, HitRadius = GigasWave.HitRadius, FireDelay = GigasWave.FireDelay,
                DespawnAfter = GigasWave.Lifetime, FlatTrajectory = true, SpawnHeightOffset = 0.3f,
                VFXTint = GigasWave.Tint, BurstVFX = GigasWave.BurstVFX, HitVFX = GigasWave.HitVFX,
                HitStatusEffects = GigasWave.HitStatus, BurstAudioBundle = GigasWave.AudioBundle,
                BurstAudioDelay = GigasWave.AudioDelay, MaxStacks = GigasWave.MaxStacks,
                StackDuration = GigasWave.StackDuration,
                PrimedVFXSourceItemID = PrimedFX.Halberd, PrimedVFXTint = PrimedFX.HalberdTint, PrimedVFXLoop = PrimedFX.Loop,
                PrimedVFXExtraSources = new[] {
                    new PrimedVFXExtraSource(PrimedFX.OldHalberd, PrimedFX.OldHalberdTint, null, null)
                }
            });
        }

        /// <summary>Tint of the scorch mark the Lightshot leaves.</summary>
        public static readonly Color DivineSmiteScorchTint = ItemVisualCleanup.Hex("fff6e6");

        /// <summary>
        /// Numbers and VFX for the Exalted Blade's damage burst. FireDelay, GongDelay and
        /// DispersionDelay are all 0.6, so the laser, gong and dispersion start together with the
        /// burst, while the three zero-delay effects and the audio start at once.
        /// </summary>
        public static class Lightshot
        {
            /// <summary>
            /// Copied into BurstDamage, BurstImpact and BurstRadius; the radius of 8 is smaller
            /// than the 10 Shockwave uses.
            /// </summary>
            public const float  Damage   = 10f;
            public const float  Impact   = 100f;
            public const float  Radius   = 8f;
            public const float  FireDelay        = 0.6f;
            /// <summary>
            /// Delay of both the laser and the gong strike, kept equal to FireDelay.
            /// </summary>
            public const float  GongDelay        = 0.6f;
            public const float  JuggernautDelay  = 0.0f;
            public const float  LeapAttackDelay  = 0.0f;
            public const float  PreciseStrikeDelay = 0.0f;
            /// <summary>
            /// Gong placement of 1 forward and 0.5 down, given to its ChargeVFX as the forward and
            /// height arguments.
            /// </summary>
            public const float  GongForward = 1.0f;
            public const float  GongHeight  = -0.5f;
            public const float  DispersionDelay  = 0.6f;
            public const float  HitVFXDelay  = 0.0f;
            public const float  HitVFXLifetime   = 2.0f;        // hit-glow effects only; burst effects keep 6s
            public const string AudioBundle      = "lightshotaudio";
            public const float  AudioDelay       = 0.0f;
            /// <summary>
            /// Copied unchanged into the config; Spearbolt and Healing Incense use the same 5, 5
            /// and 1.
            /// </summary>
            public const int    MaxStacks        = 5;
            public const float  StackDuration    = 5f;
            public const float  OpeningWindow    = 1f;

            /// <summary>
            /// Tint for the laser and the gong strike only; the dispersion entry brings its own
            /// Tint.
            /// </summary>
            public static readonly Color   Tint           = ItemVisualCleanup.Hex("feffe9");

            /// <summary>
            /// Six effects: the laser loops for half a second, the gong loops for six seconds with
            /// scaling at GongForward and GongHeight, the dispersion comes from DispersionFireFX,
            /// and three white effects play with no delay.
            /// </summary>
            public static readonly ChargeVFX[] BurstVFX = new[]
            {
                new ChargeVFX("EliteSupremeShellSpecialLaser", Tint, delay: GongDelay,
                    lifetime: 0.5f, loop: true),

                new ChargeVFX("GongStrikeLight", Tint, delay: GongDelay, lifetime: 6f,
                    loop: true, forward: GongForward, applyScaling: true, height: GongHeight),

                WeaponCharges.DispersionFireFX.Entry(DispersionDelay),

                new ChargeVFX("VFXJuggernaut",   WeaponCharges.White, delay: JuggernautDelay),
                new ChargeVFX("VFXLeapAttack",   WeaponCharges.White, delay: LeapAttackDelay),
                new ChargeVFX("VFXPreciseStrike", WeaponCharges.White, delay: PreciseStrikeDelay),
            };

            /// <summary>
            /// The config's HitVFX list. HolyBlazeVFX gives only a lifetime and so keeps the
            /// ChargeVFX defaults for tint and delay, while the scorch uses DivineSmiteScorchTint;
            /// both end after HitVFXLifetime, 2 seconds.
            /// </summary>
            public static readonly ChargeVFX[] HitVFX = new[]
            {
                new ChargeVFX("HolyBlazeVFX", lifetime: HitVFXLifetime),

                // The scorch mark left where the burst lands.
                new ChargeVFX(WeaponCharges.DivineSmiteScorchVFX, WeaponCharges.DivineSmiteScorchTint,
                    delay: HitVFXDelay, lifetime: HitVFXLifetime),
            };
        }

        /// <summary>
        /// Numbers for the Lightlance bolt. At Speed 14 and Lifetime 6, which is copied into
        /// DespawnAfter, the bolt is destroyed after six seconds and covers at most about 84 units.
        /// Piercing true makes WeaponChargeBolt hit every hostile within HitRadius of its path
        /// instead of only the nearest, and makes Spawn disable the bolt's non-trigger colliders.
        /// </summary>
        public static class Spearbolt
        {
            /// <summary>
            /// Becomes LightningDamage in the config, while Impact becomes ImpactDamage, the impact
            /// value WeaponChargeBolt.Hit passes to ReceiveHit.
            /// </summary>
            public const float   Damage         = 25f;
            public const float   Impact         = 150f;
            public const float   Speed          = 14f;
            public const bool    Piercing       = true;
            /// <summary>
            /// Distance from the bolt's path that counts as a hit: WeaponChargeBolt compares
            /// squared distances (1.5 squared = 2.25) and gathers candidates within 1.5 + 3 = 4.5
            /// of the bolt.
            /// </summary>
            public const float   HitRadius      = 1.5f;
            /// <summary>
            /// Delay before the bolt is fired, a little shorter than Lightshot's 0.6.
            /// </summary>
            public const float   FireDelay      = 0.5f;
            public const float   Lifetime       = 6f;
            public const float   OpeningWindow   = 1f;
            public const float   JuggernautDelay = 0.0f;
            public const float   LeapAttackDelay = 0.0f;
            public const float   HitVFXDelay     = 0.0f;
            public const float   HitVFXLifetime  = 3.0f;    // hit-glow effects only; burst effects keep 6s
            public const string  AudioBundle     = "spearboltaudio";
            public const float   AudioDelay      = 0.1f;

            public const int   MaxStacks        = 5;
            public const float StackDuration    = 5f;

            /// <summary>
            /// Nullable because BuildTemplate checks VFXTint with HasValue; null here would skip
            /// the TintHierarchy call.
            /// </summary>
            public static readonly Color? Tint = ItemVisualCleanup.WhiteBlue;

            /// <summary>
            /// Two zero-delay effects in WhiteBlue; unlike Lightshot there is no dispersion.
            /// </summary>
            public static readonly ChargeVFX[] BurstVFX = new[]
            {
                new ChargeVFX("VFXJuggernaut", WeaponCharges.WhiteBlue, delay: JuggernautDelay),
                new ChargeVFX("VFXLeapAttack", WeaponCharges.WhiteBlue, delay: LeapAttackDelay),
            };

            /// <summary>
            /// Played by WeaponChargeHitVFX.PlayOn on each target the bolt hits, ending after 3
            /// seconds.
            /// </summary>
            public static readonly ChargeVFX[] HitVFX = new[]
            {
                new ChargeVFX("HexDoomVFX", WeaponCharges.WhiteBlue, delay: HitVFXDelay, lifetime: HitVFXLifetime)
            };

            /// <summary>
            /// Applied by WeaponChargeHitStatus.ApplyAll on each hit, right after ReceiveHit; with
            /// piercing, every target along the path gets it once, because the bolt's hit set
            /// blocks repeats.
            /// </summary>
            public static readonly ChargeStatus[] HitStatus = new[] { new ChargeStatus(42, "Slow Down") };
        }

        /// <summary>
        /// Numbers for the Devotee's Mace heal, restoring 15 health and 15 stamina within radius
        /// 10. Delay 1.4 serves as FireDelay and as the delay of the three heal blasts, so they
        /// coincide, while the absorb effects run at 0 and 0.75 and the audio at 0.8.
        /// </summary>
        public static class HealingIncense
        {
            public const float   Health        = 15f;
            public const float   Stamina       = 15f;
            public const float   Radius        = 10f;
            public const float   Delay         = 1.4f;
            /// <summary>
            /// Effect name given to HealedVFX, kept apart from the BurstVFX list.
            /// </summary>
            public const string  HealedVFX     = "VFX_RunicHeal";
            public const string  SelfHealAudioBundle = "healingincenseaudio";
            public const float   SelfHealAudioDelay  = 0.8f;
            public const int     MaxStacks        = 5;
            public const float   StackDuration    = 5f;
            public const float   OpeningWindow    = 1f;
            /// <summary>
            /// LightComboLockout, 2.2, is shorter than the 3.5 ComboWindow; both go to the config,
            /// which also sets AlsoLightLightHeavyHeavy.
            /// </summary>
            public const float   LightComboLockout = 2.2f;
            public const float   ComboWindow       = 3.5f;

            /// <summary>The heal blasts, plus two absorb bursts: one at once, one at 0.75s.</summary>
            public static readonly ChargeVFX[] BurstVFX = new[]
            {
                new ChargeVFX("ChimesHealBlast",   delay: Delay),
                new ChargeVFX("DrumHealBlast",     delay: Delay),
                new ChargeVFX("ChimesReverbBlastSmall", ItemVisualCleanup.Hex("5cf1e5"), delay: Delay),
                new ChargeVFX("VFXMaceFillAbsorb"),
                new ChargeVFX("VFXMaceFillAbsorb", delay: 0.75f),
            };
        }

        /// <summary>
        /// Numbers for the Mighty Gavel burst: low damage, 5, but the highest impact of the burst
        /// weapons, 200, over radius 10. Delay 1.1 is both FireDelay and the delay of the
        /// TorcrabJump and DispersionBolt effects, while the zero-delay WhiteBlue effects play at
        /// once.
        /// </summary>
        public static class Shockwave
        {
            public const float   Damage   = 5f;      // health
            public const float   Impact   = 200f;
            public const float   Radius   = 10f;
            public const float   Delay          = 1.1f;
            public const float   JuggernautDelay  = 0.0f;
            public const float   LeapAttackDelay  = 0.0f;
            public const float   HitVFXDelay     = 0.0f;
            public const float   HitVFXLifetime  = 3.0f;    // hit-glow effects only; burst effects keep 6s

            /// <summary>
            /// Burst at the feet, one and a half metres ahead of the wielder.
            /// </summary>
            public const bool    AtFeet   = true;
            public const float   ForwardOffset    = 1.5f;
            public const string  AudioBundle      = "shockwaveaudio";
            public const float   AudioDelay       = 0.4f;
            public const int     MaxStacks        = 5;
            public const float   StackDuration    = 5f;
            /// <summary>
            /// Copied into ComboWindow alongside Trigger LightIntoHeavy; it matches Healing Incense
            /// and Gigas Wave at 3.5.
            /// </summary>
            public const float   ComboWindow      = 3.5f;    // Light-into-heavy window

            public static readonly ChargeVFX[] BurstVFX = new[]
            {
                new ChargeVFX("TorcrabJump",   delay: Delay),
                new ChargeVFX("DispersionBolt", WeaponCharges.WhiteBlue,
                    delay: Delay),
                new ChargeVFX("VFXJuggernaut", WeaponCharges.WhiteBlue, delay: JuggernautDelay),
                new ChargeVFX("VFXLeapAttack", WeaponCharges.WhiteBlue,  delay: LeapAttackDelay),
            };

            /// <summary>
            /// The same HexDoomVFX hit glow and 3 second life as Spearbolt.
            /// </summary>
            public static readonly ChargeVFX[] HitVFX = new[]
            {
                new ChargeVFX("HexDoomVFX", WeaponCharges.WhiteBlue, delay: HitVFXDelay, lifetime: HitVFXLifetime)
            };

            /// <summary>Confusion on each enemy the burst hits.</summary>
            public static readonly ChargeStatus[] HitStatus = new[] { new ChargeStatus(25, "Confusion") };
        }

        /// <summary>
        /// Numbers for the Lightreaver Halberd bolt. It has no single damage value: the Damage
        /// array, wired to Damages, deals 10 Electric plus 10 Fire, 20 in all. Speed 14 over
        /// Lifetime 1 limits the bolt to about 14 units before it is destroyed, far shorter than
        /// Spearbolt's 84.
        /// </summary>
        public static class GigasWave
        {
            public const float   Impact          = 100f;
            public const float   Speed           = 14f;
            public const bool    Piercing        = true;
            /// <summary>
            /// Wider than Spearbolt: 2 squared = 4 is the hit threshold, and candidates are
            /// gathered within 5.
            /// </summary>
            public const float   HitRadius       = 2f;
            public const float   FireDelay       = 1.1f;
            public const float   Lifetime        = 1f;
            public const float   JuggernautDelay = 0f;
            public const float   LeapAttackDelay = 0f;
            /// <summary>
            /// Equal to FireDelay, so the dispersion appears as the bolt fires.
            /// </summary>
            public const float   DispersionDelay = 1.1f;
            public const float   RunicBladeLead  = 0.2f;
            /// <summary>
            /// Worked out as 1.1 - 0.2 = 0.9; changing DispersionDelay moves the runic blade with
            /// it.
            /// </summary>
            public const float   RunicBladeDelay = DispersionDelay - RunicBladeLead;
            public const float   HitVFXDelay     = 0f;
            public const float   HitVFXLifetime  = 2f;      // hit-glow effects only; burst effects keep 6s
            public const string  AudioBundle     = "gigaswaveaudio";
            public const float   AudioDelay      = 0.4f;
            public const int     MaxStacks       = 5;
            public const float   StackDuration   = 5f;
            public const float   ComboWindow     = 3.5f;

            /// <summary>
            /// Each ChargeDamage pairs a damage type with an amount; adding an entry adds a damage
            /// type to the bolt's hit.
            /// </summary>
            public static readonly ChargeDamage[] Damage = new[]
            {
                new ChargeDamage(DamageType.Types.Electric, 10f),
                new ChargeDamage(DamageType.Types.Fire, 10f),
            };

            public static readonly Color? Tint = ItemVisualCleanup.WhiteBlue;

            /// <summary>
            /// Reuses the Paladin smite's WhiteGold, so the runic blade shares that colour.
            /// </summary>
            public static readonly Color RunicBladeTint = Paladin.DivineSmiteVFXEffect.WhiteGold;

            /// <summary>
            /// Four effects: the shared dispersion at 1.1, the runic blade at 0.9 with a six-second
            /// life given positionally, and two white zero-delay effects.
            /// </summary>
            public static readonly ChargeVFX[] BurstVFX = new[]
            {
                WeaponCharges.DispersionFireFX.Entry(DispersionDelay),

                // Starts ahead of the dispersion by RunicBladeLead.
                new ChargeVFX("VFXRunicBlade", RunicBladeTint, RunicBladeDelay, 6f, false, 0f, null, 0f, null, false, true, true),

                new ChargeVFX("VFXJuggernaut", WeaponCharges.White, delay: JuggernautDelay),
                new ChargeVFX("VFXLeapAttack", WeaponCharges.White, delay: LeapAttackDelay),
            };

            public static readonly ChargeVFX[] HitVFX = new[]
            {
                new ChargeVFX("HolyBlazeVFX", lifetime: HitVFXLifetime)
            };

            /// <summary>
            /// Applied to each target the bolt hits, after its damage.
            /// </summary>
            public static readonly ChargeStatus[] HitStatus = new[] { new ChargeStatus(614, "HolyBlaze") };
        }

        /// <summary>
        /// Item IDs and tints for the VFX shown while a weapon is primed. Two IDs are shared: the
        /// Exalted Blade with the Devotee's Mace, and the Lightlance with the Mighty Gavel. The
        /// Gavel then differs from the Lightlance only by its shape scale and position offset.
        /// Every config passes Loop.
        /// </summary>
        public static class PrimedFX
        {
            // The item whose own VFX each weapon shows while primed, and its tint.
            public const int ExaltedBlade   = 2020330;
            public const int DevoteesMace  = 2020330;
            public const int Lightlance     = 2130021;
            public const int MightyGavel    = 2130021;
            public const int Halberd        = 2140060;
            public const int OldHalberd     = 2150095;        // the halberd's old item, layered over the new one
            /// <summary>
            /// Read only by the Mighty Gavel config, through PrimedVFXShapeLengthScale.
            /// </summary>
            public const float  MightyGavelShapeLengthScale = 0.5f;
            public const bool Loop          = true;
            /// <summary>
            /// Null tints go unchanged into PrimedVFXTint and into the old halberd's extra source,
            /// so no colour is given for those primed effects.
            /// </summary>
            public static readonly Color? ExaltedBladeTint  = null;
            public static readonly Color? DevoteesMaceTint  = null;
            public static readonly Color? LightlanceTint     = WhiteBlue;
            public static readonly Color? MightyGavelTint    = WhiteBlue;
            public static readonly Color? HalberdTint        = White;
            public static readonly Color? OldHalberdTint     = null;

            /// <summary>
            /// Shifts the Gavel's primed VFX by 0.35 along x only, through PrimedVFXPositionOffset.
            /// </summary>
            public static readonly Vector3 MightyGavelPositionOffset = new Vector3(0.35f, 0f, 0f);
        }
    }
}
