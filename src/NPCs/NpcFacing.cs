namespace Champions_of_Elatt.NPCs;

using System.Collections;
using UnityEngine;

// Brings an NPC around to face a target: an eased rotation about the vertical axis,
// so the turn reads as a step rather than a snap.
public static class NpcFacing
{
    public const float DefaultTurnSeconds = 0.9f;

    public static IEnumerator TurnToFace(Character npc, Character target, float seconds = DefaultTurnSeconds)
    {
        if (npc == null || target == null) { yield break; }

        Vector3 toTarget = target.transform.position - npc.transform.position;
        // The height difference is dropped so the turn stays about the vertical axis and the NPC
        // never pitches.
        toTarget.y = 0f;
        // A flat distance under 0.1 units gives no usable direction for LookRotation.
        if (toTarget.sqrMagnitude < 0.01f) { yield break; }   // target is on top of it: nothing to face

        Quaternion from = npc.transform.rotation;
        Quaternion to = Quaternion.LookRotation(toTarget.normalized);

        float elapsed = 0f;
        // A seconds value of 0 or less skips the loop and snaps directly.
        while (elapsed < seconds)
        {
            if (npc == null) { yield break; }
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / seconds);
            float eased = t * t * (3f - 2f * t);   // smoothstep: slow in, slow out
            npc.transform.rotation = Quaternion.Slerp(from, to, eased);
            yield return null;
        }

        // Snaps to the exact target, since the last step may end slightly short of it.
        if (npc != null) { npc.transform.rotation = to; }
    }
}
