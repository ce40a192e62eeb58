/*
 * When the effect activates, it starts a coroutine that waits one second and then plays two named
 * effects at the caster: one at the feet and one raised above them. Each name is tried first as an
 * SL_PlayVFX prefab enum, then as an SL_ShootBlast enum, and otherwise is handed to VFXPlayer with
 * a 3-second lifetime. Both enum paths instantiate the cached prefab, force its hierarchy active,
 * restart its particles, VFX systems and audio, and destroy the instance after 3 seconds. Errors
 * on those two paths are caught and logged.
 */
using System;
using System.Collections;
using Champions_of_Elatt.Paladin;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Plays VFX at the caster for the Spirit Guardians cast: one second after activation, a
    /// ground burst (MatriarchExplosion) at the feet and a puff (TormentBlast) at mid-section.
    /// </summary>
    public class SpiritGuardiansVFXEffect : Effect
    {
        // Height of the mid-section position above the caster's feet.
        private const float MidSectionHeight = 1.5f;

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null) return;
            Plugin.Log?.LogMessage("[Spirit Guardians VFX] ActivateLocally called, starting VFX sequence");
            // The coroutine runs on this Effect component, so if its object is destroyed or
            // deactivated before the second passes, nothing plays.
            StartCoroutine(PlayVFXSequence(caster));
        }

        private IEnumerator PlayVFXSequence(Character caster)
        {
            // Wait 1 second, then play effects
            yield return new WaitForSeconds(1f);

            // Unity's null check also catches a caster destroyed during the wait. Positions are
            // read after the delay, so the effects land where the caster stands at the one-second
            // mark.
            if (caster == null) yield break;

            Plugin.Log?.LogMessage("[Spirit Guardians VFX] Playing effects at 1 second mark");

            PlayVFXAtPosition("MatriarchExplosion", caster.transform.position, caster);
            // For example, a caster standing at y=10 gets the puff at y=11.5.
            Vector3 midSectionPos = caster.transform.position + Vector3.up * MidSectionHeight;
            PlayVFXAtPosition("TormentBlast", midSectionPos, caster);
        }

        // Automatically determines whether the VFX is in SL_PlayVFX or SL_ShootBlast and plays it
        private static void PlayVFXAtPosition(string vfxName, Vector3 position, Character caster)
        {
            Plugin.Log?.LogMessage("[Spirit Guardians VFX] Attempting to play: " + vfxName);

            // Try SL_PlayVFX enum first
            if (Enum.TryParse(vfxName, out SL_PlayVFX.VFXPrefabs vfxEnum))
            {
                // The parse is case-sensitive. A name that exists in both enums always takes this
                // VFX path, never the blast path.
                Plugin.Log?.LogMessage("[Spirit Guardians VFX] Found as VFX: " + vfxName);
                PlayVFX(vfxEnum, position, caster);
                return;
            }

            // Try SL_ShootBlast enum
            if (Enum.TryParse(vfxName, out SL_ShootBlast.BlastPrefabs blastEnum))
            {
                // Names that match neither enum fall through to VFXPlayer below. That call is
                // outside this try/catch, and it passes a 3-second lifetime.
                Plugin.Log?.LogMessage("[Spirit Guardians VFX] Found as Blast: " + vfxName);
                PlayBlast(blastEnum, position, caster);
                return;
            }

            // Fallback to VFXPlayer
            Champions_of_Elatt.Paladin.VFXPlayer.Play(vfxName, position, caster, 3f);
        }

        private static void PlayVFX(SL_PlayVFX.VFXPrefabs prefab, Vector3 pos, Character caster)
        {
            try
            {
                var vfxPrefab = SL_PlayVFX.GetVfxSystem(prefab);

                if (vfxPrefab == null)
                {
                    Plugin.Log?.LogMessage("[Spirit Guardians VFX] Not in VFX cache: " + prefab.ToString());
                    return;
                }

                // The instance is spawned unparented with identity rotation, so it stays at this
                // spot rather than following the caster.
                GameObject instance = UnityEngine.Object.Instantiate(vfxPrefab, pos, Quaternion.identity);
                instance.SetActive(true);

                var vfxSystem = instance.GetComponent<VFXSystem>();
                if (vfxSystem != null)
                {
                    // ForcePlayVisuals below also plays every VFXSystem in the children, not only
                    // this root one.
                    vfxSystem.Play(caster, null);
                }

                ForcePlayVisuals(instance, caster);
                // This is a fixed 3-second lifetime, so any effect that runs longer is cut off.
                UnityEngine.Object.Destroy(instance, 3f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Spirit Guardians VFX] Error playing " + prefab.ToString() + ": " + ex.Message);
            }
        }

        private static void PlayBlast(SL_ShootBlast.BlastPrefabs prefab, Vector3 pos, Character caster)
        {
            try
            {
                var blastPrefab = SL_ShootBlast.GetBlastPrefab(prefab);

                if (blastPrefab == null)
                {
                    Plugin.Log?.LogMessage("[Spirit Guardians VFX] Not in blast cache: " + prefab.ToString());
                    return;
                }

                GameObject instance = UnityEngine.Object.Instantiate(blastPrefab, pos, Quaternion.identity);
                instance.SetActive(true);

                // The blast path has no direct VFXSystem call. ForcePlayVisuals plays any it
                // finds, but only when a caster is given.
                ForcePlayVisuals(instance, caster);
                UnityEngine.Object.Destroy(instance, 3f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Spirit Guardians VFX] Error playing " + prefab.ToString() + ": " + ex.Message);
            }
        }

        private static void ForcePlayVisuals(GameObject root, Character player)
        {
            // Re-activate hierarchy
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // Passing includeInactive finds disabled children so they can be switched on along
                // with the root.
                t.gameObject.SetActive(true);
            }

            // Restart particle systems
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clearing first drops any particles already emitted, so each system starts again
                // from empty.
                ps.Clear(true);
                ps.Play(true);
            }

            // Play VFX systems with player context
            foreach (var sys in root.GetComponentsInChildren<VFXSystem>(true))
            {
                try
                {
                    // A null player skips VFX playback. Each failure is swallowed, so one bad
                    // system doesn't stop the rest or the audio loop.
                    if (player != null) sys.Play(player, null);
                }
                catch { }
            }

            // Play audio
            foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
            {
                try
                {
                    // The isPlaying check avoids restarting a source that playOnAwake or a VFX
                    // system has already started.
                    if (!a.isPlaying) a.Play();
                }
                catch { }
            }
        }
    }
}
