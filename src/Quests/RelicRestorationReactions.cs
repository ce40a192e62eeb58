using Champions_of_Elatt.NPCs;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// What happens when a relic is restored for the first time.
    ///
    /// RelicRestoration reports a genuine first restoration and moves on; this class reacts to it
    /// by summoning the thanking herald for that relic.
    /// </summary>
    public static class RelicRestorationReactions
    {
        private static bool _hooked;

        public static void Hook()
        {
            // Hooking twice would subscribe twice and summon two heralds for one restoration.
            if (_hooked) return;
            _hooked = true;
            RelicRestoration.OnFirstRestored += OnFirstRestored;
        }

        private static void OnFirstRestored(RelicRestoration.Relic relic)
        {
            if (relic == null) return;

            // A reaction spawns an NPC, so it belongs on the host.
            if (!CoopGate.HasHostAuthority()) return;

            SummonHerald(relic.Key);
        }

        /// <summary>
        /// The thanking herald, one per relic, summoned in front of the first local player.
        /// </summary>
        private static void SummonHerald(string relicKey)
        {
            var player = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (player == null)
            {
                Plugin.Log?.LogWarning("[Relics] Nobody to appear in front of - skipping the herald.");
                return;
            }
            // The herald is placed in front of the first local character, which on the host is the
            // host's own player.
            RelicHeralds.Summon(relicKey, player);
        }
    }
}
