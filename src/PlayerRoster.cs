using System.Collections.Generic;

namespace Champions_of_Elatt
{
    /// <summary>
    /// The player characters present in the scene, gathered into caller-owned lists so per-frame
    /// callers allocate nothing.
    /// </summary>
    public static class PlayerRoster
    {
        /// <summary>Clears the list and fills it with every player character that resolves here.</summary>
        public static void All(List<Character> into)
        {
            if (into == null) return;
            into.Clear();

            CharacterManager cm = CharacterManager.Instance;
            if (cm == null || cm.PlayerCharacters == null) return;

            // PlayerCharacters holds UIDs; a player not (yet) present in this scene is left out.
            foreach (var uid in cm.PlayerCharacters.Values)
            {
                Character character = cm.GetCharacter(uid);
                if (character != null) into.Add(character);
            }
        }

        /// <summary>Clears both lists and sorts the player characters into those this client owns and the rest.</summary>
        public static void Split(List<Character> locals, List<Character> remotes)
        {
            locals?.Clear();
            remotes?.Clear();

            CharacterManager cm = CharacterManager.Instance;
            if (cm == null || cm.PlayerCharacters == null) return;

            foreach (var uid in cm.PlayerCharacters.Values)
            {
                Character character = cm.GetCharacter(uid);
                if (character == null) continue;

                bool local;
                // A character whose ownership cannot be read counts as remote, so it is never
                // driven from two machines.
                try { local = character.IsPhotonPlayerLocal; } catch { local = false; }

                if (local) locals?.Add(character);
                else remotes?.Add(character);
            }
        }
    }
}
