/*
 * Start ends the previous Photon and Agora sessions. It passes the port, a data folder, and
 * optional camera-image and mesh paths through environment variables, then reloads the scene and
 * begins the player loop. Join connects a Link on the port and waits until the scene is in the
 * room. Until steps frames until a condition holds or 10 s of real time pass, and Receive waits
 * through it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using agora_gaming_rtc;
using Photon.Pun;
using Standins;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Starts a role's scene as the player does, runs its frames, and plays the other player over the link.
static class Harness
{
    /// <summary>
    /// Chosen once, so every Start and Join in the process uses the same port.
    /// </summary>
    static readonly int Port = FreePort();

    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is released again when the socket is
    /// disposed.
    /// </summary>
    static int FreePort()
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint).Port;
    }

    public static string Folder() => Directory.CreateTempSubdirectory().FullName;

    public static RoleScene Start(bool desktop, string data = null, string camera = null, string meshes = null)
    {
        PhotonNetwork.Disconnect();
        IRtcEngine.Destroy();
        Environment.SetEnvironmentVariable("STANDIN_PORT", Port.ToString());
        Environment.SetEnvironmentVariable("PLAYER_DATA", data ?? Folder());
        Environment.SetEnvironmentVariable("AR_CAMERA_IMAGE", camera);
        Environment.SetEnvironmentVariable("AR_MESHES", meshes);
        SceneManager.LoadScene("Test");
        var scene = new RoleScene(desktop);
        PlayerLoop.Begin();
        return scene;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            PlayerLoop.Frame(0.05f);
    }

    public static void Until(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(2))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
            Frames(1);
        }
    }

    // Connects the other player, accepts the typed IDs and waits until the scene is in the Photon room.
    public static Link Join(RoleScene scene)
    {
        var before = Link.Shared.Connections;
        var peer = new Link(Port);
        // A rise in the shared count confirms the scene accepted this connection, not an earlier
        // one.
        Until(() => peer.Connected && Link.Shared.Connections > before);
        scene.Act("ids app agora");
        scene.Act("accept");
        Until(() => PhotonNetwork.InRoom);
        return peer;
    }

    public static object[] Receive(Link peer, string channel, string kind)
    {
        object[] m = null;
        // Messages of other kinds on the channel are consumed and dropped while waiting.
        Until(() => peer.TryReceive(channel, out m) && (string)m[1] == kind);
        return m;
    }
}
