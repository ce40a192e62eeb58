/*
 * Keeps a summon near its owner, checking at most once per second. Each check points the summon's
 * AISWander follow target at the owner and, when the gap is larger than TeleportDistance,
 * teleports the summon beside the owner. The owner is found by OwnerUID, falling back to a local
 * player.
 */
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SpiritualWeaponTeleport : MonoBehaviour
    {
        /// <summary>
        /// SpiritualWeaponManager replaces this default with 25 when it adds the component.
        /// </summary>
        public float TeleportDistance = 30f;

        public Character Summon;
        public string OwnerUID;

        /// <summary>
        /// Starting at -1 makes the first check pass at once, since Time.time minus -1 is at least
        /// 1.
        /// </summary>
        private float _nextUpdate = -1f;

        private void Update()
        {
            // The field holds the time of the last check, and a new check runs once a full second
            // has passed since then.
            if (Time.time - _nextUpdate < 1f) return;
            _nextUpdate = Time.time;

            if (Summon == null) Summon = GetComponent<Character>();
            if (Summon == null) return;

            var owner = ResolveOwner();
            if (owner == null) return;

            var wander = Summon.GetComponentInChildren<AISWander>();
            // Reassigned on every check, so the follow target keeps tracking whoever resolves as
            // owner.
            if (wander != null)
                wander.FollowTransform = owner.transform;

            if (Vector3.Distance(Summon.transform.position, owner.transform.position)
                > TeleportDistance)
            {
                // The summon lands 0.3 m along world forward from the owner, not along the owner's
                // facing, with its rotation reset to identity.
                Summon.Teleport(
                    owner.transform.position + Vector3.forward * 0.3f,
                    Quaternion.identity);
            }
        }

        private Character ResolveOwner()
        {
            if (!string.IsNullOrEmpty(OwnerUID))
            {
                var c = CharacterManager.Instance.GetCharacter(OwnerUID);
                if (c != null && c != null) return c;
            }

            // fallback: any local player
            foreach (var c in CharacterManager.Instance.Characters.Values)
            {
                // With several local players, the one chosen depends on the dictionary's
                // enumeration order.
                if (c != null && c.IsLocalPlayer) return c;
            }
            return null;
        }
    }
}
