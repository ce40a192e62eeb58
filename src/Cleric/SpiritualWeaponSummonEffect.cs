/*
 * An effect that summons a spiritual weapon skeleton 5 m in front of the caster. Every client
 * plays the summon VFX at that point. Only the master client, or a game outside a room, waits
 * SummonDelay, makes room under SpiritualWeaponManager's cap and spawns the SideLoader character
 * template. The caster's UID passed to Spawn is the owner that SpiritualWeaponManager's OnSpawn
 * hook registers the summon under.
 */
using System.Collections;
using Champions_of_Elatt.Paladin;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SpiritualWeaponSummonEffect : Effect
    {
        /// <summary>
        /// The key into CustomCharacters.Templates, used both here and by
        /// SpiritualWeaponManager.Init.
        /// </summary>
        public const string SkeletonUID = "com.elatt.spiritualweapon.skeleton";
        public const float SpawnDistance = 5f;
        public const float SummonDelay = .5f;

        /// VFX shown on summon, paired with whether the blast's MeshParts are
        /// hidden.
        public static readonly SummonVFXEntry[] SummonVFX =
        {
            new SummonVFXEntry("ForceRaiseLightning", false),
            new SummonVFXEntry("TormentBlast_NormalDoom_VfxDoom", false),
            new SummonVFXEntry("DispersionBolt", true),
        };

        public class SummonVFXEntry
        {
            public string Name;
            /// true = hide the blast's MeshParts
            public bool HideMeshParts;

            public SummonVFXEntry(string name, bool hideMeshParts = false)
            {
                Name = name;
                HideMeshParts = hideMeshParts;
            }
        }

        public override void ActivateLocally(Character character, object[] _infos)
        {
            // Prefers the effect's OwnerCharacter and falls back to the character it was applied
            // to.
            var caster = OwnerCharacter ?? character;
            if (caster == null) return;

            // Worked out once. The delayed spawn uses this spot even if the caster moves during
            // the wait.
            var pos = caster.transform.position + caster.transform.forward * SpawnDistance;

            foreach (var vfx in SummonVFX)
                VFXPlayer.Play(vfx.Name, pos, null, 6f, null, null, null, vfx.HideMeshParts, false);

            // This is false offline and on the master client, so only those go on to spawn.
            if (PhotonNetwork.isNonMasterClientInRoom) return;

            if (!CustomCharacters.Templates.TryGetValue(SkeletonUID, out var template) || template == null)
            {
                SL.LogWarning($"[SpiritualWeapon] Skeleton template '{SkeletonUID}' is not loaded - make sure SideLoader\\Characters\\Spiritual Weapon Skeleton.xml is deployed with the mod.");
                return;
            }

            StartCoroutine(DelayedSummon(caster, template, pos));
        }

        private IEnumerator DelayedSummon(Character caster, SL_Character template, Vector3 pos)
        {
            yield return new WaitForSeconds(SummonDelay);
            // Unity's null check also catches a caster destroyed during the wait.
            if (caster == null || template == null) yield break;

            // Makes room for one. With 2 summons already out, the loop index starts at ((2-2)+1)-1
            // = 0, so the weakest summon is destroyed once. With 1 out, it starts at -1 and
            // nothing is destroyed.
            SpiritualWeaponManager.EnforceLimitBeforeSummon(caster.UID, 1);

            // Spawns with a zero rotation vector and a fresh UID, recording the caster as owner.
            template.Spawn(pos, Vector3.zero, UID.Generate(), caster.UID);
        }
    }
}
