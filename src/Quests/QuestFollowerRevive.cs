using System;
using TinyHelper;
using UnityEngine;
using UnityEngine.UI;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Brings a downed questline NPC back on his feet at half health.
    ///
    /// Revival uses the game's own RPC (`SendResurrect`) so it is synchronised to everyone in
    /// the room, with a local `Character.Resurrect` as fallback.
    /// </summary>
    public class QuestFollowerRevive : MonoBehaviour
    {
        public Character Npc;

        /// <summary>Seconds he stays down before getting up.</summary>
        public float ReviveDelaySeconds = 3f;

        // If he goes down again too often inside the window he stays down.
        private int _recentRevives;
        /// <summary>
        /// Starts at zero, so the first revive after 60 s of play always opens a new window.
        /// </summary>
        private float _windowStartedAt;
        /// <summary>
        /// Never reset; once given up he stays down for the life of this component.
        /// </summary>
        private bool _gaveUp;

        /// <summary>Time at which he gets up; -1 when no revive is pending.</summary>
        private float _reviveAt = -1f;

        /// <summary>Fraction of his health he gets back.</summary>
        public float ReviveHealthFraction = 0.5f;

        /// <summary>
        /// Played only when the RPC path succeeded.
        /// </summary>
        public const string ReviveVFX = "VFX_RunicHeal";
        private const int LoopGuardCount = 5;
        private const float LoopWindowSeconds = 60f;

        private void Update()
        {
            if (Npc == null) Npc = GetComponent<Character>();
            if (Npc == null) return;
            // Host only, so the revive and its RPC are sent once.
            if (PhotonNetwork.isNonMasterClientInRoom) return;
            if (_gaveUp) return;

            if (Npc.Alive)
            {
                // Clears a pending revive if he got up by other means.
                _reviveAt = -1f;
                return;
            }

            // Gone down: start the count.
            if (_reviveAt < 0f)
            {
                _reviveAt = Time.time + ReviveDelaySeconds;
                Plugin.Log?.LogMessage($"[QuestRevive] '{Npc.Name}' went down - reviving in {ReviveDelaySeconds}s.");
                // The first dead tick only arms the timer; the revive happens on a later frame.
                return;
            }

            if (Time.time < _reviveAt) return;
            _reviveAt = -1f;

            // A window opens at the first revive after the previous one has run over 60 s.
            if (Time.time - _windowStartedAt > LoopWindowSeconds)
            {
                _windowStartedAt = Time.time;
                _recentRevives = 0;
            }

            // Counted before reviving: the sixth revive inside one window is refused, so five go
            // through.
            if (++_recentRevives > LoopGuardCount)
            {
                _gaveUp = true;
                Plugin.Log?.LogError($"[QuestRevive] '{Npc.Name}' has needed reviving " +
                    $"{LoopGuardCount} times in under {LoopWindowSeconds}s - he is dying "
                    + $"again the moment he stands. Giving up so this does not loop. "
                    + $"Last known vitals: {Vitals()}");
                return;
            }

            Revive();
        }

        private string Vitals()
        {
            CharacterStats s = (Npc != null) ? Npc.Stats : null;
            if (s == null) return "no stats";
            return $"health={s.CurrentHealth:0}/{s.ActiveMaxHealth:0} " +
                   $"(base {s.BaseMaxHealth:0}, burnt {s.BurntHealth:0}), " +
                   $"alive={Npc.Alive}";
        }

        private void Revive()
        {
            try
            {
                Plugin.Log?.LogMessage($"[QuestRevive] Reviving '{Npc.Name}'. Before: {Vitals()}");

                // The game's own resurrection RPC, so it reaches everyone in the room.
                bool resurrected = false;
                try
                {
                    // Arguments are passed as shown to the game's own RPC; any exception falls
                    // back to a local resurrect.
                    Npc.photonView.RPC("SendResurrect", PhotonTargets.All, true, "", true);
                    resurrected = true;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning($"[QuestRevive] SendResurrect RPC failed ({e.Message}) - falling back to Character.Resurrect.");
                    // The local path is not synced, and sets no flag, so no VFX and no "revived"
                    // log follow it.
                    Npc.Resurrect(null, true);
                }

                CharacterStats stats = Npc.Stats;
                if (stats != null)
                {
                    float max = stats.ActiveMaxHealth;
                    // A zero or negative max health would make the target zero, so health is left
                    // alone.
                    if (max <= 0f)
                    {
                        Plugin.Log?.LogWarning($"[QuestRevive] '{Npc.Name}' has no max health " +
                            $"({Vitals()}) - leaving him at whatever the resurrect gave rather " +
                            $"than setting him to half of nothing.");
                    }
                    else
                    {
                        // Health is moved by the difference to the target.
                        float target = max * ReviveHealthFraction;
                        // AffectHealth takes a change, so the difference is passed: max 200,
                        // current 40, target 100 gives +60.
                        stats.AffectHealth(target - stats.CurrentHealth);
                    }
                }

                if (resurrected)
                {
                    CoopVFX.PlayOn(ReviveVFX, Npc, HealingPalette.Sustained);
                    Plugin.Log?.LogMessage($"[QuestRevive] '{Npc.Name}' revived. After: {Vitals()}");
                }
            }
            catch (Exception e)
            {
                // A failed revive is retried after the delay.
                _reviveAt = Time.time + ReviveDelaySeconds;
                Plugin.Log?.LogWarning($"[QuestRevive] Revive failed, retrying: {e.Message}");
            }
        }

    }
}
