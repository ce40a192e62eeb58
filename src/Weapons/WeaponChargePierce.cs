using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    /// <summary>
    /// Helpers and Harmony patches that make chosen projectiles pass through characters instead of
    /// stopping on the first hit.
    /// </summary>
    internal static class WeaponChargePierce
    {
        // Applies only to our own projectile clone. Every vanilla projectile keeps its
        // normal first-impact behaviour.
        internal static bool IsPiercing(Component projectile)
        {
            if (projectile == null) { return false; }
            WeaponChargeBolt bolt = projectile.GetComponent<WeaponChargeBolt>();
            // A projectile pierces only when it carries a WeaponChargeBolt whose config enables
            // Piercing.
            return bolt != null && bolt.Config != null && bolt.Config.Piercing;
        }

        // A collider that belongs to a character, which a piercing shot passes through.
        internal static bool IsCharacter(Collider collider)
        {
            return collider != null && UnityEngineExtensions.GetCharacterOwner(collider) != null;
        }
    }

    // RaycastProjectile - blocking Explode() keeps a piercing shot alive.
    [HarmonyPatch(typeof(RaycastProjectile), "Explode", new System.Type[] { typeof(Collider), typeof(Vector3), typeof(Vector3), typeof(bool) })]
    public static class RaycastProjectilePiercePatch
    {
        private static bool Prefix(RaycastProjectile __instance, Collider __0)
        {
            // Returning false skips the original Explode, so a piercing shot does not detonate on
            // a character.
            return !WeaponChargePierce.IsPiercing(__instance) || !WeaponChargePierce.IsCharacter(__0);
        }
    }

    // RaycastProjectile - a piercing shot ignores collisions with characters.
    [HarmonyPatch(typeof(RaycastProjectile), "CheckCollision")]
    public static class RaycastProjectileCharacterPassthroughPatch
    {
        private static void Postfix(RaycastProjectile __instance, ref bool __result, ref RaycastHit _hit)
        {
            if (!__result) { return; }
            if (!WeaponChargePierce.IsPiercing(__instance)) { return; }
            // Only hits on characters are cancelled, so a piercing shot still stops on walls and
            // terrain.
            if (WeaponChargePierce.IsCharacter(_hit.collider))
            {
                __result = false;
                // The hit info is cleared as well, so the caller does not read stale collider data
                // from a hit that was cancelled.
                _hit = default(RaycastHit);
            }
        }
    }

    // PhysicProjectile - these move and are removed by Explode(), so blocking Explode()
    // lets the arrow fly on.
    [HarmonyPatch(typeof(PhysicProjectile), "Explode", new System.Type[] { typeof(Collider), typeof(Vector3), typeof(Vector3), typeof(bool) })]
    public static class PhysicProjectilePiercePatch
    {
        private static bool Prefix(PhysicProjectile __instance)
        {
            return !WeaponChargePierce.IsPiercing(__instance);
        }
    }

    // Projectile (base).
    [HarmonyPatch(typeof(Projectile), "Explode", new System.Type[] { typeof(Collider), typeof(Vector3), typeof(Vector3), typeof(bool) })]
    public static class ProjectilePiercePatch
    {
        // The base Projectile class is patched too, so piercing also covers subclasses that do not
        // override Explode. A raycast shot that reaches it from its own Explode is let through
        // on the same terms as there.
        private static bool Prefix(Projectile __instance, Collider __0)
        {
            return !WeaponChargePierce.IsPiercing(__instance)
                || (__instance is RaycastProjectile && !WeaponChargePierce.IsCharacter(__0));
        }
    }
}
