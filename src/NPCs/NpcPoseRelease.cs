using System;
using SideLoader;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Ends a pose forced on an NPC for a scene or a conversation, and puts the NPC back to rest:
    /// the starting pose of the template it was spawned from, or its stock idle when that has
    /// none.
    /// </summary>
    public static class NpcPoseRelease
    {
        /// <summary>
        /// Ends <paramref name="held"/> only if the NPC is still holding it, so a pose cast since
        /// by something else is not cut short.
        /// </summary>
        public static void Release(Character npc, Character.SpellCastType held)
        {
            if (npc == null) return;
            if (npc.CurrentSpellCast != held) return;
            Free(npc);
        }

        /// <summary>Puts the NPC back to rest, whatever it is holding.</summary>
        public static void Free(Character npc)
        {
            if (npc == null) return;
            Character.SpellCastType rest = RestPoseOf(npc);
            try
            {
                // The rest pose holds the NPC in place like the template's own; no pose lets it
                // move again.
                if (rest != Character.SpellCastType.NONE)
                    npc.ForceCastSpell(rest, npc.gameObject, Character.SpellCastModifier.Immobilized, 0, -1f);
                else
                    npc.ForceCastSpell(Character.SpellCastType.NONE, npc.gameObject, Character.SpellCastModifier.Normal, 0, -1f);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[NpcPose] '" + npc.Name + "' could not be put back to rest: " + e.Message);
            }
        }

        /// <summary>The starting pose of the NPC's template; NONE for characters without one.</summary>
        internal static Character.SpellCastType RestPoseOf(Character npc)
        {
            if (npc == null) return Character.SpellCastType.NONE;
            return CustomCharacters.Templates.TryGetValue(npc.UID.ToString(), out SL_Character template) && template != null
                ? template.StartingPose
                : Character.SpellCastType.NONE;
        }
    }
}
