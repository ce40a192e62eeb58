/*
 * Relays Revitalize's visuals to the other co-op clients over a Photon RPC. Setup creates one
 * persistent host object. Its Awake stores the instance and gives the object's PhotonView the
 * fixed ID, warning if another view already holds it. Both broadcast methods funnel into the same
 * RPC, which sends to others only. They send nothing until Setup has run and a room with more than
 * one player exists. Receivers look up each UID and play the effect at that character, raised by
 * the given height.
 */
using Photon;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Co-op relay for Revitalize's visuals. The origin client plays each beat itself and sends it
    /// to the others here; receivers play the same prefab on the same characters.
    /// </summary>
    public class RevitalizeNetwork : Photon.MonoBehaviour
    {
        /// <summary>Fixed view ID every client agrees on, between CoopVFX's and WeaponCharge's.</summary>
        public const int ViewID = 897;

        private static RevitalizeNetwork _instance;

        public static void Setup()
        {
            // A second call is a no-op once the instance exists, so only one view ever claims the
            // ID.
            if (_instance != null) return;
            GameObject host = new GameObject("ChampionsOfElatt_RevitalizeRPC");
            // Kept across scene loads so the relay and its view ID remain in place after the scene
            // changes.
            Object.DontDestroyOnLoad(host);
            host.AddComponent<RevitalizeNetwork>();
        }

        private void Awake()
        {
            _instance = this;
            // Checked before the ID is assigned so a clash shows up in the log; the ID is still
            // taken either way.
            PhotonView existing = PhotonView.Find(ViewID);
            if (existing != null)
                Plugin.Log?.LogMessage("[Revitalize] WARNING: Photon view ID " + ViewID + " is already taken by '" + existing.name + "' - co-op VFX may not arrive.");
            PhotonView pv = gameObject.GetComponent<PhotonView>();
            if (pv == null) pv = gameObject.AddComponent<PhotonView>();
            pv.viewID = ViewID;
        }

        private static bool CanSend
        {
            get
            {
                if (_instance == null || PhotonNetwork.room == null) return false;
                // With only the local player in the room there is nobody to receive, so the send
                // is skipped.
                return PhotonNetwork.playerList != null && PhotonNetwork.playerList.Length > 1;
            }
        }

        public static void BroadcastVFXOnCharacter(string vfxName, Character target, Color tint, float lifetime, float height)
        {
            if (!CanSend || target == null || string.IsNullOrEmpty(vfxName)) return;
            // The single target is wrapped in a one-element array so both broadcasts share one RPC
            // signature. The tint travels as four floats and is rebuilt into a Color on receipt.
            _instance.photonView.RPC("RPC_VFXOnCharacters", PhotonTargets.Others,
                vfxName, new[] { target.UID.ToString() }, tint.r, tint.g, tint.b, tint.a, lifetime, height);
        }

        public static void BroadcastVFXOnAllies(string vfxName, string[] uids, Color tint, float lifetime, float height)
        {
            if (!CanSend || uids == null || uids.Length == 0 || string.IsNullOrEmpty(vfxName)) return;
            _instance.photonView.RPC("RPC_VFXOnCharacters", PhotonTargets.Others,
                vfxName, uids, tint.r, tint.g, tint.b, tint.a, lifetime, height);
        }

        [PunRPC]
        private void RPC_VFXOnCharacters(string vfxName, string[] uids, float r, float g, float b, float a, float lifetime, float height)
        {
            if (uids == null || CharacterManager.Instance == null) return;
            foreach (string uid in uids)
            {
                Character target = CharacterManager.Instance.GetCharacter(uid);
                // A character not loaded on this client is skipped.
                if (target == null) continue;
                Vector3 pos = target.transform.position;
                // The height lifts the effect above the character's transform position, for
                // example 1.5 puts it 1.5 units higher.
                pos.y += height;
                Paladin.VFXPlayer.Play(vfxName, pos, target, lifetime, new Color(r, g, b, a));
            }
        }
    }
}
