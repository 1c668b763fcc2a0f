// Stand-in for Photon PUN 2, a plain game server: the players meet on the stand-ins' link; callbacks, RPCs and
// events arrive in the frame loop; an empty app ID is refused and outside a room nothing is sent, as in PUN.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Standins;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { Others = 1 }

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute { }

public class PhotonView : MonoBehaviour
{
    public int ViewID;

    public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
        PhotonNetwork.Send(new object[] { "pun", "rpc", ViewID, methodName }.Concat(parameters).ToArray());
}

public class MonoBehaviourPun : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();
}

public class MonoBehaviourPunCallbacks : MonoBehaviourPun
{
    public virtual void OnEnable() => PhotonNetwork.targets.Add(this);
    public virtual void OnDisable() => PhotonNetwork.targets.Remove(this);
    public virtual void OnConnectedToMaster() { }
    public virtual void OnJoinedRoom() { }
}

public class PhotonHandler : MonoBehaviour
{
    void Update() => PhotonNetwork.Dispatch();
}

public static class PhotonNetwork
{
    internal static readonly List<MonoBehaviourPunCallbacks> targets = new List<MonoBehaviourPunCallbacks>();
    private static readonly Queue<Action> callbacks = new Queue<Action>();
    private static PhotonHandler handler;

    public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
    public static bool IsConnected { get; private set; }
    public static bool InRoom { get; private set; }

    public static bool ConnectUsingSettings(AppSettings appSettings)
    {
        if (string.IsNullOrEmpty(appSettings.AppIdRealtime))
        {
            Debug.LogError("PUN: can not connect, the AppId is empty");
            return false;
        }
        if (!handler)
            handler = new GameObject("PhotonMono").AddComponent<PhotonHandler>();
        callbacks.Enqueue(() =>
        {
            IsConnected = true;
            Debug.Log("PUN: connected to the master server, region " + appSettings.FixedRegion);
            targets.ToList().ForEach(t => t.OnConnectedToMaster());
        });
        return true;
    }

    public static bool JoinRandomOrCreateRoom()
    {
        if (IsConnected)
            callbacks.Enqueue(() =>
            {
                InRoom = true;
                Debug.Log("PUN: joined the room");
                targets.ToList().ForEach(t => t.OnJoinedRoom());
            });
        return IsConnected;
    }

    /// <summary>
    /// No OnDisconnected callback follows here, unlike PUN.
    /// </summary>
    public static void Disconnect()
    {
        IsConnected = InRoom = false;
        callbacks.Clear();
    }

    /// <summary>
    /// The receiver group, caching and send options are ignored; the event goes to the one peer on
    /// the link.
    /// </summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
        Send("pun", "event", (int)eventCode, eventContent);

    internal static bool Send(params object[] message)
    {
        if (!InRoom)
            Debug.LogError("PUN: not in a room, " + message[1] + " not sent");
        else
            Link.Shared.Send(message);
        return InRoom;
    }

    internal static void Dispatch()
    {
        while (callbacks.Count > 0)
            callbacks.Dequeue()();
        while (Link.Shared.TryReceive("pun", out var m))
        {
            if (!InRoom)
                continue;
            if ((string)m[1] == "event")
            {
                NetworkingClient.OnEvent(new EventData { Code = (byte)(int)m[2], CustomData = m[3] });
                continue;
            }
            // Only public methods are searched here, while PUN also calls non-public PunRPC
            // methods. With no match, First throws, where PUN logs an error.
            var rpc = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Select(c => (c, method: c.GetType().GetMethod((string)m[3])))
                .First(t => t.method?.IsDefined(typeof(PunRPC)) == true && t.c.GetComponent<PhotonView>()?.ViewID == (int)m[2]);
            rpc.method.Invoke(rpc.c, m[4..]);
        }
    }
}
