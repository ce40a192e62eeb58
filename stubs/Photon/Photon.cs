// Stand-in for Photon (PUN) so the plug-in can run here: offline by default; a test room records what would be sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}

public enum PhotonTargets { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public class PhotonPlayer
{
    internal PhotonPlayer(int id, bool isLocal)
    {
        ID = id;
        IsLocal = isLocal;
    }

    public int ID { get; }
    public bool IsLocal { get; }

    public override string ToString() => "#" + ID + (IsLocal ? " (local)" : "");
}

public class Room
{
    internal Room(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

// One RPC that left this machine for another player (only recorded: there is no network here).
public sealed class SentRpc
{
    internal SentRpc(int viewID, string methodName, PhotonTargets? target, PhotonPlayer targetPlayer, object[] args)
    {
        ViewID = viewID;
        MethodName = methodName;
        Target = target;
        TargetPlayer = targetPlayer;
        Args = args;
    }

    public int ViewID { get; }
    public string MethodName { get; }
    public PhotonTargets? Target { get; }
    public PhotonPlayer TargetPlayer { get; }
    public object[] Args { get; }

    public override string ToString() => MethodName + " -> " + (Target?.ToString() ?? TargetPlayer?.ToString()) + " (" + Args.Length + " args)";
}

public static class PhotonNetwork
{
    internal const int MaxViewIds = 1000;
    /// <summary>
    /// The local player is always number 1 here, whether in a room or not. PUN gives the local
    /// player the actor number the server assigns when it joins a room.
    /// </summary>
    internal static readonly PhotonPlayer LocalPlayer = new PhotonPlayer(1, true);
    private static readonly List<PhotonPlayer> Players = new List<PhotonPlayer> { LocalPlayer };
    private static PhotonPlayer _master = LocalPlayer;
    private static int _lastSceneViewId;
    private static int _lastPlayerViewId;

    public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();

    public static Room room { get; private set; }
    public static bool inRoom => room != null;
    public static bool isMasterClient => _master.IsLocal;
    public static bool isNonMasterClientInRoom => inRoom && !isMasterClient;
    public static PhotonPlayer[] playerList => Players.ToArray();

    // Test-facing: joins a pretend room with the given number of remote players; the local player is master unless told otherwise.
    public static void JoinTestRoom(int remotePlayers = 1, bool localIsMaster = true)
    {
        LeaveTestRoom();
        SentRpcs.Clear();
        room = new Room("TestRoom");
        for (int i = 0; i < remotePlayers; i++)
        {
            Players.Add(new PhotonPlayer(LocalPlayer.ID + 1 + i, false));
        }
        _master = localIsMaster || remotePlayers == 0 ? LocalPlayer : Players[1];
    }

    // Test-facing: a remote player arrives in the current test room.
    public static PhotonPlayer AddTestPlayer()
    {
        var player = new PhotonPlayer(Players.Max(p => p.ID) + 1, false);
        Players.Add(player);
        return player;
    }

    public static void LeaveTestRoom()
    {
        room = null;
        Players.RemoveAll(p => !p.IsLocal);
        _master = LocalPlayer;
    }

    public static int AllocateViewID()
    {
        // This counter only ever grows, and nothing stops it passing 999 into the next player's
        // range. PUN reports that the player is out of view IDs in that case.
        return LocalPlayer.ID * MaxViewIds + ++_lastPlayerViewId;
    }

    public static int AllocateSceneViewID()
    {
        if (!isMasterClient)
        {
            Console.Out.WriteLine("[Error  :PUN] AllocateSceneViewID() can only be called by the master client.");
            return -1;
        }
        return ++_lastSceneViewId;
    }

    internal static void Dispatch(PhotonView view, string methodName, PhotonTargets? target, PhotonPlayer player, object[] args)
    {
        bool runHere;
        bool goesOut;
        if (player != null)
        {
            runHere = player.IsLocal;
            goesOut = !player.IsLocal;
        }
        else
        {
            switch (target.Value)
            {
                case PhotonTargets.Others:
                // Buffered targets act like their plain forms here, so nothing is kept for players
                // added later with AddTestPlayer. PUN stores buffered RPCs on the server and
                // delivers them to players who join afterwards.
                case PhotonTargets.OthersBuffered:
                    runHere = false;
                    goesOut = true;
                    break;
                case PhotonTargets.MasterClient:
                    runHere = _master.IsLocal;
                    goesOut = !_master.IsLocal;
                    break;
                // AllViaServer and AllBufferedViaServer run on this machine at once here. In PUN
                // these reach the sender only when the server sends them back.
                default:
                    runHere = true;
                    goesOut = true;
                    break;
            }
        }
        if (goesOut && inRoom && Players.Count > 1)
        {
            SentRpcs.Add(new SentRpc(view.viewID, methodName, target, player, args));
        }
        if (runHere)
        {
            view.ExecuteLocally(methodName, args);
        }
    }
}

public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

public class PhotonView : Photon.MonoBehaviour
{
    private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
    private int _viewID;

    public ViewSynchronization synchronization;
    public List<UnityEngine.Component> ObservedComponents = new List<UnityEngine.Component>();

    // A view ID carries its creator: ID / 1000 is the player number, 0 for a scene view owned by the master client.
    public bool isSceneView => viewID / PhotonNetwork.MaxViewIds == 0;
    public bool isMine => !PhotonNetwork.inRoom || (isSceneView ? PhotonNetwork.isMasterClient : viewID / PhotonNetwork.MaxViewIds == PhotonNetwork.LocalPlayer.ID);

    public int viewID
    {
        get => _viewID;
        set
        {
            if (_viewID != 0 && Views.TryGetValue(_viewID, out PhotonView old) && ReferenceEquals(old, this))
            {
                Views.Remove(_viewID);
            }
            _viewID = value;
            if (value != 0)
            {
                Views[value] = this;
            }
        }
    }

    public static PhotonView Find(int viewID)
    {
        if (Views.TryGetValue(viewID, out PhotonView view))
        {
            if (view != null)
            {
                return view;
            }
            Views.Remove(viewID);
        }
        return null;
    }

    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        PhotonNetwork.Dispatch(this, methodName, target, null, parameters ?? new object[0]);
    }

    public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
    {
        PhotonNetwork.Dispatch(this, methodName, null, targetPlayer, parameters ?? new object[0]);
    }

    internal void ExecuteLocally(string methodName, object[] args)
    {
        int found = 0;
        foreach (UnityEngine.MonoBehaviour behaviour in GetComponents<UnityEngine.MonoBehaviour>())
        {
            foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null || !Fits(method.GetParameters(), args))
                {
                    continue;
                }
                found++;
                try
                {
                    method.Invoke(behaviour, args);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Out.WriteLine("[Error  :PUN] Exception in RPC " + methodName + ": " + ex.InnerException);
                }
            }
        }
        if (found == 0)
        {
            Console.Out.WriteLine("[Error  :PUN] PhotonView with ID " + viewID + " has no [PunRPC] method \"" + methodName + "\" taking " + args.Length + " argument(s).");
        }
    }

    private static bool Fits(ParameterInfo[] parameters, object[] args)
    {
        if (parameters.Length != args.Length)
        {
            return false;
        }
        for (int i = 0; i < args.Length; i++)
        {
            Type type = parameters[i].ParameterType;
            if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i]))
            {
                return false;
            }
        }
        return true;
    }
}
