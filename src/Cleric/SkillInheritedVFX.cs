using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Removes the graphics a cloned skill or status carries over from its clone source, so only
    /// the visuals the mod adds afterwards are seen.
    /// </summary>
    public static class SkillInheritedVFX
    {
        /// <summary>Destroys every PlayVFX effect under the skill prefab.</summary>
        public static void Strip(Skill skill, string label)
        {
            if (skill == null)
            {
                Plugin.Log?.LogMessage("[" + label + "] No skill prefab - no inherited VFX to strip.");
                return;
            }
            int removed = 0;
            // Immediate, because the prefab is edited once at load and the mod's own effects are
            // added right after.
            foreach (PlayVFX vfx in skill.GetComponentsInChildren<PlayVFX>(true))
            {
                if (vfx == null) continue;
                Object.DestroyImmediate(vfx);
                removed++;
            }
            Plugin.Log?.LogMessage("[" + label + "] Stripped " + removed + " inherited VFX effect(s) from the skill.");
        }

        /// <summary>Drops the status prefab's own FX, so it shows nothing on activation.</summary>
        public static void Strip(StatusEffect status, string label)
        {
            if (status == null)
            {
                Plugin.Log?.LogMessage("[" + label + "] No status prefab - no inherited VFX to strip.");
                return;
            }
            status.PlayFXOnActivation = false;
            status.FXPrefab = null;
            Plugin.Log?.LogMessage("[" + label + "] The status carries no FX of its own.");
        }
    }
}
