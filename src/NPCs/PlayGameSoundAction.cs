using NodeCanvas.Framework;
using UnityEngine;

namespace Champions_of_Elatt.NPCs;

    /// A game sound cue named in the dialogue tree, played at the local character.
    ///
    /// Played through <see cref="CoopVFX.PlaySoundAt"/>.
public class PlayGameSoundAction : ActionTask
{
    public string SoundName;

    public override void OnExecute()
    {
        Character local = CharacterManager.Instance != null
            ? CharacterManager.Instance.GetFirstLocalCharacter()
            : null;
        // With no character manager, no local character or no sound name, nothing plays, but the
        // action still ends so the tree continues.
        if (local != null && !string.IsNullOrEmpty(SoundName))
            CoopVFX.PlaySoundAt(SoundName, local.transform.position);

        EndAction();
    }
}
