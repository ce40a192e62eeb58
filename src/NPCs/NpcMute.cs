using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Silences a character the story needs quiet (a body, a herald's echo): every sound source
    /// on it is muted, and a keeper mutes the ones its equipment and effects add later.
    /// </summary>
    public static class NpcMute
    {
        public static void Silence(Character npc, string label)
        {
            if (npc == null) return;

            // Reused when present, so silencing twice never stacks two keepers.
            Keeper keeper = npc.gameObject.GetComponent<Keeper>();
            if (keeper == null) keeper = npc.gameObject.AddComponent<Keeper>();
            keeper.Label = label;

            int muted = keeper.MuteAll();
            Plugin.Log?.LogMessage("[NpcMute] '" + (label ?? npc.Name) + "' silenced (" + muted + " sound source(s)).");
        }

        /// <summary>Re-mutes the character's sound sources twice a second, for as long as it lives.</summary>
        private class Keeper : MonoBehaviour
        {
            private const float IntervalSeconds = 0.5f;

            public string Label;
            private float _next;

            private void Update()
            {
                if (Time.time < _next) return;
                _next = Time.time + IntervalSeconds;
                MuteAll();
            }

            /// <summary>Returns how many sources this call muted.</summary>
            internal int MuteAll()
            {
                int muted = 0;
                foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
                {
                    if (source == null || source.mute) continue;
                    source.mute = true;
                    muted++;
                }
                return muted;
            }
        }
    }
}
