using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Lets the Conflux battle keep its own music.
    ///
    /// The held track is checked every second. If something else has replaced it in
    /// the game's own event music, it is played again. It is released when the battle
    /// is won or lost, when the boss is dead, when no boss has been found for a while,
    /// or - for a track held until released - after a long timeout.
    /// </summary>
    public static class ConfluxBossMusic
    {
        /// <summary>The boss body's name contains this.</summary>
        public const string BossBody = "EliteImmaculate";

        /// <summary>
        /// The held track is compared with the game's event music once per CheckInterval seconds of
        /// scaled game time, so a replacement can sound for up to a second before it is played
        /// again.
        /// </summary>
        private const float CheckInterval = 1f;

        /// <summary>
        /// Counted from the first check that finds no boss; any check that finds one resets the
        /// count.
        /// </summary>
        private const float NoBossGiveUpSeconds = 20f;

        public static bool Running { get; private set; }

        private static string _track;
        private static float _startedAt;

        // A track that does not watch the boss is bounded rather than left to run for
        // the whole session.
        private const float UnwatchedGiveUpSeconds = 900f;

        /// <summary>
        /// Set on every hold, so holding a track again switches the mode of the routine already
        /// running.
        /// </summary>
        private static bool _watchTheBoss = true;

        /// <summary>Hold this track until the boss falls. Safe to call while already holding.</summary>
        public static void Hold(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            // Holding the track already held does nothing; holding a different one swaps the track
            // without starting a second routine.
            if (Running && _track == trackName) return;

            // Only this path and HoldUntilReleased relay the hold; HoldFollower stays local so a
            // relayed hold is not relayed back.
            CoopVFX.HoldMusic(trackName);
            HoldLocally(trackName, true);
        }

        /// <summary>
        /// Hold this track without watching the boss. It is released by End(), by the
        /// battle ending, or by the timeout.
        /// </summary>
        public static void HoldUntilReleased(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            if (Running && _track == trackName) return;

            Plugin.Log?.LogMessage("[Music] Holding '" + trackName
                + "' until something takes over.");

            CoopVFX.HoldMusic(trackName);
            HoldLocally(trackName, false);
        }

        /// <summary>
        /// Take over a track another player in this session is already holding.
        /// Strictly LOCAL - it does not relay, which is what makes calling it from a
        /// remote control message safe (one that relayed would echo around forever).
        /// </summary>
        public static void HoldFollower(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            if (Running && _track == trackName) return;

            Plugin.Log?.LogMessage("[Music] Following '" + trackName + "' from the player running the scene.");
            HoldLocally(trackName, false);
        }

        /// <summary>
        /// watchTheBoss decides what releases it: the boss's death, or only the
        /// battle ending, End() and the timeout.
        /// </summary>
        private static void HoldLocally(string trackName, bool watchTheBoss)
        {
            // Read before Play(), because Play() can call End() and clear Running when the name is
            // not a known sound.
            bool wasRunning = Running;

            _track = trackName;
            _watchTheBoss = watchTheBoss;
            Play();

            // A routine is already looping and reads _track and _watchTheBoss on each pass, so
            // starting another would release the music twice.
            if (wasRunning) return;

            Running = true;
            // Real time, so the timeouts keep counting while the game is paused or slowed.
            _startedAt = Time.realtimeSinceStartup;

            QuestDirector.Run(HoldRoutine());
        }

        /// <summary>Release it and stop the event music.</summary>
        public static void End()
        {
            // Only clears the flag; the routine notices on its next wake-up and exits without
            // running its own release.
            if (!Running) return;

            Running = false;
            Stop();
        }

        private static IEnumerator HoldRoutine()
        {
            float noBossSince = -1f;

            while (Running)
            {
                yield return new WaitForSeconds(CheckInterval);

                // End() was called during the wait; its own Stop() has already run, so the release
                // below is skipped.
                if (!Running) yield break;
                // A won or lost battle ends the hold in either mode, before the boss or the
                // timeout is checked.
                if (ConfluxBattle.WasWon || ConfluxBattle.WasLost) break;

                if (!_watchTheBoss)
                {
                    if (Time.realtimeSinceStartup - _startedAt > UnwatchedGiveUpSeconds)
                    {
                        Plugin.Log?.LogMessage("[Music] Nothing has taken over '" + _track + "' after "
                            + UnwatchedGiveUpSeconds + "s - releasing it rather than staying silent.");
                        break;
                    }

                    Reassert();
                    continue;
                }

                Character boss = FindBoss();

                if (boss == null)
                {
                    if (noBossSince < 0f) noBossSince = Time.realtimeSinceStartup;

                    if (Time.realtimeSinceStartup - noBossSince > NoBossGiveUpSeconds)
                    {
                        Plugin.Log?.LogMessage("[Music] The Dreamer is nowhere to be found after "
                            + NoBossGiveUpSeconds + "s - releasing the boss track.");
                        break;
                    }

                    Reassert();
                    continue;
                }

                // The boss is back in view, so the next absence starts a fresh 20-second count.
                noBossSince = -1f;

                if (!boss.Alive) break;

                Reassert();
            }

            Running = false;
            Stop();
            // Only the boss-watching hold relayed by Hold() sends the release; followers and
            // unwatched holds only stop their own music.
            if (_watchTheBoss) CoopVFX.ReleaseMusic();

            Plugin.Log?.LogMessage("[Music] The boss track is released - the game's own music resumes.");
        }

        // ------------------------------------------------------------------
        // Local playback
        // ------------------------------------------------------------------

        /// <summary>
        /// Only when another track has replaced ours. If the current track cannot be
        /// read, nothing is played.
        /// </summary>
        private static void Reassert()
        {
            string current = CurrentEventMusic();

            // An unreadable current track is treated as unknown rather than as replaced, so the
            // track is not restarted every second.
            if (current == null) return;
            if (current == _track) return;

            Play();
        }

        private static void Play()
        {
            try
            {
                // The track name has to match a GlobalAudioManager.Sounds member exactly, since
                // TryParse here is case-sensitive.
                if (!System.Enum.TryParse(_track, out GlobalAudioManager.Sounds track))
                {
                    // Not one of the game's own sounds - nothing here can start
                    // a track that is not in that enum.
                    Plugin.Log?.LogMessage("[Music] '" + _track + "' is not a GlobalAudioManager.Sounds name "
                        + "- the boss fight will use the game's own music.");
                    // End() clears Running; when called from HoldLocally before Running is set,
                    // HoldLocally still goes on to set it and start the routine.
                    End();
                    return;
                }

                Global.AudioManager.PlayEventMusic(track);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogMessage("[Music] '" + _track + "' would not play: " + ex.Message);
                End();
            }
        }

        private static void Stop()
        {
            try
            {
                Global.AudioManager.StopEventMusic();
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogMessage("[Music] The boss track would not stop: " + ex.Message);
            }
        }

        /// <summary>
        /// m_eventMusic is PRIVATE on GlobalAudioManager. Null when it cannot be read.
        /// </summary>
        private static string CurrentEventMusic()
        {
            try
            {
                // Read by reflection because the field is private; a null field also yields null.
                object value = SideLoader.At.GetField<GlobalAudioManager>(Global.AudioManager, "m_eventMusic");
                return value?.ToString();
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Finding the boss
        // ------------------------------------------------------------------

        /// <summary>
        /// The first character whose body name contains BossBody - the ritual's own
        /// spawns first, then every character the game knows.
        /// </summary>
        private static Character FindBoss()
        {
            // The ritual's own spawns are searched first, then every character the game knows.
            foreach (Character spawned in RitualEnemySpawner.Spawned)
            {
                if (spawned == null || spawned.name == null) continue;

                if (spawned.name.IndexOf(BossBody, System.StringComparison.OrdinalIgnoreCase) >= 0) return spawned;
            }

            try
            {
                // Any failure while reading the character list counts as no boss found, which
                // starts the give-up count.
                DictionaryExt<string, Character> all = CharacterManager.Instance != null
                    ? CharacterManager.Instance.Characters : null;

                if (all != null)
                {
                    foreach (Character c in all.ValuesArray)
                    {
                        if (c == null || c.name == null) continue;

                        if (c.name.IndexOf(BossBody, System.StringComparison.OrdinalIgnoreCase) >= 0) return c;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
