/*
 * Lets a character who is guarding while wearing the Spellguard status catch incoming projectiles
 * and send a copy back. A Harmony prefix on Projectile.OnProjectileHit turns such hits into
 * blocked ones, and the postfix passes blocked hits to Deflect. Deflect plays the catch effects,
 * clones the projectile and retargets it at every other faction. It also records the original's
 * damage and knockback on a SpellguardReturn marker, strips the clone's own effects, fires it one
 * frame later and charges shield time. When a marked clone later lands an unblocked hit, the same
 * postfix finds the marker and deals the recorded damage, credited to the blocker.
 * FindProjectilePrefab and FireVisualOnly rebuild a harmless echo of a return from its name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public static class SpellguardDeflect
    {
        public const string ShieldIdentifier = "Spellguard";
        /// <summary>
        /// Not read anywhere; Guarding is always applied.
        /// </summary>
        public const bool RequireGuarding = true;
        /// <summary>
        /// Seconds taken off the Spellguard status for each deflection, through
        /// ShieldDuration.Spend.
        /// </summary>
        public const float DeflectCostSeconds = 5f;
        /// <summary>
        /// The return starts 1.2 units in front of the blocker and 1.4 units above its position.
        /// </summary>
        public const float LaunchForward = 1.2f;
        public const float LaunchHeight = 1.4f;
        /// <summary>
        /// Radius that NearestHostile searches for the prey of a homing return.
        /// </summary>
        public const float SeekRange = 30f;
        /// <summary>
        /// Used when the original's m_force can't be read or is not positive.
        /// </summary>
        public const float FallbackForce = 25f;
        public const string CatchBlast = "ElattImmaculateWard";
        public const float CatchBlastForward = 1f;
        public const float CatchBlastOpacity = 0.5f;
        public const string CatchAudioBundle = "spellguardaudio";
        public const float CatchAudioVolume = 0.5f;
        /// <summary>
        /// Delay before Watch logs where the fired return has got to.
        /// </summary>
        private const float WatchSeconds = 0.5f;
        public static readonly string[] CatchVFX = { "VFXShieldAbsorb", "VFXMaceFillAbsorb" };
        public static readonly Color CatchTint = ItemVisualCleanup.Hex("b6f8f1");

        /// <summary>
        /// A block that is part of a counter doesn't count as guarding.
        /// </summary>
        private static bool Guarding(Character character)
        {
            return character.Blocking && !character.Countering;
        }

        private static bool Wearing(Character character)
        {
            return character.StatusEffectMngr != null
                && character.StatusEffectMngr.HasStatusEffect(ShieldIdentifier);
        }

        /// <summary>
        /// Each check returns quietly, so a call that fails any of them does nothing. The catch
        /// effects play before the exclusion check, so excluded projectiles still look caught.
        /// </summary>
        private static void Deflect(Character blocker, Projectile incoming)
        {
            if (blocker == null || incoming == null) return;
            // Only the blocker's own machine builds and fires the return.
            if (!blocker.IsPhotonPlayerLocal) return;
            if (blocker.StatusEffectMngr == null) return;
            if (!blocker.StatusEffectMngr.HasStatusEffect(ShieldIdentifier)) return;
            PlayCatch(blocker);
            // An excluded projectile stops here, before Spend, so catching it costs no shield
            // time.
            if (Excluded(incoming))
            {
                Plugin.Log?.LogMessage("[Spellguard] '" + incoming.name + "' is excluded - caught, but not sent back.");
                return;
            }
            Describe(incoming);
            Vector3 start = blocker.transform.position
                            + blocker.transform.forward * LaunchForward
                            + Vector3.up * LaunchHeight;
            // The direction is always straight ahead. For a homing ray only preyUID changes, and
            // that lets the projectile curve onto the nearest hostile by itself.
            Vector3 direction = blocker.transform.forward;
            string preyUID = "";
            RaycastProjectile ray = incoming as RaycastProjectile;
            if (ray != null && ray.Homing)
            {
                Character prey = NearestHostile(blocker);
                if (prey != null)
                {
                    // If the UID can't be turned into a string, preyUID stays empty and the return
                    // flies unguided.
                    try { preyUID = prey.UID.ToString(); } catch { }
                    Plugin.Log?.LogMessage("[Spellguard] It homes - launching forward and letting it curve onto " + prey.Name + ", " +
                        Vector3.Distance(start, prey.CenterPosition).ToString("0.#") + "m away.");
                }
                else Plugin.Log?.LogMessage("[Spellguard] It homes, but nothing hostile is within " + SeekRange + "m - firing it straight ahead instead.");
            }
            // The clone keeps the original's components and settings. Rebuild then resets which
            // factions it can hit and its parent effect.
            Projectile back = UnityEngine.Object.Instantiate(incoming);
            back.name = incoming.name + "_Spellguard";
            Rebuild(back, incoming, blocker, preyUID);
            SpellguardReturn marker = back.gameObject.AddComponent<SpellguardReturn>();
            marker.Owner = blocker;
            // Damage and knockback are read from the original, because StripDamage destroys every
            // Effect on the clone.
            marker.Damage = DamageOf(incoming);
            marker.Impact = ImpactOf(incoming);
            StripDamage(back);
            // Firing waits a frame, but Spend runs now, so the shield time is charged even if the
            // later Shoot fails.
            Quests.QuestDirector.Run(FireNextFrame(back, blocker, start, direction,
                ForceOf(incoming), preyUID));
            Spend(blocker);
        }

        private static IEnumerator FireNextFrame(Projectile clone, Character blocker, Vector3 start, Vector3 direction, float force, string targetUID)
        {
            // Fires one frame after the clone was instantiated. The clone may have been destroyed
            // in that time, which the next check handles.
            yield return null;
            if (clone == null) { Plugin.Log?.LogMessage("[Spellguard] The copy was gone before it could be fired."); yield break; }
            bool fired = false;
            try { clone.Shoot(start, direction, Vector3.zero, force, blocker, targetUID); fired = true; }
            catch (Exception e) { Plugin.Log?.LogMessage("[Spellguard] The copy would not fire (" + e.Message + ") - discarding it."); UnityEngine.Object.Destroy(clone.gameObject); }
            if (!fired) yield break;
            // Only a shot that fired is sent out. CleanName reduces the clone's name to the base
            // name that FindProjectilePrefab matches.
            CoopVFX.DeflectedProjectile(CleanName(clone.name), start, direction, force, targetUID,
                blocker != null ? blocker.UID.ToString() : "");
            Plugin.Log?.LogMessage("[Spellguard] Fired the return - active " + clone.gameObject.activeInHierarchy
                + ", at " + clone.transform.position + ", facing " + clone.transform.forward + " (asked for " + direction
                + "), damage will be credited to " + (clone.OwnerCharacter != null ? clone.OwnerCharacter.Name : "nobody") + ".");
            yield return Watch(clone, start);
        }

        /// <summary>
        /// Only logs. After WatchSeconds it reports whether the return still exists and how far it
        /// has moved, and changes nothing.
        /// </summary>
        private static IEnumerator Watch(Projectile clone, Vector3 firedFrom)
        {
            yield return new WaitForSeconds(WatchSeconds);
            if (clone == null) { Plugin.Log?.LogMessage("[Spellguard] The return was DESTROYED within " + WatchSeconds + "s of firing - it never got anywhere."); yield break; }
            float travelled = Vector3.Distance(clone.transform.position, firedFrom);
            Plugin.Log?.LogMessage("[Spellguard] The return is " + (clone.gameObject.activeInHierarchy ? "active" : "INACTIVE")
                + ", flying " + clone.IsFlying + ", " + travelled.ToString("0.##") + "m from where it was fired.");
        }

        /// <summary>
        /// The target list holds every Factions value except the blocker's own, so the original
        /// shooter's faction becomes hittable.
        /// </summary>
        private static void Rebuild(Projectile clone, Projectile original, Character blocker, string preyUID)
        {
            List<Character.Factions> targets = new List<Character.Factions>();
            foreach (Character.Factions faction in Enum.GetValues(typeof(Character.Factions)))
                if (faction != blocker.Faction) targets.Add(faction);
            RaycastProjectile clonedRay = clone as RaycastProjectile;
            if (clonedRay != null && clonedRay.HitEnemiesOnly)
            {
                clonedRay.HitEnemiesOnly = false;
                Plugin.Log?.LogMessage("[Spellguard] Cleared HitEnemiesOnly on the return - it was being screened through the original shooter's targeting.");
            }
            Effect parent = null;
            // The parent effect is read from the original's private field. If that can't be read
            // it stays null, and the log then reports it as MISSING.
            try { parent = SideLoader.At.GetField<Projectile>(original, "m_parentEffect") as Effect; } catch {}
            try
            {
                clone.Setup(parent, 0, targets.ToArray(), null);
                Plugin.Log?.LogMessage("[Spellguard] Returned shot rebuilt - targets " + string.Join(", ", targets.ConvertAll(f => f.ToString()).ToArray())
                    + ", parent " + (parent != null ? parent.GetType().Name : "MISSING") + ".");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Spellguard] Could not rebuild the return (" + e.Message + ") - falling back to a bare retarget.");
                // If Setup threw, only the targetable-factions field is written, leaving the
                // clone's other setup as cloned.
                try { SideLoader.At.SetField<Projectile>(clone, "m_targetableFactions", targets.ToArray()); } catch {}
            }
        }

        private static void Spend(Character blocker)
        {
            ShieldDuration.Spend(blocker, ShieldIdentifier, DeflectCostSeconds, "[Spellguard]", "Deflected");
        }

        private static void PlayCatch(Character blocker)
        {
            // All the catch effects share one try, so a failed effect is only logged and the
            // deflection still goes ahead.
            if (blocker == null) return;
            try
            {
                // The blast appears 1 unit ahead at launch height and faces the way the blocker
                // faces.
                Vector3 at = blocker.transform.position + blocker.transform.forward * CatchBlastForward + Vector3.up * LaunchHeight;
                CoopVFX.PlayAt(CatchBlast, at, CatchTint, 6f,
                    Quaternion.LookRotation(blocker.transform.forward, Vector3.up), CatchBlastOpacity);
                foreach (string effect in CatchVFX)
                    if (!string.IsNullOrEmpty(effect)) CoopVFX.PlayOn(effect, blocker, CatchTint, 6f, 0f, true);
                CoopVFX.PlayBundleAudioOn(CatchAudioBundle, blocker, CatchAudioVolume);
            }
            catch (Exception e) { Plugin.Log?.LogMessage("[Spellguard] The catch effects would not play: " + e.Message); }
        }

        /// <summary>
        /// Each fragment is matched as a substring of the projectile's name, ignoring case:
        /// "Arrow(Clone)" contains "arrow" and is excluded.
        /// </summary>
        public static readonly string[] ExcludedNameFragments = { "arrow" };

        private static bool Excluded(Projectile p)
        {
            if (p == null || ExcludedNameFragments == null) return false;
            string name = p.name;
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < ExcludedNameFragments.Length; i++)
                if (name.IndexOf(ExcludedNameFragments[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void Describe(Projectile p)
        {
            try
            {
                RaycastProjectile ray = p as RaycastProjectile;
                Plugin.Log?.LogMessage("[Spellguard] CAPTURED '" + p.name + "' | type " + p.GetType().Name
                    + " | homing " + (ray != null ? ray.Homing.ToString() : "n/a")
                    + " | force " + ForceOf(p).ToString("0.#")
                    + " | lifespan " + p.Lifespan + " | unblockable " + p.Unblockable);
            }
            catch {}
        }

        /// <summary>
        /// "Fireball(Clone)_Spellguard" first loses "_Spellguard", giving "Fireball(Clone)", and
        /// the loop then removes every "(Clone)", giving "Fireball". Stacked suffixes such as
        /// "X(Clone)(Clone)" also come out as "X".
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            name = name.Replace("_Spellguard", "");
            int cloneAt;
            while ((cloneAt = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase)) >= 0)
                name = name.Remove(cloneAt, "(Clone)".Length);
            return name.Trim();
        }

        public static Projectile FindProjectilePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string want = CleanName(name);
            // FindObjectsOfTypeAll also returns inactive and asset objects, not just live scene
            // objects. Both sides are cleaned before the case-insensitive compare, and the first
            // match in the returned order wins.
            Projectile[] all = Resources.FindObjectsOfTypeAll<Projectile>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                if (string.Equals(CleanName(all[i].name), want, StringComparison.OrdinalIgnoreCase)) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Makes a copy that shows the flight but deals nothing. Every Effect is destroyed at once,
        /// and m_firstUpdate is cleared before Shoot.
        /// </summary>
        public static void FireVisualOnly(Projectile prefab, Vector3 start, Vector3 direction, float force, string targetUID, Character blocker)
        {
            if (prefab == null) return;
            Projectile clone = UnityEngine.Object.Instantiate(prefab);
            clone.name = prefab.name + "_SpellguardEcho";
            Effect[] effects = clone.GetComponentsInChildren<Effect>(true);
            for (int i = 0; i < effects.Length; i++)
                if (effects[i] != null) UnityEngine.Object.DestroyImmediate(effects[i]);
            try { SideLoader.At.SetField<Projectile>(clone, "m_firstUpdate", false); } catch {}
            try { clone.Shoot(start, direction, Vector3.zero, force, blocker, targetUID ?? ""); }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Spellguard] The echo would not fire: " + e.Message);
                UnityEngine.Object.Destroy(clone.gameObject);
                return;
            }
            // Lives for the prefab's Lifespan but at least one second, so a Lifespan of 0.3 still
            // gives 1 second.
            UnityEngine.Object.Destroy(clone.gameObject, Mathf.Max(1f, prefab.Lifespan));
        }

        /// <summary>
        /// Adds up the Damages of every PunctualDamage on the projectile, inactive ones included.
        /// If an exception occurs, whatever was summed so far is returned, and an empty list makes
        /// Apply report that there is no damage.
        /// </summary>
        private static DamageList DamageOf(Projectile projectile)
        {
            DamageList total = new DamageList();
            try
            {
                PunctualDamage[] punctuals = projectile.GetComponentsInChildren<PunctualDamage>(true);
                for (int i = 0; i < punctuals.Length; i++)
                {
                    if (punctuals[i] == null || punctuals[i].Damages == null) continue;
                    total.Add(punctuals[i].Damages);
                }
            }
            catch {}
            return total;
        }

        /// <summary>
        /// Takes the strongest knockback, not the sum: values of 10 and 25 give 25. With no
        /// PunctualDamage the result is 0.
        /// </summary>
        private static float ImpactOf(Projectile projectile)
        {
            float strongest = 0f;
            try
            {
                PunctualDamage[] punctuals = projectile.GetComponentsInChildren<PunctualDamage>(true);
                for (int i = 0; i < punctuals.Length; i++)
                    if (punctuals[i] != null && punctuals[i].Knockback > strongest) strongest = punctuals[i].Knockback;
            }
            catch {}
            return strongest;
        }

        private static void StripDamage(Projectile projectile)
        {
            int removed = 0;
            Effect[] effects = projectile.GetComponentsInChildren<Effect>(true);
            for (int i = 0; i < effects.Length; i++)
            {
                if (effects[i] == null) continue;
                // DestroyImmediate removes the effects now rather than at the end of the frame, so
                // they are gone before the clone is fired.
                UnityEngine.Object.DestroyImmediate(effects[i]);
                removed++;
            }
            Plugin.Log?.LogMessage("[Spellguard] Stripped " + removed + " effect(s) from the return - it carries our damage now, not the shooter's.");
        }

        /// <summary>
        /// Looks up the Shield of Faith skill in the character's skill knowledge. It returns the
        /// first Effect under that skill that has a ParentSynchronizer, or null if the skill is
        /// unknown or the lookup throws.
        /// </summary>
        private static Effect OwnedEffect(Character character)
        {
            try
            {
                Skill skill = (character.Inventory != null && character.Inventory.SkillKnowledge != null)
                    ? character.Inventory.SkillKnowledge.GetItemFromItemID(ShieldOfFaithSkill.ShieldOfFaithID) as Skill
                    : null;
                if (skill == null) return null;
                Effect[] effects = skill.GetComponentsInChildren<Effect>(true);
                for (int i = 0; i < effects.Length; i++)
                    if (effects[i] != null && effects[i].ParentSynchronizer != null) return effects[i];
            }
            catch {}
            return null;
        }

        private static float ForceOf(Projectile p)
        {
            try
            {
                // m_force is private, so it is read through reflection. A boxed value that isn't a
                // float falls through to the fallback.
                object raw = SideLoader.At.GetField<Projectile>(p, "m_force");
                if (raw is float) { float f = (float)raw; if (f > 0f) return f; }
            }
            catch {}
            return FallbackForce;
        }

        /// <summary>
        /// Compares squared distances, which needs no square root. Because the comparison is
        /// strict, the first candidate found wins a tie, and the result is null when nothing
        /// qualifies.
        /// </summary>
        private static Character NearestHostile(Character from)
        {
            List<Character> candidates = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(from.CenterPosition, SeekRange, ref candidates);
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character other in candidates)
            {
                if (other == null || other == from) continue;
                if (!other.Alive || other.IsDead) continue;
                if (!CombatTargeting.IsValidHostileTarget(from, other)) continue;
                float sqr = (other.CenterPosition - from.CenterPosition).sqrMagnitude;
                if (sqr >= bestDistance) continue;
                bestDistance = sqr;
                best = other;
            }
            return best;
        }

        [HarmonyPatch(typeof(Projectile), "OnProjectileHit")]
        public static class ProjectileCatchPatch
        {
            /// <summary>
            /// A hit already blocked, or one with no character, is left alone. Otherwise it becomes
            /// blocked only when the target is guarding, wears Spellguard and the projectile isn't
            /// Unblockable. Any exception leaves _blocked as it was.
            /// </summary>
            static void Prefix(Projectile __instance, Character _affectedCharacter, ref bool _blocked)
            {
                if (_blocked || _affectedCharacter == null) return;
                try
                {
                    if (!Guarding(_affectedCharacter)) return;
                    if (!Wearing(_affectedCharacter)) return;
                    if (__instance.Unblockable) return;
                    _blocked = true;
                }
                catch {}
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnProjectileHit")]
        public static class ProjectileBlockPatch
        {
            /// <summary>
            /// Runs after the game has handled the hit. It logs hits on wearers, gives a marked
            /// return's damage to its target, and sends blocked or guarded hits on to Deflect.
            /// </summary>
            static void Postfix(Projectile __instance, Character _affectedCharacter, bool _blocked)
            {
                try
                {
                    if (_affectedCharacter != null && _affectedCharacter.StatusEffectMngr != null
                        && _affectedCharacter.StatusEffectMngr.HasStatusEffect(ShieldIdentifier))
                    {
                        Plugin.Log?.LogMessage("[Spellguard] '" + __instance.name + "' hit " + _affectedCharacter.Name
                            + " - blocked=" + _blocked
                            + ", shield equipped=" + _affectedCharacter.ShieldEquipped
                            + ", blocking=" + _affectedCharacter.Blocking
                            + ", countering=" + _affectedCharacter.Countering
                            + ", unblockable=" + __instance.Unblockable + ".");
                    }
                }
                catch {}
                if (_affectedCharacter == null) return;

                // A marked return is never deflected again here. It deals its damage only when not
                // blocked, so a guarding wearer hit by one neither takes damage nor sends it back.
                SpellguardReturn ret = __instance.GetComponent<SpellguardReturn>();
                if (ret != null)
                {
                    if (!_blocked) ret.Apply(_affectedCharacter);
                    return;
                }
                // A hit that was neither blocked nor met by a guard, or that was unblockable and
                // not blocked, is left alone. A blocked hit goes on to Deflect, which checks the
                // ward itself.
                if (!_blocked && (!Guarding(_affectedCharacter) || __instance.Unblockable)) return;
                // A failure inside Deflect is logged with its stack trace, so the game's hit
                // handling carries on.
                try { Deflect(_affectedCharacter, __instance); }
                catch (Exception e) { Plugin.Log?.LogError("[Spellguard] A deflection failed and was contained: " + e); }
            }
        }
    }

    /// <summary>
    /// Attached to each returned clone. It carries the blocker, the damage read from the original
    /// projectile and its strongest knockback, and deals them when the projectile hits.
    /// </summary>
    public class SpellguardReturn : MonoBehaviour
    {
        public Character Owner;
        public DamageList Damage;
        public float Impact;
        /// <summary>
        /// Makes sure a return that fails to deal damage logs its reason only once, however many
        /// hits it registers.
        /// </summary>
        private bool _reported;

        private void Report(string why)
        {
            if (_reported) return;
            _reported = true;
            Plugin.Log?.LogMessage("[Spellguard] The return landed but dealt nothing: " + why + ".");
        }

        /// <summary>
        /// Applies the checks in order and stops at the first that fails. Only the owner's local
        /// machine calls ReceiveHit, so the damage is dealt once and credited to the owner.
        /// </summary>
        public void Apply(Character target)
        {
            if (Owner == null) { Report("no owner"); return; }
            if (target == null) { Report("it reached nothing the projectile could register"); return; }
            if (target == Owner) { Report("it came back to the wearer"); return; }
            if (!target.Alive || target.IsDead) { Report(target.Name + " was already dead"); return; }
            if (Damage == null || Damage.Count == 0) { Report("it carries no damage - the original declared none we could read"); return; }
            if (!Owner.IsPhotonPlayerLocal) { Report("not this machine's shot to land"); return; }
            try
            {
                Vector3 direction = (target.CenterPosition - transform.position).normalized;
                // The direction points from the projectile to the target. When the two positions
                // coincide the normalised vector is zero, so the projectile's forward is used
                // instead.
                if (direction == Vector3.zero) direction = transform.forward;
                target.ReceiveHit(null, Damage, direction, target.CenterPosition, 45f, 1f, Owner, Impact, true);
                Plugin.Log?.LogMessage("[Spellguard] The return hit " + target.Name + " for " + Damage.TotalDamage.ToString("0.#")
                    + ", credited to " + Owner.Name + ".");
            }
            catch (Exception e) { Plugin.Log?.LogMessage("[Spellguard] The return could not hit " + target.Name + ": " + e.Message); }
        }
    }
}
