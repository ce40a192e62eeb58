using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    public class WeaponChargeDriver : MonoBehaviour
    {
        private static WeaponChargeDriver _instance;

        private static readonly List<Character> _locals = new List<Character>();
        private static readonly List<Character> _remotes = new List<Character>();
        private static readonly List<string> _stale = new List<string>();

        private void Awake()
        {
            // The latest driver becomes the instance; with none, delayed work runs at once and
            // FireAfterDelay does nothing.
            _instance = this;
        }

        private static string Key(Character c, WeaponChargeConfig cfg)
        {
            // The UID comes first and PruneStale splits on the first '|', so a UID must not
            // contain '|'.
            return (string)c.UID + "|" + cfg.BaseId;
        }

        // Drops the remembered stack level for this character and charge.
        public static void Forget(Character c, WeaponChargeConfig cfg)
        {
            if (c == null || cfg == null) return;
            _lastStacks.Remove(Key(c, cfg));
        }
        private static readonly Dictionary<string, int> _lastStacks = new Dictionary<string, int>();

        // ---- Delayed payload ----

        // Schedules the burst look now and fires the payload after the charge's fire delay.
        public static void FireAfterDelay(Character shooter, WeaponChargeConfig cfg)
        {
            if (_instance == null || shooter == null || cfg == null) return;
            WeaponChargeBurstVFX.ScheduleLocal(shooter, cfg);
            // The look starts now and the payload lands FireDelay seconds later, so the effect can
            // lead the hit.
            _instance.StartCoroutine(DelayedFire(shooter, cfg));
        }

        private static IEnumerator DelayedFire(Character shooter, WeaponChargeConfig cfg)
        {
            yield return new WaitForSeconds(cfg.FireDelay);
            // A wielder who died or was removed during the delay fires nothing.
            if (shooter == null || !shooter.Alive) yield break;
            switch (cfg.Payload)
            {
                case ChargePayload.HealBurst: WeaponChargeHealBurst.Trigger(shooter, cfg); break;
                case ChargePayload.DamageBurst: WeaponChargeDamageBurst.Trigger(shooter, cfg); break;
                default: WeaponChargeProjectile.Fire(shooter, cfg); break;
            }
        }

        // Runs the action after a delay; without a driver instance, or with no delay, it runs at once.
        public static void RunDelayed(float delay, System.Action action)
        {
            if (action == null) return;
            // Zero or negative delay runs synchronously within the caller.
            if (delay <= 0f || _instance == null) { action(); return; }
            _instance.StartCoroutine(DelayedAction(delay, action));
        }

        private static IEnumerator DelayedAction(float delay, System.Action action)
        {
            yield return new WaitForSeconds(delay);
            action();
        }

        // ---- Primed-state maintenance ----
        private void Update()
        {
            if (CharacterManager.Instance == null || WeaponCharge.All.Count == 0) return;
            // Local players are fully maintained; remote players only get their primed ring synced
            // from their replicated statuses.
            PlayerRoster.Split(_locals, _remotes);
            for (int i = 0; i < _locals.Count; i++)
                for (int w = 0; w < WeaponCharge.All.Count; w++)
                    Tick(_locals[i], WeaponCharge.All[w]);
            for (int i = 0; i < _remotes.Count; i++)
                for (int w = 0; w < WeaponCharge.All.Count; w++)
                    TickRemoteVisuals(_remotes[i], WeaponCharge.All[w]);
            PruneStale();
        }

        // Keeps a remote player's primed ring in step with that player's charge statuses.
        private static void TickRemoteVisuals(Character c, WeaponChargeConfig cfg)
        {
            // Not every charge has a primed effect.
            if (cfg.PrimedVFXTemplate == null) return;
            bool primed = WeaponCharge.IsWeaponEquipped(c, cfg) && WeaponCharge.GetStacks(c, cfg) >= cfg.MaxStacks;
            WeaponChargePrimedVFX.Sync(c, cfg, primed);
        }

        private static void Tick(Character c, WeaponChargeConfig cfg)
        {
            string k = Key(c, cfg);
            int stacks = WeaponCharge.GetStacks(c, cfg);
            bool equipped = WeaponCharge.IsWeaponEquipped(c, cfg);

            // The primed ring shows only while the weapon is equipped and the charge is full.
            WeaponChargePrimedVFX.Sync(c, cfg, equipped && stacks >= cfg.MaxStacks);

            // Unequip = lose the charge.
            if (stacks > 0 && !equipped)
            {
                // Unequipping wipes the charge and its remembered level, so no step-down follows.
                WeaponCharge.ClearAll(c, cfg);
                return;
            }

            // When a level's status runs out, the charge drops one level instead of vanishing entirely.
            int last; _lastStacks.TryGetValue(k, out last);
            // Example with MaxStacks 4: level 3 times out, stacks reads 0 with last 3, so level 2
            // is applied. Level 1 timing out (last 1) ends the charge; the top level never times
            // out.
            if (stacks == 0 && last >= 2 && last < cfg.MaxStacks)
            {
                int restored = last - 1;
                WeaponCharge.ApplyLevel(c, cfg, restored);
                // Remembers the restored level so the next expiry steps down again: 3, 2, 1, then
                // empty.
                _lastStacks[k] = restored;
                return;
            }

            if (stacks > 0) _lastStacks[k] = stacks;
            else _lastStacks.Remove(k);
        }

        // Drops entries for characters that are gone or dead, together with their primed visuals.
        private void PruneStale()
        {
            WeaponChargePrimedVFX.PruneDestroyed();
            if (_lastStacks.Count == 0) return;
            CharacterManager cm = CharacterManager.Instance;
            _stale.Clear();
            foreach (string key in _lastStacks.Keys)
            {
                // The key is UID|BaseId, with UID first.
                string uid = key.Substring(0, key.IndexOf('|'));
                Character ch = cm != null ? cm.GetCharacter(uid) : null;
                // Dead characters are pruned too, so their charge does not step down after death.
                if (ch == null || !ch.Alive) _stale.Add(key);
            }
            for (int i = 0; i < _stale.Count; i++) { WeaponChargePrimedVFX.Forget(_stale[i]); _lastStacks.Remove(_stale[i]); }
        }
    }
}
