/*
 * Plays a timed run of visual effects on the Lay On Hands target, which is picked the same way as
 * in the heal effect. A coroutine on this effect sorts the entries by delay, waits out each gap
 * and skips sanctified-only entries when the caster lacks Sanctified Hands. Each entry name is
 * tried as an SL VFX prefab, then as a blast prefab, and otherwise handed to VFXPlayer by name.
 * Every instance is tinted, forced awake, played and destroyed after CleanupAfter seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using UnityEngine;
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
	public class LayOnHandsVFXEffect : Effect
	{
		/// <summary>
		/// All three entries share a 0.75s delay, so they fire together after one wait; OrderBy is
		/// stable, so equal delays keep this array order.
		/// </summary>
		public static readonly Entry[] Sequence = new Entry[]
		{
			new Entry("VFX_RunicHeal", 0.75f),
			new Entry("VFXCallToElements", 0.75f, sanctifiedOnly: true),
			new Entry("mdl_cha_burningManFXspark", 0.75f),
		};

		public class Entry
		{
			public string Name;
			public float Delay;
			public Color? FixedTint;
			public bool Randomize;
			public bool SanctifiedOnly;

			public Entry(string name, float delay, Color? fixedTint = null, bool randomize = false, bool sanctifiedOnly = false)
			{
				Name = name;
				Delay = delay;
				FixedTint = fixedTint;
				Randomize = randomize;
				SanctifiedOnly = sanctifiedOnly;
			}
		}

		const float CleanupAfter = 3f;

		public override void ActivateLocally(Character character, object[] _infos)
		{
			Character caster = OwnerCharacter;
			if (caster != null)
			{
				Character target = LayOnHandsSkill.FindNearbyAlly(caster, LayOnHandsHealEffect.AllyRange) ?? caster;
				// Sanctified state is read once at activation and held for the whole sequence.
				bool sanctified = TinyHelper.SkillRequirements.SafeHasSkillKnowledge(caster, SanctifiedHandsPassive.SanctifiedHandsID);

				StartCoroutine(PlaySequence(target, Sequence, sanctified, HealingPalette.CastTint(caster)));
			}
		}

		IEnumerator PlaySequence(Character target, Entry[] sequence, bool sanctified, Color castTint)
		{
			// Ensure entries are played in order of their DELAY, in case
			// they are not in correct order in the array
			Entry[] ordered = sequence.OrderBy(e => e.Delay).ToArray();
			// Delays are absolute from the start of the sequence, and elapsed turns them into
			// gaps: delays 0.5, 0.75 and 2 wait 0.5s, 0.25s and 1.25s.
			float elapsed = 0f;

			foreach (var entry in ordered)
			{
				if (entry.Delay > elapsed)
				{
					yield return new WaitForSeconds(entry.Delay - elapsed);
					elapsed = entry.Delay;
				}

				// Checked after every wait because the target can be destroyed mid-sequence.
				if (target == null) { yield break; }
				// elapsed has already advanced, so a skipped entry's delay still counts for the
				// entries after it.
				if (entry.SanctifiedOnly && !sanctified) { continue; }

				PlayEntry(entry, target, castTint);
			}
		}

		static void PlayEntry(Entry entry, Character target, Color castTint)
		{
			Vector3 pos = target.transform.position;
			// castTint is a plain Color, so tint is never null here and ApplyTint always tints.
			Color? tint = entry.FixedTint ?? castTint;

			if (Enum.TryParse(entry.Name, out SL_PlayVFX.VFXPrefabs vfxPrefab))
			{
				PlayVFX(vfxPrefab, pos, target, tint);
			}
			else if (Enum.TryParse(entry.Name, out SL_ShootBlast.BlastPrefabs blastPrefab))
			{
				PlayBlast(blastPrefab, pos, target, tint);
			}
			else
			{
				// No positive match - played by name with the 3f cleanup
				VFXPlayer.Play(entry.Name, pos, target, CleanupAfter, tint);
			}
		}

		static void ApplyTint(GameObject instance, Color? tint)
		{
			if (tint == null) { return; }

			ItemVisualCleanup.TintHierarchy(instance, tint.Value);
		}

		static void PlayVFX(SL_PlayVFX.VFXPrefabs prefab, Vector3 pos, Character target, Color? tint = null)
		{
			try
			{
				GameObject vfxPrefab = SL_PlayVFX.GetVfxSystem(prefab);
				if (vfxPrefab == null)
				{
					Plugin.Log?.LogMessage("[LayOnHands VFX] Not in VFX cache: " + prefab);
					return;
				}

				GameObject instance = UnityEngine.Object.Instantiate(vfxPrefab, pos, Quaternion.identity);
				instance.SetActive(true);
				ApplyTint(instance, tint);

				VFXSystem vfx = instance.GetComponent<VFXSystem>();
				if (vfx != null) { vfx.Play(target, null); }
				ForcePlayVisuals(instance, target);
				UnityEngine.Object.Destroy(instance, CleanupAfter);
			}
			catch (Exception ex)
			{
				Plugin.Log?.LogMessage("[LayOnHands VFX] Error playing " + prefab + ": " + ex.Message);
			}
		}

		static void PlayBlast(SL_ShootBlast.BlastPrefabs prefab, Vector3 pos, Character target, Color? tint = null)
		{
			try
			{
				GameObject blastPrefab = SL_ShootBlast.GetBlastPrefab(prefab);
				if (blastPrefab == null)
				{
					Plugin.Log?.LogMessage("[LayOnHands VFX] Not in blast cache: " + prefab);
					return;
				}

				GameObject instance = UnityEngine.Object.Instantiate(blastPrefab, pos, Quaternion.identity);
				instance.SetActive(true);
				ApplyTint(instance, tint);
				ForcePlayVisuals(instance, target);
				UnityEngine.Object.Destroy(instance, CleanupAfter);
			}
			catch (Exception ex)
			{
				Plugin.Log?.LogMessage("[LayOnHands VFX] Error playing " + prefab + ": " + ex.Message);
			}
		}

		// Many cached VFX have dormant subsystems until the instance is forced
		// through Play
		static void ForcePlayVisuals(GameObject root, Character player)
		{
			foreach (Transform node in root.GetComponentsInChildren<Transform>(true)) { node.gameObject.SetActive(true); }
			foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true)) { particle.Clear(true); particle.Play(true); }
			foreach (VFXSystem vfxSys in root.GetComponentsInChildren<VFXSystem>(true))
			{
				try
				{
					if (player != null) { vfxSys.Play(player, null); }
				}
				catch { }
			}
			foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true)) { try { if (!audio.isPlaying) { audio.Play(); } } catch { } }
		}
	}
}
