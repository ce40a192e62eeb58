using Champions_of_Elatt.Quests;
using NodeCanvas.Framework;

namespace Champions_of_Elatt.NPCs;

    /// Starts a named music track for a dialogue line and holds it for the fight.
    public class PlayMusicAction : ActionTask
{
    public string TrackName;

    public override void OnExecute()
    {
        // A failure to start the track is only logged, and EndAction still runs afterwards, so the
        // dialogue carries on.
        try
        {
            // An empty TrackName does nothing and logs nothing.
            if (!string.IsNullOrEmpty(TrackName))
            {
                // Held so the track stays for the whole fight.
                ConfluxBossMusic.Hold(TrackName);
                Plugin.Log?.LogMessage($"[Music] '{TrackName}' started, held for the fight.");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogMessage($"[Music] '{TrackName}' would not play: {ex.Message}");
        }

        EndAction();
    }
}
