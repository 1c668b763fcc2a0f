using agora_gaming_rtc;
using UnityEngine;

/// <summary>
/// Agora's custom video source on the phone: once the settings are accepted it starts Agora with the
/// Agora ID and joins the channel, and it is Ready once joined; each texture it is sent goes out as an
/// external RGBA frame.
/// </summary>
public class CustomAgoraVideo : MonoBehaviour
{
    public bool Ready;

    private IRtcEngine rtcEngine;

    void Update()
    {
        if (rtcEngine != null || !PhotonAgoraIdManagement.Instance.IsInitialized)
            return;

        rtcEngine = IRtcEngine.GetEngine(PhotonAgoraIdManagement.Instance.AgoraId);
        rtcEngine.SetExternalVideoSource(true, false);
        rtcEngine.EnableVideo();
        rtcEngine.OnJoinChannelSuccess = (channelName, uid, elapsed) => Ready = true;
        rtcEngine.JoinChannel(AgoraHandler.ChannelName, null, 0);
    }

    public void SendVideoFrame(Texture2D texture)
    {
        var frame = new ExternalVideoFrame
        {
            type = ExternalVideoFrame.VIDEO_BUFFER_TYPE.VIDEO_BUFFER_RAW_DATA,
            format = ExternalVideoFrame.VIDEO_PIXEL_FORMAT.VIDEO_PIXEL_RGBA,
            buffer = texture.GetRawTextureData(),
            stride = texture.width,
            height = texture.height
        };
        rtcEngine.PushVideoFrame(frame);
        // CustomVideoRender's UseFrame clears Ready and waits for it to be set again.
        Ready = true;
    }
}
