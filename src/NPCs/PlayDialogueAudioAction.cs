using System;
using NodeCanvas.Framework;
using UnityEngine;

namespace Champions_of_Elatt.NPCs;

    /// Plays an NPC voice line from a dialogue tree on the local client and passes
    /// it on to the other players.
    ///
    /// <see cref="Volume"/> stays -1 unless set, and then the clip plays at its
    /// default volume.
public class PlayDialogueAudioAction : ActionTask
{
    public string Bundle;

    // Alternative lines. One is picked at random.
    public string[] Bundles;

    public float Volume = -1f;

    public override void OnExecute()
    {
        string line = Pick();
        if (!string.IsNullOrEmpty(line))
        {
            AudioClip clip = DialogueAudio.Load(line);
            // Any negative Volume, not only -1, uses the clip's default volume. The raw value is
            // still passed on to other players.
            if (Volume >= 0f) DialogueAudio.PlayLocal(clip, Volume);
            else DialogueAudio.PlayLocal(clip);
            CoopVFX.DialogueVoice(line, Volume);
        }
        EndAction();
    }

    string Pick()
    {
        // An empty or missing Bundles array falls back to Bundle. If Bundle is also null or empty,
        // nothing plays or is sent to other players.
        if (Bundles == null || Bundles.Length == 0) return Bundle;
        if (Bundles.Length == 1) return Bundles[0];
        return Bundles[UnityEngine.Random.Range(0, Bundles.Length)];
    }
}
