// Stand-in for Agora's Unity SDK 3.x, a plain server: engines that joined the same channel with the same
// app ID learn of each other's user over the stand-ins' link; a pushed frame reaches the other player's
// VideoSurface for the sender, which prints the size and first pixel of the first frame of each size.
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
    public long timestamp;
}

public class IRtcEngine
{
    private static IRtcEngine engine;
    private readonly string appId;
    private readonly Link link = Link.Shared;
    private readonly HashSet<uint> users = new HashSet<uint>();
    private GameObject callbackObject;
    private string room;
    private uint uid;
    private int greeted;

    public OnJoinChannelSuccessHandler OnJoinChannelSuccess;
    public OnUserJoinedHandler OnUserJoined;

    private IRtcEngine(string appId) { this.appId = appId; }

    public static IRtcEngine GetEngine(string appId) => engine ??= new IRtcEngine(appId);

    public static void Destroy()
    {
        if (engine != null)
            UnityEngine.Object.Destroy(engine.callbackObject);
        engine = null;
    }

    public int EnableVideo() => 0;
    public int SetExternalVideoSource(bool enable, bool useTexture) => 0;

    public int JoinChannel(string channelName, string info, uint uid)
    {
        if (string.IsNullOrEmpty(appId))
        {
            Debug.LogError("Agora: invalid app ID, not joined");
            return -2;
        }
        room = appId + "/" + channelName;
        this.uid = uid != 0 ? uid : (uint)Random.Shared.Next(1, int.MaxValue);
        callbackObject = new GameObject("AgoraRtcEngine");
        callbackObject.AddComponent<AgoraCallbacks>().engine = this;
        return 0;
    }

    public int PushVideoFrame(ExternalVideoFrame frame)
    {
        if (room == null)
            return -7;
        link.Send("agora", "frame", room, (int)uid, frame.stride, frame.height, frame.buffer);
        return 0;
    }

    internal void Dispatch()
    {
        if (greeted == 0)
            OnJoinChannelSuccess?.Invoke(room.Substring(appId.Length + 1), uid, 0);
        if (greeted != link.Connections + 1)
        {
            greeted = link.Connections + 1;
            link.Send("agora", "join", room, (int)uid);
        }
        while (link.TryReceive("agora", out var m))
        {
            var user = (uint)(int)m[3];
            if ((string)m[2] != room)
                continue;
            if ((string)m[1] == "frame")
            {
                foreach (var surface in UnityEngine.Object.FindObjectsOfType<VideoSurface>())
                    surface.Show(user, (int)m[4], (int)m[5], (byte[])m[6]);
                continue;
            }
            if ((string)m[1] == "join")
                link.Send("agora", "here", room, (int)uid);
            if (users.Add(user))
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

    internal void Show(uint user, int width, int height, byte[] rgba)
    {
        if (!enable || user != uid || (width == shownWidth && height == shownHeight))
            return;
        shownWidth = width;
        shownHeight = height;
        Debug.Log($"VideoSurface: user {uid} shows {width}x{height}, first pixel ({rgba[0]}, {rgba[1]}, {rgba[2]}, {rgba[3]})");
    }
}
