namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The Divine Sense cast sound, played on the caster and relayed from the origin client.
    /// </summary>
    public class DivineSenseSoundEffect : Effect
    {
        public const string AudioBundle = "divinesenseaudio";

        public override void ActivateLocally(Character caster, object[] _infos)
        {
            if (caster == null || !RelaySource.IsOrigin(caster)) return;
            CoopVFX.PlayBundleAudioOn(AudioBundle, caster);
        }
    }
}
