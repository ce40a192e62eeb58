/*
 * Lets a tester step through lists of effect, sound and animation names and play the chosen one on
 * a character. OnSkillCast records the category and the caster, builds that category's list and
 * plays the selected entry. Update watches PageUp and PageDown each frame and calls Step, which
 * rebuilds the same list for the last caster and moves the stored index. Selections are kept per
 * category in _selected, so switching categories keeps each one's place.
 */
using System;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// Debug browser behind the tester skills: each category keeps a list of prefab names and a
    /// selected index. Casting a tester skill plays the selection on the caster; PageUp / PageDown
    /// move the selection of the category cast last.
    /// </summary>
    public class VFXTester : MonoBehaviour
    {
        /// <summary>
        /// Blast and Lingering read the same blast list but differ in where they play and how long
        /// they last.
        /// </summary>
        public enum Category { VFX, Blast, Projectile, Audio, Lingering, Animation, AnimatorClip, CharFX, World }

        /// <summary>
        /// Set in Awake, so it holds the most recently woken tester and is null until one wakes.
        /// </summary>
        public static VFXTester Instance;

        public const KeyCode NextKey = KeyCode.PageDown;
        public const KeyCode PreviousKey = KeyCode.PageUp;
        /// <summary>
        /// The lifetime for VFX and Blast plays, projectiles and detached spawns.
        /// </summary>
        private const float Lifetime = 6f;
        /// <summary>Lingering entries stay this long, so the loop of a lingering effect is seen.</summary>
        private const float LingeringLifetime = 20f;
        /// <summary>
        /// Lingering and World entries appear this far ahead of the caster, at foot height.
        /// </summary>
        private const float FrontDistance = 2f;

        /// <summary>
        /// A category with no entry reads as index 0.
        /// </summary>
        private readonly Dictionary<Category, int> _selected = new Dictionary<Category, int>();
        private Category _current = Category.VFX;
        /// <summary>
        /// Step uses this caster to rebuild the AnimatorClip list; before any cast it is null, and
        /// that list comes out empty.
        /// </summary>
        private Character _lastCaster;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// GetKeyDown is true only on the frame of the press, and the else means that if both keys
        /// go down together only the next key counts.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(NextKey)) Step(1);
            else if (Input.GetKeyDown(PreviousKey)) Step(-1);
        }

        /// <summary>Moves the selection of the last-cast category and names the new entry.</summary>
        private void Step(int by)
        {
            // The list is rebuilt here instead of being cached, so a clip list follows the
            // caster's current animator.
            string[] names = NamesFor(_current, _lastCaster);
            // An empty list leaves the selection alone and keeps the modulo below from dividing by
            // zero.
            if (names.Length == 0) return;
            // Wraps at both ends, so PageUp on the first entry selects the last.
            int index = ((Selected(_current) + by) % names.Length + names.Length) % names.Length;
            // C#'s % keeps the sign of the dividend, so Length is added before the second %. With
            // 5 names, index 0 and by -1, (-1 % 5 + 5) % 5 = 4, which is the last entry.
            _selected[_current] = index;
            // The position is shown 1-based.
            Plugin.Log?.LogMessage($"[VFXTester] {_current} {index + 1}/{names.Length}: {names[index]}");
        }

        private int Selected(Category category)
        {
            return _selected.TryGetValue(category, out int i) ? i : 0;
        }

        public void OnSkillCast(Character caster, Category category)
        {
            if (caster == null) return;
            // These are recorded even when the list turns out empty, so the page keys then act on
            // this category.
            _current = category;
            _lastCaster = caster;

            string[] names = NamesFor(category, caster);
            if (names.Length == 0)
            {
                Plugin.Log?.LogMessage($"[VFXTester] {category}: nothing to play.");
                return;
            }
            // A stored index can exceed a shorter list, for example a clip index kept from a
            // caster whose animator has more clips, so it is clamped instead of read out of range.
            int index = Mathf.Clamp(Selected(category), 0, names.Length - 1);
            string name = names[index];
            Plugin.Log?.LogMessage($"[VFXTester] {category} {index + 1}/{names.Length}: playing '{name}' on {caster.Name}.");

            // A failing entry only logs its message, and the next cast can still play another
            // entry.
            try
            {
                Play(category, name, caster);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[VFXTester] '{name}' failed: {e.Message}");
            }
        }

        private static void Play(Category category, string name, Character caster)
        {
            Vector3 front = caster.transform.position + caster.transform.forward * FrontDistance;
            switch (category)
            {
                case Category.VFX:
                case Category.Blast:
                    VFXPlayer.Play(name, caster.transform.position, caster, Lifetime);
                    break;
                case Category.Lingering:
                    VFXPlayer.Play(name, front, caster, LingeringLifetime);
                    break;
                case Category.Projectile:
                    PlayProjectile(name, caster);
                    break;
                case Category.Audio:
                    // The names came from Enum.GetNames, so they parse back into the same enum; if
                    // parsing fails, nothing plays.
                    if (Enum.TryParse(name, out GlobalAudioManager.Sounds sound))
                        Global.AudioManager.PlaySoundAtPosition(sound, caster.transform.position, 0f, 1f, 1f, 1f, 1f);
                    break;
                case Category.Animation:
                    if (Enum.TryParse(name, out Character.SpellCastType cast))
                        caster.CastSpell(cast, caster.gameObject, Character.SpellCastModifier.Immobilized, 1, -1f);
                    break;
                case Category.AnimatorClip:
                    // Plays from the start (normalised time 0) on layer 0.
                    if (caster.Animator != null) caster.Animator.Play(name, 0, 0f);
                    break;
                case Category.CharFX:
                    // Character effects spawn at the caster's centre, while World effects spawn at
                    // front.
                    SpawnDetached(CharacterFXLibrary.Resolve(name), caster.CenterPosition, name);
                    break;
                case Category.World:
                    SpawnDetached(SceneFXLibrary.Resolve(name), front, name);
                    break;
            }
        }

        /// <summary>A projectile prefab is shown flying from chest height along the caster's facing.</summary>
        private static void PlayProjectile(string name, Character caster)
        {
            if (!Enum.TryParse(name, out SL_ShootProjectile.ProjectilePrefabs prefab)) return;
            GameObject asset = SL_ShootProjectile.GetProjectilePrefab(prefab);
            // The enum name may have no cached prefab, in which case the name is logged and
            // nothing spawns.
            if (asset == null)
            {
                Plugin.Log?.LogMessage($"[VFXTester] Not in projectile cache: {name}");
                return;
            }
            // Starts one unit ahead of the caster's centre, so the projectile appears in front of
            // the body.
            Vector3 start = caster.CenterPosition + caster.transform.forward;
            GameObject instance = Instantiate(asset, start, Quaternion.LookRotation(caster.transform.forward));
            // Instantiate copies the asset's active state, so the copy is switched on explicitly.
            instance.SetActive(true);
            Rigidbody body = instance.GetComponent<Rigidbody>();
            // Speed is 10 units per second along the facing; without a Rigidbody the instance
            // stays where it spawned.
            if (body != null) body.velocity = caster.transform.forward * 10f;
            // Removed after Lifetime, whether or not it hit anything.
            Destroy(instance, Lifetime);
        }

        private static void SpawnDetached(GameObject asset, Vector3 position, string name)
        {
            if (asset == null)
            {
                Plugin.Log?.LogMessage($"[VFXTester] '{name}' is not resolved in this scene.");
                return;
            }
            // Spawned with world-aligned rotation, not turned to face the caster's direction.
            GameObject instance = Instantiate(asset, position, Quaternion.identity);
            instance.SetActive(true);
            Destroy(instance, Lifetime);
        }

        /// <summary>The entries a category cycles through, read fresh on each call.</summary>
        private static string[] NamesFor(Category category, Character caster)
        {
            var names = new List<string>();
            switch (category)
            {
                case Category.VFX:
                    AddEnum<SL_PlayVFX.VFXPrefabs>(names);
                    break;
                case Category.Blast:
                case Category.Lingering:
                    AddEnum<SL_ShootBlast.BlastPrefabs>(names);
                    break;
                case Category.Projectile:
                    AddEnum<SL_ShootProjectile.ProjectilePrefabs>(names);
                    break;
                case Category.Audio:
                    AddEnum<GlobalAudioManager.Sounds>(names);
                    break;
                case Category.Animation:
                    AddEnum<Character.SpellCastType>(names);
                    break;
                case Category.AnimatorClip:
                    // Clip names come from the caster's controller; a controller can list one clip
                    // more than once, so duplicates are skipped.
                    var controller = caster != null && caster.Animator != null ? caster.Animator.runtimeAnimatorController : null;
                    if (controller != null)
                        foreach (AnimationClip clip in controller.animationClips)
                            if (clip != null && !names.Contains(clip.name)) names.Add(clip.name);
                    break;
                case Category.CharFX:
                    foreach (CharacterFXLibrary.Alias alias in CharacterFXLibrary.Aliases) names.Add(alias.Name);
                    break;
                case Category.World:
                    foreach (SceneFXLibrary.Known known in SceneFXLibrary.Catalogue) names.Add(known.Name);
                    break;
            }
            return names.ToArray();
        }

        /// <summary>
        /// The constraint limits T to enum types, which Enum.GetNames requires.
        /// </summary>
        private static void AddEnum<T>(List<string> names) where T : struct, Enum
        {
            foreach (string n in Enum.GetNames(typeof(T)))
            {
                // "None" names no prefab in any of the enums.
                if (n != "None" && n != "NONE") names.Add(n);
            }
        }
    }
}
