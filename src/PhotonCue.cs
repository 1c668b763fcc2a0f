using Photon.Pun;
using UnityEngine;

namespace Demo
{
    /// <summary>
    /// Sends pointer cues to the other player by RPC. On the phone each cue shows as a marker at its
    /// viewport point, Distance in front of the AR camera, that its NewPointerScript orients; the cursor
    /// updates of mode 99 move one marker.
    /// </summary>
    public class PhotonCue : MonoBehaviourPun
    {
        public Camera ArCamera;
        public GameObject MarkerPrefab;
        public float Distance = 1f;

        private GameObject cursor;

        public void SendCues(float x, float y, int mode)
        {
            photonView.RPC("RpcShowCue", RpcTarget.Others, x, y, mode);
        }

        [PunRPC]
        public void RpcShowCue(float x, float y, int mode)
        {
            var position = ArCamera.ViewportToWorldPoint(new Vector3(x, y, Distance));
            if (mode == 99 && cursor != null)
            {
                cursor.transform.position = position;
                return;
            }

            var marker = Instantiate(MarkerPrefab, position, Quaternion.identity);
            if (mode == 99)
                cursor = marker;
        }
    }
}
