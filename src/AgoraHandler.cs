using agora_gaming_rtc;
using UnityEngine;

/// <summary>
/// Agora on the desktop: DoStart starts Agora with the Agora ID, joins the channel and shows the
/// phone's stream on VideoSurface when the phone's user joins.
/// </summary>
public class AgoraHandler : MonoBehaviour
{
    public const string ChannelName = "RemoteHelp";

    public static AgoraHandler Instance { get; private set; }

    public VideoSurface VideoSurface;

    private void Awake()
    {
        Instance = this;
    }

    public void DoStart()
    {
        var rtcEngine = IRtcEngine.GetEngine(PhotonAgoraIdManagement.Instance.AgoraId);
        rtcEngine.EnableVideo();
        rtcEngine.OnUserJoined = (uid, elapsed) =>
        {
            VideoSurface.SetForUser(uid);
            VideoSurface.SetEnable(true);
        };
        rtcEngine.JoinChannel(ChannelName, null, 0);
    }
}
