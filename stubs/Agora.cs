// Stand-in for Agora's Unity SDK 3.x, a plain server: engines in one channel learn of each other's user over
// the stand-ins' link; a pushed frame reaches the other's VideoSurface, which prints each new size it shows.
using System;
using System.Collections.Generic;
using Standins;
using UnityEngine;

namespace agora_gaming_rtc;

public delegate void OnJoinChannelSuccessHandler(string channelName, uint uid, int elapsed);
public delegate void OnUserJoinedHandler(uint uid, int elapsed);

public struct ExternalVideoFrame
{
    public enum VIDEO_BUFFER_TYPE { VIDEO_BUFFER_RAW_DATA = 1 }
    public enum VIDEO_PIXEL_FORMAT { VIDEO_PIXEL_RGBA = 4 }

    public VIDEO_BUFFER_TYPE type;
    public VIDEO_PIXEL_FORMAT format;
    public byte[] buffer;
    public int stride;
    public int height;
}

public class IRtcEngine
{
    private static IRtcEngine engine;
    private readonly HashSet<uint> users = new HashSet<uint>();
    private string room;
    private uint uid;
    private int greeted;

    public OnJoinChannelSuccessHandler OnJoinChannelSuccess;
    public OnUserJoinedHandler OnUserJoined;

    /// <summary>
    /// The app ID is never used here, where the SDK creates the engine with it on the first call.
    /// </summary>
    public static IRtcEngine GetEngine(string appId) => engine ??= new IRtcEngine();

    public static void Destroy() => engine = null;

    /// <summary>
    /// Both return 0 and change nothing, while the SDK turns video and the external source on.
    /// </summary>
    public int EnableVideo() => 0;
    public int SetExternalVideoSource(bool enable, bool useTexture) => 0;

    public int JoinChannel(string channelName, string info, uint uid)
    {
        room = channelName;
        this.uid = uid != 0 ? uid : (uint)Random.Shared.Next(1, int.MaxValue);
        new GameObject("AgoraRtcEngine").AddComponent<AgoraCallbacks>().engine = this;
        return 0;
    }

    public int PushVideoFrame(ExternalVideoFrame frame)
    {
        Link.Shared.Send("agora", "frame", room, (int)uid, frame.stride, frame.height, frame.buffer);
        return 0;
    }

    internal void Dispatch()
    {
        var link = Link.Shared;
        if (greeted == 0)
            OnJoinChannelSuccess?.Invoke(room, uid, 0);
        // Each peer that the link meets is told of this user.
        if (greeted != link.Connections + 1)
            link.Send("agora", "join", room, (int)uid);
        greeted = link.Connections + 1;
        while (link.TryReceive("agora", out var m))
        {
            var user = (uint)(int)m[3];
            if ((string)m[2] != room)
                continue;
            if ((string)m[1] == "frame")
                Array.ForEach(UnityEngine.Object.FindObjectsOfType<VideoSurface>(), s => s.Show(user, (int)m[4], (int)m[5], (byte[])m[6]));
            else if ((string)m[1] == "join")
                link.Send("agora", "here", room, (int)uid);
            if ((string)m[1] != "frame" && users.Add(user))
                OnUserJoined?.Invoke(user, 0);
        }
    }
}

internal class AgoraCallbacks : MonoBehaviour
{
    internal IRtcEngine engine;
    void Update() => engine.Dispatch();
}

public class VideoSurface : MonoBehaviour
{
    private uint uid;
    private bool enable;
    private int shownWidth, shownHeight;

    public void SetForUser(uint uid) => this.uid = uid;
    public void SetEnable(bool enable) => this.enable = enable;

    /// <summary>
    /// No texture is drawn here, unlike the SDK, which renders the user's stream onto the object.
    /// </summary>
    internal void Show(uint user, int width, int height, byte[] rgba)
    {
        if (!enable || user != uid || (width == shownWidth && height == shownHeight))
            return;
        (shownWidth, shownHeight) = (width, height);
        Debug.Log($"VideoSurface: user {uid} shows {width}x{height}, first pixel ({rgba[0]}, {rgba[1]}, {rgba[2]}, {rgba[3]})");
    }
}
