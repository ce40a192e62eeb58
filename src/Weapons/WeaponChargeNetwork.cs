/*
 * Relays cosmetic weapon-charge events (shots, bursts, burst audio and hit effects) to the other
 * players in a Photon room. Setup creates one persistent host object, and its Awake stores the
 * static instance and gives its PhotonView a fixed ID. This lets RPCs address the same view on
 * every client. Each Broadcast method sends the config's BaseId and character UIDs as strings, and
 * only when CanSend allows. The matching RPC handler looks up the config and characters on the
 * receiving client and runs only the visual path there. An unknown BaseId or character makes it
 * drop the message without an error.
 */
using Champions_of_Elatt.Cleric;
using Photon;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // Co-op visual relay. Visuals only: this makes every player see the shot, the burst,
    // the heal-burst pulse and the hit effects.
    public class WeaponChargeNetwork : Photon.MonoBehaviour
    {
        /// <summary>
        /// Every client must assign the same ID, or RPCs sent to this view will not reach the
        /// relay.
        /// </summary>
        public const int ViewID = 898;

        private static WeaponChargeNetwork _instance;

        public static void Setup()
        {
            // Only the first call creates a host. AddComponent runs Awake at once on the active
            // object, so _instance is set before Setup returns.
            if (_instance != null) { return; }
            GameObject host = new GameObject("ChampionsOfElatt_RPC");
            // Kept across scene loads so the view ID stays registered.
            Object.DontDestroyOnLoad(host);
            host.AddComponent<WeaponChargeNetwork>();
        }

        private void Awake()
        {
            _instance = this;

            // Warn if the ID is already taken by another view.
            PhotonView existing = PhotonView.Find(ViewID);
            // A clash is only logged; the ID is still assigned below.
            if (existing != null)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] WARNING: Photon view ID " + ViewID +
                    " is already taken by '" + existing.name + "' - co-op VFX may not arrive.");
            }

            PhotonView pv = gameObject.GetComponent<PhotonView>();
            if (pv == null) { pv = gameObject.AddComponent<PhotonView>(); }
            // Assigning this fixed ID gives the PhotonView the same ID on every client, so
            // messages find it.
            pv.viewID = ViewID;
            Plugin.Log?.LogMessage("[WeaponCharge] Co-op VFX relay registered with view ID " + ViewID + ".");
        }

        private static bool CanSend
        {
            get
            {
                if (_instance == null) { return false; }
                if (PhotonNetwork.room == null) { return false; }
                // Requires a room with at least two players. Solo play sends nothing, because
                // there is no one to receive it.
                return PhotonNetwork.playerList != null && PhotonNetwork.playerList.Length > 1;
            }
        }

        public static void BroadcastProjectile(WeaponChargeConfig cfg, Character shooter, Vector3 start, Vector3 direction)
        {
            if (!CanSend || cfg == null) { return; }
            // Others excludes this client, which has already played the event.
            _instance.photonView.RPC("RPC_Projectile", PhotonTargets.Others,
                cfg.BaseId, shooter != null ? shooter.UID.ToString() : "", start, direction);
        }

        [PunRPC]
        private void RPC_Projectile(string baseId, string shooterUID, Vector3 start, Vector3 direction)
        {
            WeaponChargeConfig cfg = WeaponCharge.ByBaseId(baseId);
            if (cfg == null) { return; }
            // An empty or unknown shooter UID gives null, which is still passed on to
            // FireVisualOnly.
            Character shooter = ResolveCharacter(shooterUID);
            WeaponChargeProjectile.FireVisualOnly(cfg, shooter, start, direction);
        }

        public static void BroadcastBurst(WeaponChargeConfig cfg, Character wielder)
        {
            if (!CanSend || cfg == null) { return; }
            _instance.photonView.RPC("RPC_Burst", PhotonTargets.Others,
                cfg.BaseId, wielder != null ? wielder.UID.ToString() : "");
        }

        [PunRPC]
        private void RPC_Burst(string baseId, string wielderUID)
        {
            WeaponChargeConfig cfg = WeaponCharge.ByBaseId(baseId);
            if (cfg == null) { return; }
            Character wielder = ResolveCharacter(wielderUID);
            // A burst needs its wielder, so it is dropped if this client cannot find that
            // character.
            if (wielder == null) { return; }

            // Visual only: schedule the burst VFX and, for a heal burst, the healed VFX
            // after the fire delay.
            WeaponChargeBurstVFX.ScheduleVFX(wielder, cfg);

            if (cfg.Payload == ChargePayload.HealBurst)
            {
                WeaponChargeDriver.RunDelayed(Mathf.Max(0f, cfg.FireDelay), () =>
                {
                    // The wielder may be destroyed before the delay ends; Unity's null check
                    // catches that.
                    if (wielder == null) { return; }
                    WeaponChargeHealBurst.PlayHealedVFX(wielder, cfg);
                });
            }
        }

        public static void BroadcastAudio(WeaponChargeConfig cfg, Character wielder)
        {
            // The sender skips audio when its config has no bundle. The receiver checks again
            // against its own config.
            if (!CanSend || cfg == null || string.IsNullOrEmpty(cfg.BurstAudioBundle)) { return; }
            _instance.photonView.RPC("RPC_Audio", PhotonTargets.Others,
                cfg.BaseId, wielder != null ? wielder.UID.ToString() : "");
        }

        [PunRPC]
        private void RPC_Audio(string baseId, string wielderUID)
        {
            WeaponChargeConfig cfg = WeaponCharge.ByBaseId(baseId);
            if (cfg == null || string.IsNullOrEmpty(cfg.BurstAudioBundle)) { return; }
            Character wielder = ResolveCharacter(wielderUID);
            if (wielder == null) { return; }
            // The delay comes from the receiver's config, clamped so a negative value plays right
            // away.
            WeaponChargeDriver.RunDelayed(Mathf.Max(0f, cfg.BurstAudioDelay), () =>
            {
                if (wielder == null) { return; }
                ClericAudio.Play(cfg.BurstAudioBundle, wielder, 1f, null);
            });
        }

        // ---- Hit VFX (co-op visual relay) ----
        // VFXPlayer.Play is local, so the hit visual is rebroadcast to the other players.

        public static void BroadcastHitVFX(WeaponChargeConfig cfg, string[] targetUIDs)
        {
            if (!CanSend || cfg == null || targetUIDs == null || targetUIDs.Length == 0) { return; }
            // The whole UID array goes as one RPC argument, so a burst with several victims costs
            // one message.
            _instance.photonView.RPC("RPC_HitVFX", PhotonTargets.Others, cfg.BaseId, targetUIDs);
        }

        [PunRPC]
        private void RPC_HitVFX(string baseId, string[] targetUIDs)
        {
            WeaponChargeConfig cfg = WeaponCharge.ByBaseId(baseId);
            if (cfg == null) { return; }
            System.Collections.Generic.List<Character> targets = new System.Collections.Generic.List<Character>();
            // UIDs that do not resolve are left out, so the list may end up empty. PlayLocal then
            // plays nothing.
            for (int i = 0; i < targetUIDs.Length; i++)
            {
                Character c = ResolveCharacter(targetUIDs[i]);
                if (c != null) { targets.Add(c); }
            }
            // Calls PlayLocal rather than Play, so the received effect is not broadcast again.
            WeaponChargeHitVFX.PlayLocal(cfg, targets);
        }

        private static Character ResolveCharacter(string uid)
        {
            // Empty UIDs, sent in place of null characters, resolve to null here.
            if (string.IsNullOrEmpty(uid)) { return null; }
            CharacterManager mgr = CharacterManager.Instance;
            return mgr != null ? mgr.GetCharacter(uid) : null;
        }
    }
}
