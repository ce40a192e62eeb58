using System;
using System.Collections;
using System.Collections.Generic;
using NodeCanvas.Framework;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Chatter for settlers when a dialogue with them begins: a gesture pose and, on a
    /// chance roll, a mumble clip played in the world at the NPC.
    ///
    /// The clip is looked up by NAME among the loaded AudioClips; when none is found the
    /// sound falls back to CoopVFX.PlaySoundAt.
    /// </summary>
    public static class NpcChatter
    {
        public const float MumbleChance = 0.33f;
        /// <summary>
        /// Value.value is below 1 in nearly every case, so a chance of 1 makes the gesture all but
        /// certain.
        /// </summary>
        public const float GestureChance = 1f;
        public const float MumbleVolume = 0.35f;
        public const float MumbleRange = 12f;       // world units
        // How long to wait for a dialogue to start before releasing the pose.
        public const float PoseStartTimeoutSeconds = 5f;
        // If no dialogue controller is found, the pose is released on this timer instead.
        public const float PoseFallbackSeconds = 8f;

        public static readonly string[] Mumbles = new string[]
        {
            "LOC_EXCL_Mumble_QuietWoman01",
            "LOC_EXCL_Mumble_QuietWoman02",
            "LOC_EXCL_Mumble_QuietWoman03",
        };

        public static readonly Character.SpellCastType Gesture = (Character.SpellCastType)42;

        // Not a gesture: PlayPose ignores it.
        public static readonly Character.SpellCastType RestPose = (Character.SpellCastType)(-1);

        /// <summary>
        /// A null entry caches a miss, so a missing clip does not rescan every clip each time.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> _warned = new HashSet<string>();

        /// <summary>
        /// Plays the gesture (GestureChance) and, with MumbleChance, a random mumble.
        /// </summary>
        public static void Play(Character npc)
        {
            if (npc == null) return;
            if (Random.value < GestureChance) PlayGesture(npc);
            if (Mumbles != null && Mumbles.Length > 0 && Random.value < MumbleChance)
            {
                PlayMumble(npc, Mumbles[Random.Range(0, Mumbles.Length)]);
            }
        }

        private static void PlayGesture(Character npc)
        {
            PlayPose(npc, Gesture);
        }

        /// <summary>Puts a settler back to rest after a dialogue.</summary>
        public static void Rest(Character npc)
        {
            if (npc == null) return;
            NpcPoseRelease.Free(npc);
        }

        private static void PlayPose(Character npc, Character.SpellCastType pose)
        {
            // RestPose is a sentinel value and must never reach ForceCastSpell.
            if (pose == RestPose) return;
            try
            {
                npc.ForceCastSpell(pose, npc.gameObject, Character.SpellCastModifier.Immobilized, 0, -1f);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Chatter] Could not play pose " + pose + ": " + e.Message);
            }
        }

        /// <summary>
        /// Plays a clip from the WORLD, audible to everyone in mumble range, on a temporary
        /// object attached to the NPC that destroys itself after the clip ends.
        /// </summary>
        private static void PlayMumble(Character npc, string soundName)
        {
            AudioClip clip = FindClip(soundName);
            if (clip == null)
            {
                // Warn ONCE per clip.
                if (_warned.Add(soundName))
                    Plugin.Log?.LogMessage("[Chatter] No loaded AudioClip named '" + soundName + "' - falling back to the game's own playback, where MumbleVolume does not apply.");
                // This fallback runs on every miss; only the log message is limited to once per
                // clip.
                CoopVFX.PlaySoundAt(soundName, npc.transform.position);
                return;
            }

            GameObject go = new GameObject("ElattChatter");
            go.transform.SetParent(npc.transform, false);
            go.transform.localPosition = Vector3.zero;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(MumbleVolume);
            // Full 3D sound with linear falloff is silent beyond MumbleRange (12 units) and at
            // full volume within 1.5 units.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = MumbleRange;
            src.playOnAwake = false;
            src.Play();
            // The extra 0.5 s of margin keeps the clip's tail from being cut off. The parent
            // destroys this object early if the NPC goes away.
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        }

        /// <summary>
        /// Finds a loaded AudioClip by name (case-insensitive) and caches the result,
        /// including a miss.
        /// </summary>
        private static AudioClip FindClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            AudioClip cached;
            // A cached miss returns null here, so a clip loaded later is never found under the
            // same name.
            if (_clips.TryGetValue(name, out cached)) return cached;

            AudioClip found = null;
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                // The first match by name wins when duplicates are loaded.
                if (c != null && string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    found = c;
                    break;
                }
            }
            _clips[name] = found;
            return found;
        }
    }

    /// <summary>Plays a settler's chatter when a dialogue with them begins.</summary>
    public class NpcChatterAction : ActionTask
    {
        public string NpcUID = null;

        public override void OnExecute()
        {
            try
            {
                CharacterManager cm = CharacterManager.Instance;
                Character npc = cm != null && !string.IsNullOrEmpty(NpcUID) ? cm.GetCharacter(NpcUID) : null;
                if (npc != null)
                {
                    NpcChatter.Play(npc);

                    // Release the pose once the dialogue ends.
                    Champions_of_Elatt.Quests.QuestDirector.Run(ClearPoseWhenDialogueEnds(npc));
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Chatter] Could not play for '" + NpcUID + "': " + e.Message);
            }
            EndAction();
        }

        private static IEnumerator ClearPoseWhenDialogueEnds(Character npc)
        {
            // The NPC's OWN dialogue controller, not the player's.
            DialogueStarter starter = npc != null ? npc.GetComponentInChildren<DialogueStarter>(true) : null;
            NodeCanvas.DialogueTrees.DialogueTreeController ctrl = starter != null ? starter.DialogueController : null;
            if (ctrl == null)
            {
                // Without a controller the end of the dialogue cannot be watched, so the pose is
                // freed after 8 s.
                yield return new UnityEngine.WaitForSeconds(NpcChatter.PoseFallbackSeconds);
                NpcChatter.Rest(npc);
                yield break;
            }
            Character local = CharacterManager.Instance != null
                                       ? CharacterManager.Instance.GetFirstLocalCharacter()
                : null;
            // This waits up to 5 s for the talk to begin, then for as long as it lasts; the -1
            // passes no upper bound.
            yield return NpcDialogue.WaitWhileTalking(local, ctrl,
                NpcChatter.PoseStartTimeoutSeconds, -1f);
            NpcChatter.Rest(npc);
        }
    }
}
