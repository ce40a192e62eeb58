/*
 * On activation, spawns a named vanilla effect at the caster's position, forces all its visuals
 * and audio to play, and destroys it after 3 seconds. The name is tried first as a SideLoader VFX
 * prefab and then as a blast prefab. Failures are logged rather than thrown.
 */
using System;
using UnityEngine;
using SideLoader;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class VowOfEmnityVFXEffect : Effect
    {
        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null) return;

            PlayCasterVFX("HexTouchDoomBlast", caster);
        }

        private static void PlayCasterVFX(string vfxName, Character caster)
        {
            Vector3 pos = caster.transform.position;

            // Try VFX enum
            if (Enum.TryParse(vfxName, out SideLoader.SL_PlayVFX.VFXPrefabs vfxPrefab))
            {
                PlayVFX(vfxPrefab, pos, caster);
                return;
            }

            // Try Blast enum
            if (Enum.TryParse(vfxName, out SL_ShootBlast.BlastPrefabs blastPrefab))
            {
                PlayBlast(blastPrefab, pos, caster);
                return;
            }

            Plugin.Log?.LogMessage($"[VowOfEmnity VFX] Name not found in VFX or Blast cache: {vfxName}");
        }

        private static void PlayVFX(SL_PlayVFX.VFXPrefabs prefab, Vector3 pos, Character caster)
        {
            try
            {
                var vfxPrefab = SL_PlayVFX.GetVfxSystem(prefab);
                if (vfxPrefab == null)
                {
                    Plugin.Log?.LogMessage($"[VowOfEmnity VFX] Not in VFX cache: {prefab}");
                    return;
                }

                // Not parented, so the effect stays where the caster stood when it activated.
                GameObject instance = UnityEngine.Object.Instantiate(vfxPrefab, pos, Quaternion.identity);
                instance.SetActive(true);

                var vfxSys = instance.GetComponent<VFXSystem>();
                if (vfxSys != null)
                    vfxSys.Play(caster);

                // Runs after vfxSys.Play, so the root VFXSystem is played again inside
                // ForcePlayVisuals.
                ForcePlayVisuals(instance, caster);

                UnityEngine.Object.Destroy(instance, 3f);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a log message, so they do not propagate out of
                // ActivateLocally.
                Plugin.Log?.LogMessage($"[VowOfEmnity VFX] Error playing {prefab}: {ex.Message}");
            }
        }

        private static void PlayBlast(SL_ShootBlast.BlastPrefabs prefab, Vector3 pos, Character caster)
        {
            try
            {
                var blastPrefab = SL_ShootBlast.GetBlastPrefab(prefab);
                if (blastPrefab == null)
                {
                    Plugin.Log?.LogMessage($"[VowOfEmnity VFX] Not in blast cache: {prefab}");
                    return;
                }

                GameObject instance = UnityEngine.Object.Instantiate(blastPrefab, pos, Quaternion.identity);
                instance.SetActive(true);

                ForcePlayVisuals(instance, caster);

                UnityEngine.Object.Destroy(instance, 3f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[VowOfEmnity VFX] Error playing {prefab}: {ex.Message}");
            }
        }

        private static void ForcePlayVisuals(GameObject root, Character player)
        {
            // Passing includeInactive true reaches disabled children, and activating each one lets
            // its particles, VFX systems and audio play.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.SetActive(true);

            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clear followed by Play restarts each particle system and its child systems from
                // the start.
                ps.Clear(true);
                ps.Play(true);
            }

            foreach (var vfx in root.GetComponentsInChildren<VFXSystem>(true))
            {
                // Exceptions from each component are swallowed, so one failing part does not stop
                // the rest.
                try { if (player != null) vfx.Play(player); } catch { }
            }

            foreach (var src in root.GetComponentsInChildren<AudioSource>(true))
            {
                // Sources that are already playing are not restarted.
                try { if (!src.isPlaying) src.Play(); } catch { }
            }
        }
    }
}
