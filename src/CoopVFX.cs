using BepInEx.Logging;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.NPCs;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Quests;
using Photon;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Relays the effects our spells and encounters put into the scene - visuals, sounds, statuses, healing, dialogue,
    /// music, barriers and spawns - to the other player(s) in a co-op room.
    ///
    /// The sender plays the effect locally and broadcasts its NAME + PLACEMENT + TINT to PhotonTargets.Others (never All -
    /// the sending machine already shows it); the receiver plays the same bundled prefab through the same local call.
    /// </summary>
    public class CoopVFX : Photon.MonoBehaviour
    {
        /// <summary>The fixed PhotonView ID this relay registers under.</summary>
        public const int ViewID = 896;

        private static CoopVFX _instance;

        /// <summary>Seconds a character may take to appear here before we stop looking for it.</summary>
        private const float AttachTimeoutSeconds = 15f;

        public static void Setup()
        {
            // Only one relay may exist, since two objects claiming the same view ID would
            // conflict.
            if (_instance != null)
                return;

            var go = new GameObject("ChampionsOfElatt_CoopVFX");
            // The relay must survive scene loads; if it were destroyed, later RPCs would find no
            // view with this ID.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<CoopVFX>();
        }

        private void Awake()
        {
            // _instance is set before the view is registered, so CanSend becomes true as soon as
            // this object exists, even if the view ID was already taken.
            _instance = this;

            // If another view already holds this ID, the RPCs may go to the wrong object; this
            // only warns and still claims the ID.
            var existing = PhotonView.Find(ViewID);
            if (existing != null)
                Plugin.Log?.LogMessage($"[CoopVFX] WARNING: Photon view ID {ViewID} is already taken by '{existing.name}' - co-op VFX may not arrive.");

            var pv = gameObject.GetComponent<PhotonView>();
            if (pv == null)
                pv = gameObject.AddComponent<PhotonView>();

            // Every client must assign the same fixed ID so an RPC sent from one reaches this
            // relay on the others, since this view is never instantiated over the network.
            pv.viewID = ViewID;
            Plugin.Log?.LogMessage($"[CoopVFX] Shared co-op VFX relay registered with view ID {ViewID}.");
        }

        // ------------------------------------------------------------------------------------
        // Colour wire format - a flag plus four floats instead of a raw Color struct.
        // ------------------------------------------------------------------------------------

        private static float SafeRed(Nullable<Color> tint) => tint.HasValue ? tint.Value.r : 0f;
        private static float SafeGreen(Nullable<Color> tint) => tint.HasValue ? tint.Value.g : 0f;
        private static float SafeBlue(Nullable<Color> tint) => tint.HasValue ? tint.Value.b : 0f;
        private static float SafeAlpha(Nullable<Color> tint) => tint.HasValue ? tint.Value.a : 0f;

        /// <summary>
        /// Without the flag, an untinted effect would arrive as the all-zero colour; with it, the
        /// receiver passes null and the effect keeps its own colours.
        /// </summary>
        private static Nullable<Color> Rebuild(bool hasTint, float r, float g, float b, float a)
            => hasTint ? new Nullable<Color>(new Color(r, g, b, a)) : null;

        // ------------------------------------------------------------------------------------
        // Gate + the one send that funnels through here
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// We only relay when the relay itself came up AND there is somebody else to tell. In single player both are false, so
        /// the callers below become a no-op.
        /// </summary>
        private static bool CanSend
        {
            get
            {
                if (_instance == null) return false;
                if (PhotonNetwork.room == null) return false;
                // A room with only this player has nobody to send to, so the relay stays silent
                // there as well.
                return PhotonNetwork.playerList != null && PhotonNetwork.playerList.Length > 1;
            }
        }

        /// <summary>
        /// Send an RPC to the given targets. A failed send is logged rather than thrown into the caller.
        /// </summary>
        private static void Send(string method, PhotonTargets targets, params object[] args)
        {
            // Every public sender goes through this gate, so in single player the caller's local
            // effect still happens and only the network call is skipped.
            if (!CanSend) return;

            try
            {
                // PUN matches the RPC by method name and argument types, so each payload here must
                // match its [PunRPC] method's parameter list exactly, in order and type, or the
                // receiver cannot find it.
                _instance.photonView.RPC(method, targets, args);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[CoopVFX] {method} could not be sent and was contained (this would otherwise have thrown into the caller and abandoned whatever it was doing): {ex}");
            }
        }

        // ------------------------------------------------------------------------------------
        // Deflected projectiles
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Ask every other client to draw the same visual-only deflected projectile. The relay carries the prefab NAME, not
        /// the object, because the other client has its own copy of every bundled prefab.
        /// </summary>
        public static void DeflectedProjectile(string prefabName, Vector3 start, Vector3 direction, float force, string targetUID, string blockerUID)
        {
            if (string.IsNullOrEmpty(prefabName)) return;
            // Null UIDs are sent as empty strings, and on receipt Resolve turns an empty string
            // into no character.
            Send("RPC_DeflectedProjectile", PhotonTargets.Others, prefabName, start, direction, force, targetUID ?? "", blockerUID ?? "");
        }

        [PunRPC]
        private void RPC_DeflectedProjectile(string prefabName, Vector3 start, Vector3 direction, float force, string targetUID, string blockerUID)
        {
            try
            {
                var prefab = SpellguardDeflect.FindProjectilePrefab(prefabName);
                if (prefab == null)
                {
                    Plugin.Log?.LogMessage($"[CoopVFX] '{prefabName}' is not a projectile this client can find - the deflection will be invisible here.");
                    return;
                }
                // Only the blocker is resolved here; targetUID is passed on as a string.
                SpellguardDeflect.FireVisualOnly(prefab, start, direction, force, targetUID, Resolve(blockerUID));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[CoopVFX] A deflected projectile could not be drawn here: {ex}");
            }
        }

        // ------------------------------------------------------------------------------------
        // Sacred Weapon imbues - applied here and on every other client
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Apply a weapon preset to these characters for the given time, here and on the other client(s).
        /// </summary>
        public static void ImbueMany(IList<string> targetUIDs, int presetID, float lifespan)
        {
            // Preset 0 is treated as no preset, so nothing is applied or sent.
            if (targetUIDs == null || targetUIDs.Count == 0 || presetID == 0) return;

            // Snapshot the list before sending it.
            var uids = new string[targetUIDs.Count];
            // The send gets an array copied now, so a caller that edits its list after this
            // returns cannot change what is applied here or what is relayed.
            targetUIDs.CopyTo(uids, 0);

            // The caster applies to every UID before sending, including ones that do not resolve
            // here; the receiver skips those instead.
            foreach (var uid in uids)
                SacredWeaponInfusion.ApplyTo(Resolve(uid), presetID, lifespan);

            Send("RPC_ImbueMany", PhotonTargets.Others, uids, presetID, lifespan);
        }

        [PunRPC]
        private void RPC_ImbueMany(string[] targetUIDs, int presetID, float lifespan)
        {
            if (targetUIDs == null) return;

            int resolved = 0;
            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target == null) continue;
                resolved++;

                SacredWeaponInfusion.ApplyTo(target, presetID, lifespan);
            }

            Plugin.Log?.LogMessage($"[CoopVFX] received ImbueMany preset {presetID} for {targetUIDs.Length} uid(s), {resolved} resolved here.");
        }

        /// <summary>
        /// The shield counterpart of ImbueMany: apply the preset to these characters' shields, here and on the other client(s).
        /// </summary>
        public static void ImbueShieldMany(IList<string> targetUIDs, int presetID, float lifespan)
        {
            if (targetUIDs == null || targetUIDs.Count == 0 || presetID == 0) return;

            var uids = new string[targetUIDs.Count];
            targetUIDs.CopyTo(uids, 0);

            foreach (var uid in uids)
                SacredWeaponAbsorb.ApplyToShield(Resolve(uid), presetID, lifespan);

            Send("RPC_ImbueShieldMany", PhotonTargets.Others, uids, presetID, lifespan);
        }

        [PunRPC]
        private void RPC_ImbueShieldMany(string[] targetUIDs, int presetID, float lifespan)
        {
            if (targetUIDs == null) return;

            int resolved = 0;
            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target == null) continue;
                resolved++;

                SacredWeaponAbsorb.ApplyToShield(target, presetID, lifespan);
            }

            Plugin.Log?.LogMessage($"[CoopVFX] received ImbueShieldMany preset {presetID} for {targetUIDs.Length} uid(s), {resolved} resolved here.");
        }

        // ------------------------------------------------------------------------------------
        // Bundled audio that belongs to a spell
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Play a bundled clip on <paramref name="target"/> locally and on the other client(s).
        /// </summary>
        /// <param name="prefabName">
        /// The bundled prefab that carries the clip, when it differs from the clip's own name. See ClericAudio.
        /// </param>
        public static void PlayBundleAudioOn(string bundleName, Character target, float volumeScale = 1f, string prefabName = null)
        {
            EffectSourceTrace.Note("Bundle", bundleName, target);
            // The trace is noted before the guard, so even an ignored call with no target or an
            // empty name is recorded.
            if (target == null || string.IsNullOrEmpty(bundleName)) return;

            ClericAudio.Play(bundleName, target, volumeScale, prefabName);
            Send(
                "RPC_BundleAudio", PhotonTargets.Others,
                bundleName, target.UID.ToString(), volumeScale, prefabName ?? "");
        }

        [PunRPC]
        private void RPC_BundleAudio(string bundleName, string targetUID, float volumeScale, string prefabName)
        {
            var target = Resolve(targetUID);
            if (target == null) return;
            ClericAudio.Play(bundleName, target, volumeScale, string.IsNullOrEmpty(prefabName) ? null : prefabName);
        }

        /// <summary>As PlayBundleAudioOn, at a WORLD POSITION instead of on a character - for the spawned ground spells.</summary>
        public static void PlayBundleAudioAt(string bundleName, Vector3 worldPos, float volumeScale = 1f, string prefabName = null)
        {
            if (string.IsNullOrEmpty(bundleName)) return;

            EffectSourceTrace.Note("Bundle", bundleName, worldPos);
            ClericAudio.PlayAt(bundleName, worldPos, volumeScale, prefabName);
            Send(
                "RPC_BundleAudioAt", PhotonTargets.Others,
                bundleName, worldPos.x, worldPos.y, worldPos.z, volumeScale, prefabName ?? "");
        }

        [PunRPC]
        private void RPC_BundleAudioAt(string bundleName, float x, float y, float z, float volumeScale, string prefabName)
        {
            ClericAudio.PlayAt(bundleName, new Vector3(x, y, z), volumeScale, string.IsNullOrEmpty(prefabName) ? null : prefabName);
        }

        // ------------------------------------------------------------------------------------
        // Cleansing a status
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Remove a status, named by its identifier, from these characters - here and on the other client(s).
        /// </summary>
        public static void CleanseStatusFromMany(IList<string> targetUIDs, string statusIdentifier)
        {
            if (targetUIDs == null || targetUIDs.Count == 0 || string.IsNullOrEmpty(statusIdentifier)) return;

            var uids = new string[targetUIDs.Count];
            targetUIDs.CopyTo(uids, 0);

            // The local cleanse runs before the send, so this client's state changes even when
            // nobody else is in the room.
            ApplyCleanse(uids, statusIdentifier);
            Send("RPC_CleanseStatusFromMany", PhotonTargets.Others, uids, statusIdentifier);
        }

        [PunRPC]
        private void RPC_CleanseStatusFromMany(string[] targetUIDs, string statusIdentifier)
        {
            ApplyCleanse(targetUIDs, statusIdentifier);
        }

        /// <summary>
        /// Removes the status by identifier (StatusEffectMngr.RemoveStatusWithIdentifierName) from every character that
        /// resolves here.
        /// </summary>
        private static void ApplyCleanse(string[] targetUIDs, string statusIdentifier)
        {
            if (targetUIDs == null) return;

            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target == null || target.StatusEffectMngr == null) continue;

                try
                {
                    target.StatusEffectMngr.RemoveStatusWithIdentifierName(statusIdentifier);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage($"[CoopVFX] Could not remove '{statusIdentifier}' from {target.Name}: {ex.Message}");
                }
            }
        }

        // ------------------------------------------------------------------------------------
        // Status build-up
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Add build-up of a named status to these characters, here and on the other client(s). dealer may be null.
        /// </summary>
        public static void BuildUpMany(IList<string> targetUIDs, string statusIdentifier, float amount, Character dealer)
        {
            if (targetUIDs == null || targetUIDs.Count == 0 || string.IsNullOrEmpty(statusIdentifier)) return;
            // Zero or negative build-up is dropped before anything is applied or sent.
            if (amount <= 0f) return;

            var uids = new string[targetUIDs.Count];
            targetUIDs.CopyTo(uids, 0);

            // Without a dealer, an empty UID is sent, and the receiver then resolves it to no
            // dealer.
            string dealerUID = dealer != null ? dealer.UID.ToString() : "";
            ApplyBuildUp(uids, statusIdentifier, amount, dealerUID);
            Send("RPC_BuildUpMany", PhotonTargets.Others, uids, statusIdentifier, amount, dealerUID);
        }

        [PunRPC]
        private void RPC_BuildUpMany(string[] targetUIDs, string statusIdentifier, float amount, string dealerUID)
        {
            ApplyBuildUp(targetUIDs, statusIdentifier, amount, dealerUID);
        }

        private static void ApplyBuildUp(string[] targetUIDs, string statusIdentifier, float amount, string dealerUID)
        {
            if (targetUIDs == null) return;

            // The dealer is resolved on each client, so on a client where it has not appeared the
            // build-up is added with no dealer.
            var dealer = Resolve(dealerUID);

            int resolved = 0;
            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target == null || target.StatusEffectMngr == null) continue;

                try
                {
                    target.StatusEffectMngr.AddStatusEffectBuildUp(statusIdentifier, amount, dealer);
                    // The count rises only after the call returns, so a character whose build-up
                    // threw is not counted.
                    resolved++;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage($"[CoopVFX] Could not build up '{statusIdentifier}' on {target.Name}: {ex.Message}");
                }
            }

            if (resolved > 0)
                Plugin.Log?.LogMessage($"[CoopVFX] build-up '{statusIdentifier}' x{amount} offered to {resolved} character(s) here.");
        }

        // ------------------------------------------------------------------------------------
        // Boss dialogue relay
        // ------------------------------------------------------------------------------------

        /// <summary>Tell the other client(s) a scripted dialogue beat is starting.</summary>
        public static void DialogueBegin()
        {
            Send("RPC_DialogueBegin", PhotonTargets.Others);
        }

        /// <summary>Show one line on the other client(s) under <paramref name="speaker"/>'s name.</summary>
        public static void DialogueLine(string speaker, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Send("RPC_DialogueLine", PhotonTargets.Others, speaker ?? "", text);
        }

        /// <summary>
        /// Play a voice clip on the other client(s), passed by bundle NAME; each client loads its own copy. A negative
        /// volume plays at the default volume.
        /// </summary>
        public static void DialogueVoice(string bundleName, float volume)
        {
            if (string.IsNullOrEmpty(bundleName)) return;
            Send("RPC_DialogueVoice", PhotonTargets.Others, bundleName, volume);
        }

        /// <summary>Tell the other client(s) to hide their dialogue box.</summary>
        public static void DialogueEnd()
        {
            Send("RPC_DialogueEnd", PhotonTargets.Others);
        }

        [PunRPC]
        private void RPC_DialogueBegin()
        {
            CoopDialogueListener.Begin();
        }

        [PunRPC]
        private void RPC_DialogueLine(string speaker, string text)
        {
            CoopDialogueListener.Show(speaker, text);
        }

        [PunRPC]
        private void RPC_DialogueVoice(string bundleName, float volume)
        {
            try
            {
                var clip = DialogueAudio.Load(bundleName);
                if (clip == null) return;
                // A negative volume falls through to the default-volume overload, so -1 can stand
                // for "use the default".
                if (volume >= 0f) DialogueAudio.PlayLocal(clip, volume);
                else DialogueAudio.PlayLocal(clip);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[CoopDialogue] '{bundleName}' would not play here: {ex.Message}");
            }
        }

        [PunRPC]
        private void RPC_DialogueEnd()
        {
            CoopDialogueListener.Hide();
        }

        // ------------------------------------------------------------------------------------
        // Boss music - hold / release
        // ------------------------------------------------------------------------------------

        /// <summary>Relay a boss cue track, by name, to every other client's ConfluxBossMusic.</summary>
        public static void HoldMusic(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            Send("RPC_HoldMusic", PhotonTargets.Others, trackName);
        }

        /// <summary>Relay "fight over" to every other client's ConfluxBossMusic.</summary>
        public static void ReleaseMusic()
        {
            Send("RPC_ReleaseMusic", PhotonTargets.Others);
        }

        [PunRPC]
        private void RPC_HoldMusic(string trackName)
        {
            ConfluxBossMusic.HoldFollower(trackName);
        }

        [PunRPC]
        private void RPC_ReleaseMusic()
        {
            ConfluxBossMusic.End();
        }

        /// <summary>
        /// Hide or show a character here and on the other client(s) with a small flag-only RPC.
        /// </summary>
        public static void SetVisible(Character target, bool visible, bool keepSweeping = false)
        {
            if (target == null) return;

            // Visibility is set here and on every other client, each with the same keepSweeping
            // flag.
            CharacterVisibility.Set(target, visible, keepSweeping);

            Send("RPC_SetVisible", PhotonTargets.Others, target.UID.ToString(), visible, keepSweeping);
        }

        [PunRPC]
        private void RPC_SetVisible(string targetUID, bool visible, bool keepSweeping)
        {
            var target = Resolve(targetUID);
            if (target == null) return;

            CharacterVisibility.Set(target, visible, keepSweeping);
        }

        // ------------------------------------------------------------------------------------
        // Effects played on characters
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Play a VFX at <paramref name="target"/>'s position (raised by <paramref name="height"/>), here and on the other
        /// client(s).
        /// </summary>
        public static void PlayOn(
            string vfxName,
            Character target,
            Nullable<Color> tint = null,
            float lifetime = 6f,
            float height = 0f,
            bool forceEmission = false)
        {
            EffectSourceTrace.Note("PlayOn", vfxName, target);
            if (string.IsNullOrEmpty(vfxName) || target == null) return;

            PlayOnLocal(vfxName, target, tint, lifetime, height, forceEmission);
            Send(
                "RPC_PlayOn", PhotonTargets.Others,
                vfxName, target.UID.ToString(), tint.HasValue,
                SafeRed(tint), SafeGreen(tint), SafeBlue(tint), SafeAlpha(tint),
                lifetime, height, forceEmission);
        }

        /// <summary>As PlayOn, for several characters in one RPC.</summary>
        public static void PlayOnMany(
            string vfxName,
            IList<Character> targets,
            Nullable<Color> tint = null,
            float lifetime = 6f,
            float height = 0f,
            bool forceEmission = false)
        {
            if (string.IsNullOrEmpty(vfxName) || targets == null || targets.Count == 0) return;

            var uids = new List<string>(targets.Count);
            foreach (var target in targets)
            {
                if (target == null) continue;
                // Each target plays locally as soon as it is reached, while the relay is one RPC
                // with every UID that was not null.
                PlayOnLocal(vfxName, target, tint, lifetime, height, forceEmission);
                uids.Add(target.UID.ToString());
            }

            if (uids.Count == 0) return;

            // This logs whether the relay will actually be sent, which helps when the effect shows
            // only on the casting screen.
            Plugin.Log?.LogMessage($"[CoopVFX] PlayOnMany '{vfxName}' on {uids.Count} target(s), relayed={CanSend}.");
            Send(
                "RPC_PlayOnMany", PhotonTargets.Others,
                vfxName, uids.ToArray(), tint.HasValue,
                SafeRed(tint), SafeGreen(tint), SafeBlue(tint), SafeAlpha(tint),
                lifetime, height, forceEmission);
        }

        /// <summary>As PlayOn, raised to the character's centre.</summary>
        public static void PlayOnCenter(string vfxName, Character target, Nullable<Color> tint = null, float lifetime = 6f)
        {
            EffectSourceTrace.Note("PlayOnCenter", vfxName, target);
            if (target == null) return;

            // The height is the gap between the centre and the feet, taken on this client, so the
            // receiver raises the effect by the same amount. For example, feet at y 10.0 and
            // centre at 10.9 give a height of 0.9.
            PlayOn(vfxName, target, tint, lifetime, target.CenterPosition.y - target.transform.position.y, false);
        }

        [PunRPC]
        private void RPC_PlayOn(
            string vfxName,
            string targetUID, bool hasTint,
            float r, float g, float b, float a,
            float lifetime, float height, bool forceEmission)
        {
            var target = Resolve(targetUID);
            if (target == null) return;

            PlayOnLocal(vfxName, target, Rebuild(hasTint, r, g, b, a), lifetime, height, forceEmission);
        }

        /// <summary>
        /// This is the receiving half of PlayOnMany: one RPC carries every UID, and any UID that
        /// does not resolve on this client is skipped.
        /// </summary>
        [PunRPC]
        private void RPC_PlayOnMany(
            string vfxName,
            string[] targetUIDs, bool hasTint,
            float r, float g, float b, float a,
            float lifetime, float height, bool forceEmission)
        {
            if (targetUIDs == null) return;

            int resolved = 0;
            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target == null) continue;
                resolved++;

                PlayOnLocal(vfxName, target, Rebuild(hasTint, r, g, b, a), lifetime, height, forceEmission);
            }

            Plugin.Log?.LogMessage($"[CoopVFX] received PlayOnMany '{vfxName}' for {targetUIDs.Length} uid(s), {resolved} resolved here.");
        }

        private static void PlayOnLocal(string vfxName, Character target, Nullable<Color> tint, float lifetime, float height, bool forceEmission = false)
        {
            if (target == null) return;

            // Height is added to the feet position at the moment of playing, so it is an offset
            // above the character, not a world height.
            var position = target.transform.position;
            position.y += height;
            VFXPlayer.Play(vfxName, position, target, lifetime, tint, null, null, false, false, forceEmission, 1f);
        }

        // ------------------------------------------------------------------------------------
        // Statuses and healing - applied by the client that owns each character
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Give a status to these characters. Each client only applies it to the characters that are local to it, so it is
        /// applied here and relayed to the other client(s).
        /// </summary>
        public static void ApplyStatusToMany(IList<Character> targets, string statusIdentifier)
        {
            if (string.IsNullOrEmpty(statusIdentifier) || targets == null || targets.Count == 0) return;

            var uids = new List<string>(targets.Count);
            foreach (var target in targets)
            {
                if (target == null) continue;
                ApplyStatusLocal(target, statusIdentifier);
                uids.Add(target.UID.ToString());
            }

            // CanSend is checked here before the uids check, so a single-player cast logs why
            // nothing was relayed even when no target was valid.
            if (!CanSend)
            {
                Plugin.Log?.LogMessage($"[CoopVFX] '{statusIdentifier}' applied to {uids.Count} local target(s), NOT relayed - CanSend is false (instance={_instance != null}, room={PhotonNetwork.room != null}, players={(PhotonNetwork.playerList != null ? PhotonNetwork.playerList.Length : 0)}).");
                return;
            }

            // Every target was null, so there is nothing for the other client to resolve.
            if (uids.Count == 0) return;

            Plugin.Log?.LogMessage($"[CoopVFX] relaying '{statusIdentifier}' to {uids.Count} target(s).");
            Send("RPC_ApplyStatusToMany", PhotonTargets.Others, uids.ToArray(), statusIdentifier);
        }

        [PunRPC]
        private void RPC_ApplyStatusToMany(string[] targetUIDs, string statusIdentifier)
        {
            if (targetUIDs == null) return;

            int resolved = 0;
            int local = 0;
            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target == null) continue;
                resolved++;
                // This count is only for the log line; ApplyStatusLocal applies its own local
                // check.
                if (target.IsPhotonPlayerLocal) local++;

                ApplyStatusLocal(target, statusIdentifier);
            }

            Plugin.Log?.LogMessage($"[CoopVFX] received '{statusIdentifier}' for {targetUIDs.Length} uid(s): {resolved} resolved here, {local} local and applied.");
        }

        private static void ApplyStatusLocal(Character target, string statusIdentifier)
        {
            // A dead character, or one without a status manager, is skipped before the ownership
            // check.
            if (target == null || !target.Alive || target.StatusEffectMngr == null) return;
            // Only the client that owns a character adds the status, so a relayed call adds it
            // once on that client rather than once per machine.
            if (!target.IsPhotonPlayerLocal) return;

            try
            {
                target.StatusEffectMngr.AddStatusEffect(statusIdentifier);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[CoopVFX] Could not give '{statusIdentifier}' to {target.Name}: {ex.Message}");
            }
        }

        /// <summary>Heal these characters by <paramref name="amount"/>, each on the client it is local to.</summary>
        public static void AffectHealthMany(IList<Character> targets, float amount)
        {
            // The amount must be positive, so this path only heals and never damages.
            if (targets == null || targets.Count == 0 || amount <= 0f) return;

            var uids = new List<string>(targets.Count);
            foreach (var target in targets)
            {
                if (target == null) continue;
                AffectHealthLocal(target, amount);
                uids.Add(target.UID.ToString());
            }

            if (uids.Count == 0) return;

            Send("RPC_AffectHealthMany", PhotonTargets.Others, uids.ToArray(), amount);
        }

        [PunRPC]
        private void RPC_AffectHealthMany(string[] targetUIDs, float amount)
        {
            if (targetUIDs == null) return;

            foreach (var uid in targetUIDs)
            {
                var target = Resolve(uid);
                if (target != null)
                    AffectHealthLocal(target, amount);
            }
        }

        private static void AffectHealthLocal(Character target, float amount)
        {
            if (target == null || !target.Alive || target.Stats == null) return;
            // Healing is applied only where the character is local, so the same heal arriving on
            // several clients changes health once.
            if (!target.IsPhotonPlayerLocal) return;

            try
            {
                target.Stats.AffectHealth(amount);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[CoopVFX] Could not heal {target.Name}: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------------------------
        // The one-shot burst at a point in the world
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Show a VFX bundle at a point in the world, on this client and, when there is one, on the partner's too.
        /// A world point is the only position both clients share.
        /// </summary>
        public static void PlayAt(
            string vfxName,
            Vector3 worldPos,
            Nullable<Color> tint = null,
            float lifetime = 6f,
            Nullable<Quaternion> rotation = null,
            float fade = 1f)
        {
            EffectSourceTrace.Note("PlayAt", vfxName, worldPos);
            if (string.IsNullOrEmpty(vfxName)) return;

            VFXPlayer.Play(vfxName, worldPos, null, lifetime, tint, rotation, null, false, false, false, fade);

            Send(
                "RPC_PlayAt", PhotonTargets.Others,
                vfxName, worldPos, tint.HasValue,
                tint.HasValue ? tint.Value.r : 0f,
                tint.HasValue ? tint.Value.g : 0f,
                tint.HasValue ? tint.Value.b : 0f,
                tint.HasValue ? tint.Value.a : 0f,
                lifetime, rotation.HasValue, rotation.HasValue ? rotation.Value : Quaternion.identity, fade);
        }

        [PunRPC]
        private void RPC_PlayAt(
            string vfxName,
            Vector3 worldPos, bool hasTint,
            float r, float g, float b, float a,
            float lifetime, bool hasRot, Quaternion rotation, float fade)
        {
            VFXPlayer.Play(vfxName, worldPos, null, lifetime,
                hasTint ? new Nullable<Color>(new Color(r, g, b, a)) : null,
                hasRot ? new Nullable<Quaternion>(rotation) : null,
                null, false, false, false, fade);
        }

        // ------------------------------------------------------------------------------------
        // The endless aura that follows a character
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Hang a VFX bundle on a character so it FOLLOWS that character on this client AND, when there is one, on the
        /// partner's screen too. The receiving client waits up to AttachTimeoutSeconds for the character to appear.
        /// </summary>
        public static void AttachEndlessTo(
            string vfxName,
            Character target,
            float scale = 1f,
            float height = 0f,
            Nullable<Color> tint = null,
            float lifetime = 0f,
            float fade = 1f)
        {
            if (string.IsNullOrEmpty(vfxName) || target == null) return;

            // The aura is attached on this client at once; only the receiving side waits for the
            // character.
            EndlessVFX.AttachTo(vfxName, target, scale, height, tint, lifetime, fade);

            Send(
                "RPC_AttachEndless", PhotonTargets.Others,
                vfxName, target.UID.ToString(), scale, height, tint.HasValue,
                tint.HasValue ? tint.Value.r : 0f,
                tint.HasValue ? tint.Value.g : 0f,
                tint.HasValue ? tint.Value.b : 0f,
                tint.HasValue ? tint.Value.a : 0f,
                lifetime, fade);
        }

        [PunRPC]
        private void RPC_AttachEndless(
            string vfxName,
            string targetUID, float scale, float height, bool hasTint,
            float r, float g, float b, float a,
            float lifetime, float fade)
        {
            // This runs on the relay object, which is DontDestroyOnLoad, so a wait in progress
            // carries on through a scene load.
            StartCoroutine(AttachWhenPresent(vfxName, targetUID, scale, height,
                hasTint ? new Nullable<Color>(new Color(r, g, b, a)) : null, lifetime, fade));
        }

        /// <summary>
        /// The target may not exist on this client yet when the RPC arrives, so this checks once
        /// per frame until the character resolves or AttachTimeoutSeconds of real time pass.
        /// </summary>
        private IEnumerator AttachWhenPresent(
            string vfxName, string targetUID, float scale, float height,
            Nullable<Color> tint, float lifetime, float fade)
        {
            // Real time is used rather than scaled game time, so a paused or slowed game still
            // ends the wait after 15 seconds.
            float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < AttachTimeoutSeconds)
            {
                var target = Resolve(targetUID);
                if (target != null)
                {
                    EndlessVFX.AttachTo(vfxName, target, scale, height, tint, lifetime, fade);
                    yield break;
                }
                yield return null;
            }

            Plugin.Log?.LogMessage($"[CoopVFX] Character '{targetUID}' never appeared here - '{vfxName}' aura not attached.");
        }

        // ------------------------------------------------------------------------------------
        // One-shot SOUND - by GlobalAudioManager.Sounds name
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Play a GlobalAudioManager.Sounds constant - by its enum NAME - at a world position on this client AND, when there
        /// is one, the partner's client too. Each client resolves the name against its own copy of the enum.
        /// </summary>
        public static void PlaySoundAt(string soundName, Vector3 worldPos)
        {
            EffectSourceTrace.Note("Sound", soundName, worldPos);

            if (string.IsNullOrEmpty(soundName)) return;

            PlaySoundLocal(soundName, worldPos);
            Send("RPC_PlaySoundAt", PhotonTargets.Others, soundName, worldPos);
        }

        [PunRPC]
        private void RPC_PlaySoundAt(string soundName, Vector3 worldPos)
        {
            PlaySoundLocal(soundName, worldPos);
        }

        private static void PlaySoundLocal(string soundName, Vector3 worldPos)
        {
            // Enum.TryParse matches the name case-sensitively here; a name this client's enum
            // lacks is logged and skipped rather than throwing.
            if (!Enum.TryParse<GlobalAudioManager.Sounds>(soundName, out var sound))
            {
                Plugin.Log?.LogMessage($"[CoopVFX] '{soundName}' is not a GlobalAudioManager.Sounds name - nothing played.");
                return;
            }

            try
            {
                // The sound is played at a position through the game's audio manager; a throw from
                // it is logged so the RPC handler does not fail.
                Global.AudioManager.PlaySoundAtPosition(sound, worldPos, 0f, 1f, 1f, 1f, 1f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage($"[CoopVFX] Error playing sound '{soundName}': {ex.Message}");
            }
        }

        // ------------------------------------------------------------------------------------
        // Spirit Guardians - forwarded by the caster's UID, to Others only so the caster never runs it twice
        // ------------------------------------------------------------------------------------

        /// <summary>Relay SpiritGuardiansController.StartFor's own cast, by the caster's UID, to every other client.</summary>
        public static void BroadcastSpiritGuardians(Character caster)
        {
            if (caster == null) return;
            // Only the caster's UID goes out; each receiver runs StartFor itself, so the caster's
            // client never starts it twice.
            Send("RPC_SpiritGuardians", PhotonTargets.Others, caster.UID.ToString());
        }

        [PunRPC]
        private void RPC_SpiritGuardians(string casterUID)
        {
            var caster = Resolve(casterUID);
            if (caster == null) return;
            // The true argument marks this run as coming from a relayed cast.
            SpiritGuardiansController.StartFor(caster, true);
        }

        // ------------------------------------------------------------------------------------
        // Random ambushes
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Relay one ambush enemy's spawn - its spot, body, UID, view IDs and placement - to the other client(s).
        /// A failed send is logged and the enemy stays on this client.
        /// </summary>
        public static void SpawnAmbushEnemy(int spotIndex, string body, string uid, int[] viewIDs, Vector3 position, Vector3 rotation)
        {
            // The CanSend check repeats Send's gate so the skipped relay can be logged with the
            // reason.
            if (!CanSend)
            {
                Plugin.Log?.LogMessage($"[Ambush] '{body}' not relayed - nobody else in the room (instance={_instance != null}, room={PhotonNetwork.room != null}, players={(PhotonNetwork.playerList != null ? PhotonNetwork.playerList.Length : 0)}).");
                return;
            }

            Plugin.Log?.LogMessage($"[Ambush] Relaying '{body}' to the other client(s): uid {uid}, view {AmbushNetwork.Describe(viewIDs)}.");

            try
            {
                // This calls photonView directly instead of Send so that its failure message is
                // specific to ambushes.
                _instance.photonView.RPC("RPC_SpawnAmbushEnemy", PhotonTargets.Others, spotIndex, body, uid, viewIDs, position, rotation);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[Ambush] COULD NOT RELAY '{body}' - it will stand on this screen and nowhere else. The rest of the ambush is still being placed. {ex}");
            }
        }

        /// <summary>
        /// Relay one enemy's spawn to a single player only (used to replay an ambush to a player who joined later).
        /// </summary>
        public static void SpawnAmbushEnemyTo(PhotonPlayer player, int spotIndex, string body, string uid, int[] viewIDs, Vector3 position, Vector3 rotation)
        {
            if (_instance == null || player == null) return;

            try
            {
                // This sends to one PhotonPlayer and does not check CanSend, so it can replay to a
                // late joiner.
                _instance.photonView.RPC("RPC_SpawnAmbushEnemy", player, spotIndex, body, uid, viewIDs, position, rotation);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[Ambush] Could not replay '{body}' to player {player.ID}: {ex}");
            }
        }

        [PunRPC]
        private void RPC_SpawnAmbushEnemy(int spotIndex, string body, string uid, int[] viewIDs, Vector3 position, Vector3 rotation)
        {
            // The spawn is handled in a coroutine so the receiver can take longer than the frame
            // the RPC arrived in.
            StartCoroutine(AmbushNetwork.ReceiveRoutine(spotIndex, body, uid, viewIDs, position, rotation));
        }

        /// <summary>Tell the partner's client to take its ambush back down - see AmbushNetwork.ReceiveDespawn.</summary>
        public static void DespawnAmbush()
        {
            Send("RPC_DespawnAmbush", PhotonTargets.Others);
        }

        [PunRPC]
        private void RPC_DespawnAmbush()
        {
            AmbushNetwork.ReceiveDespawn();
        }

        // ------------------------------------------------------------------------------------
        // The world lurkers
        // ------------------------------------------------------------------------------------

        /// <summary>Relay one lurker spawn to the other client(s).</summary>
        public static void SpawnLurker(string key, string body, string uid, int[] viewIDs, Vector3 position, Vector3 rotation)
        {
            if (!CanSend)
            {
                Plugin.Log?.LogMessage($"[Lurker] '{key}' not relayed - nobody else in the room.");
                return;
            }

            Plugin.Log?.LogMessage($"[Lurker] Relaying '{key}' to the other client(s): uid {uid}, view {AmbushNetwork.Describe(viewIDs)}.");

            try
            {
                _instance.photonView.RPC("RPC_SpawnLurker", PhotonTargets.Others, key, body, uid, viewIDs, position, rotation);
            }
            catch (Exception ex)
            {
                // A failed send leaves the lurker standing on this screen only.
                Plugin.Log?.LogError($"[Lurker] COULD NOT RELAY '{key}' - it will stand on this screen and nowhere else. {ex}");
            }
        }

        [PunRPC]
        private void RPC_SpawnLurker(string key, string body, string uid, int[] viewIDs, Vector3 position, Vector3 rotation)
        {
            StartCoroutine(LurkerEncounters.ReceiveRoutine(key, body, uid, viewIDs, position, rotation));
        }

        /// <summary>Tell the other client(s) to despawn their lurkers.</summary>
        public static void DespawnLurkers()
        {
            Send("RPC_DespawnLurkers", PhotonTargets.Others);
        }

        [PunRPC]
        private void RPC_DespawnLurkers()
        {
            LurkerEncounters.DespawnLocal();
        }

        // ------------------------------------------------------------------------------------
        // Boss combat barrier
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Tell the other client(s) to raise (<paramref name="up"/>=true) or withdraw their own
        /// local boss combat slab - see ConfluxBattle.SpawnCombatBarrierLocal/DestroyCombatBarrierLocal.
        /// </summary>
        public static void SetCombatBarrier(bool up)
        {
            Send("RPC_SetCombatBarrier", PhotonTargets.Others, up);
        }

        [PunRPC]
        private void RPC_SetCombatBarrier(bool up)
        {
            if (up) ConfluxBattle.SpawnCombatBarrierLocal();
            else ConfluxBattle.DestroyCombatBarrierLocal();
        }

        // ------------------------------------------------------------------------------------
        // A message for every client
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Show the same message on every other client and on this one.
        /// </summary>
        public static void Notify(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            Send("RPC_Notify", PhotonTargets.Others, message);
            // The local notice is shown after the send; Send contains its own failures, so the
            // local message always appears.
            CoopDialogueRelay.Notify(message);
        }

        [PunRPC]
        private void RPC_Notify(string message)
        {
            CoopDialogueRelay.Notify(message);
        }

        // ------------------------------------------------------------------------------------
        // Watcher's Eyes
        // ------------------------------------------------------------------------------------

        /// <summary>Show or close the watcher eyes for this character on every other client.</summary>
        public static void SetWatcherEyes(string uid, bool on)
        {
            if (string.IsNullOrEmpty(uid)) return;
            Send("RPC_SetWatcherEyes", PhotonTargets.Others, uid, on);
        }

        [PunRPC]
        private void RPC_SetWatcherEyes(string uid, bool on)
        {
            // Closing goes by UID alone, so it works even when the character no longer resolves on
            // this client.
            if (!on)
            {
                WatcherEyesTalisman.CloseFor(uid);
                return;
            }

            var character = Resolve(uid);
            if (character != null) WatcherEyesTalisman.SetLocal(character, true);
        }

        // ------------------------------------------------------------------------------------
        // Scene effect groups
        // ------------------------------------------------------------------------------------

        /// <summary>Tell the other client(s) to show a named scene effect group.</summary>
        public static void SceneFXShow(string group)
        {
            if (string.IsNullOrEmpty(group)) return;
            Send("RPC_SceneFXShow", PhotonTargets.Others, group);
        }

        [PunRPC]
        private void RPC_SceneFXShow(string group)
        {
            SceneFX.ShowLocal(group);
        }

        /// <summary>Tell the other client(s) to hide a named scene effect group over the given fade time.</summary>
        public static void SceneFXHide(string group, float fadeSeconds)
        {
            if (string.IsNullOrEmpty(group)) return;
            Send("RPC_SceneFXHide", PhotonTargets.Others, group, fadeSeconds);
        }

        [PunRPC]
        private void RPC_SceneFXHide(string group, float fadeSeconds)
        {
            SceneFX.HideLocal(group, fadeSeconds);
        }

        // ------------------------------------------------------------------------------------
        // Ambush roll call
        // ------------------------------------------------------------------------------------

        /// <summary>Send the rolled ambush bodies to the other client(s), which report what they carry.</summary>
        public static void AmbushRollCall(string[] bodies)
        {
            if (bodies == null) return;
            // The array is wrapped in its own object[] because a bare string[] would bind to the
            // params array itself and be sent as several string arguments instead of the one
            // string[] the RPC expects.
            Send("RPC_AmbushRollCall", PhotonTargets.Others, new object[] { bodies });
        }

        [PunRPC]
        private void RPC_AmbushRollCall(string[] bodies)
        {
            AmbushNetwork.ReportInventory(bodies, "this client");
        }

        // ------------------------------------------------------------------------------------
        // Resolution
        // ------------------------------------------------------------------------------------

        private static Character Resolve(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            var manager = CharacterManager.Instance;
            // GetCharacter is used only when a CharacterManager instance exists; otherwise the UID
            // resolves to no character.
            return manager != null ? manager.GetCharacter(uid) : null;
        }
    }
}
