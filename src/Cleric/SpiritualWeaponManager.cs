using System;
using System.Collections.Generic;
using System.Linq;
using SideLoader;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Per-owner registry of live summon UIDs. It enforces MaxSummons and attaches behaviours when
    /// a summon spawns.
    /// </summary>
    public static class SpiritualWeaponManager
    {
        public const int MaxSummons = 2;
        public const float Lifespan = 60f;
        public const float TeleportDistance = 25f;

        /// <summary>
        /// Key is the owner UID and the value holds that owner's summon UIDs. An empty set stays in
        /// place after its last summon is removed.
        /// </summary>
        public static readonly Dictionary<string, HashSet<string>> Summons = new Dictionary<string, HashSet<string>>();
        private static bool _hooked;

        /// <summary>
        /// Hooks the skeleton template's <see cref="SL_Character.OnSpawn"/> so
        /// every spawned summon is registered against its owner and gets its
        /// follow, combat, lifespan and VFX behaviours.
        /// </summary>
        public static void Init()
        {
            // Guard so a second Init call does not subscribe OnSummonSpawn twice, which would
            // register each summon twice and attach its components twice.
            if (_hooked) return;

            if (!CustomCharacters.Templates.TryGetValue(SpiritualWeaponSummonEffect.SkeletonUID, out var template)
                || template == null)
            {
                SL.LogWarning($"[SpiritualWeapon] Skeleton template not found at manager Init - summons won't be managed. (Is SideLoader\\Characters\\Spiritual Weapon Skeleton.xml deployed?)");
                return;
            }

            template.OnSpawn += OnSummonSpawn;
            _hooked = true;
        }

        private static void OnSummonSpawn(Character summon, string ownerUID)
        {
            if (summon == null) return;
            try
            {
                // A null or empty owner UID is not registered, so such a summon never counts
                // toward any cap.
                Register(ownerUID, summon.UID);

                // Remove the MaxSummons cap entry the moment this summon dies
                // for any reason.
                summon.OnDeath += () => OnSummonDeath(summon);

                // VFX is added on every client, since visuals are local.
                var vfx = summon.gameObject.AddComponent<SpiritualWeaponVFX>();
                vfx.Summon = summon;

                // Teleport, combat and lifespan are only driven by the master client.
                if (!PhotonNetwork.isNonMasterClientInRoom)
                {
                    var teleport = summon.gameObject.AddComponent<SpiritualWeaponTeleport>();
                    teleport.Summon = summon;
                    teleport.OwnerUID = ownerUID;
                    teleport.TeleportDistance = TeleportDistance;

                    var combat = summon.gameObject.AddComponent<SpiritualWeaponCombat>();
                    combat.Summon = summon;

                    var life = summon.gameObject.AddComponent<SpiritualWeaponLifespan>();
                    life.Summon = summon;
                    life.Lifespan = Lifespan;
                }
            }
            catch (Exception e)
            {
                SL.LogInnerException(e);
            }
        }

        private static void Register(string ownerUID, string summonUID)
        {
            if (string.IsNullOrEmpty(ownerUID) || string.IsNullOrEmpty(summonUID)) return;
            if (!Summons.ContainsKey(ownerUID))
                Summons[ownerUID] = new HashSet<string>();
            Summons[ownerUID].Add(summonUID);
        }

        public static void OnSummonDeath(Character summon)
        {
            if (summon == null) return;
            foreach (var kvp in Summons)
            {
                // A UID belongs to only one owner's set, so the loop stops at the first removal.
                // Calling it twice is harmless.
                if (kvp.Value.Remove(summon.UID)) return;
            }
        }

        public static int CurrentCount(string ownerUID)
        {
            // A null owner maps to the empty key, which Register never stores, so the count is 0.
            return Summons.TryGetValue(ownerUID ?? "", out var set) ? set.Count : 0;
        }

        /// <summary>
        /// Whether <paramref name="uid"/> is one of this mod's own registered
        /// spiritual-weapon summons, across all owners.
        /// </summary>
        public static bool IsSummonUID(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            foreach (var set in Summons.Values)
                if (set.Contains(uid)) return true;
            return false;
        }

        public static bool IsSummon(Character c) => c != null && IsSummonUID(c.UID);

        public static Character FindWeakestSummon(string ownerUID)
        {
            Character weakest = null;
            if (ownerUID != null && Summons.TryGetValue(ownerUID, out var set) && set.Count > 0)
            {
                float lowest = float.MaxValue;
                // Copied to a list because the set can change while the loop runs. UIDs with no
                // live character are ignored.
                foreach (var uid in set.ToList())
                {
                    var c = CharacterManager.Instance.GetCharacter(uid);
                    if (c == null) continue;
                    float hp = c.Stats.CurrentHealth;
                    if (hp < lowest)
                    {
                        lowest = hp;
                        weakest = c;
                    }
                }
            }
            return weakest;
        }

        /// <summary>
        /// Ensures there is room for <paramref name="amtToSummon"/> new summons
        /// without exceeding <see cref="MaxSummons"/>, by destroying the caster's
        /// weakest living summon (with its explosion VFX) until
        /// <c>current + amtToSummon &lt;= MaxSummons</c>.
        /// </summary>
        public static void EnforceLimitBeforeSummon(string ownerUID, int amtToSummon)
        {
            if (string.IsNullOrEmpty(ownerUID) || !Summons.ContainsKey(ownerUID)) return;
            // The loop runs count - MaxSummons + amtToSummon times. Example: with 2 summons, a cap
            // of 2 and 1 new summon, it runs once; with 1 summon it runs zero times.
            for (int i = ((Summons[ownerUID].Count - MaxSummons) + amtToSummon) -1; i >= 0; i--)
            {
                var weakest = FindWeakestSummon(ownerUID);
                // If no character resolves, the pass does nothing and the count is not reduced.
                if (weakest == null) continue;

                var vfx = weakest.GetComponent<SpiritualWeaponVFX>();
                if (vfx != null)
                    vfx.PlayDeathExplosion();

                CustomCharacters.DestroyCharacterRPC(weakest);

                // Drop it from the registry immediately so the count is
                // correct right after this returns.
                OnSummonDeath(weakest);
            }
        }
    }
}
