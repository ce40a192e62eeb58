namespace Champions_of_Elatt
{
    /// <summary>
    /// Tells whether this client is the one a cast started on. Skill effects run on every client
    /// that sees the cast; the origin plays and relays the visuals, the others wait for the relay.
    /// </summary>
    public static class RelaySource
    {
        /// <summary>
        /// True where the caster is controlled: the caster's own machine for a player, the host
        /// for an AI character. Offline every character counts as local.
        /// </summary>
        public static bool IsOrigin(Character caster)
        {
            if (caster == null) return false;
            try
            {
                // AI characters are driven by the host, so their casts start there.
                if (caster.IsAI) return CoopGate.HasHostAuthority();
                return caster.IsPhotonPlayerLocal;
            }
            catch
            {
                // A character whose ownership cannot be read is treated as remote, so its
                // visuals are not played twice.
                return false;
            }
        }
    }
}
