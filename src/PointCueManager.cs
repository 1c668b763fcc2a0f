/*
 * Turns clicks inside clickArea, and in mode 2 the cursor position, into coordinates from 0 to 1
 * and sends them through photonCue. Mode 0 also shows a short-lived highlight at each click.
 */
using Demo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PointCueManager : MonoBehaviour, IPointerClickHandler
{
    public Camera mainCamera;
    public RectTransform clickArea;
    public GameObject HighlightPrefab;

    public PhotonCue photonCue;

    /// <summary>
    /// Mode 0 marks clicks with a highlight; mode 2 also sends the cursor once a second, tagged as
    /// mode 99.
    /// </summary>
    public int _pointerMode = 0;

    private float elapsed = 0.0f;

    void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed >= 1.0f && _pointerMode == 2)
        {
            // The timer grows in every mode, and keeping the remainder holds a one-second rhythm:
            // 1.25 becomes 0.25.
            elapsed %= 1.0f;
            Vector3 localpoint = ConvertUIToLocalSpace(Input.mousePosition);

            // InverseLerp maps the rect's edges to 0 and 1 and clamps points outside, so a point
            // past the right edge still sends X = 1.
            float normalisedX = Mathf.InverseLerp(clickArea.rect.xMin, clickArea.rect.xMax, localpoint.x);
            float normalisedY = Mathf.InverseLerp(clickArea.rect.yMin, clickArea.rect.yMax, localpoint.y);

            Debug.Log("X: " + normalisedX + ", Y: " + normalisedY);

            photonCue.SendCues(normalisedX, normalisedY, 99);
        }
    }
    public void OnPointerClick(PointerEventData eventData)
    {

        Vector2 localpoint = ConvertUIToLocalSpace(eventData.position);

        if (_pointerMode == 0)
        {
            // Placed at the clicked point as a child of clickArea and removed after 6 seconds.
            var obj = Instantiate(HighlightPrefab, clickArea.TransformPoint(localpoint), Quaternion.identity, clickArea);
            Destroy(obj, 6f);
        }

        float normalisedX = Mathf.InverseLerp(clickArea.rect.xMin, clickArea.rect.xMax, localpoint.x);
        float normalisedY = Mathf.InverseLerp(clickArea.rect.yMin, clickArea.rect.yMax, localpoint.y);

        Debug.Log("X: " + normalisedX + ", Y: " + normalisedY);

        photonCue.SendCues(normalisedX, normalisedY, _pointerMode);  
    }

    private Vector2 ConvertUIToLocalSpace(Vector2 uiPosition)
    {
        Vector2 localPoint = Vector2.zero;
        // Passing null as the camera fits a Screen Space - Overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(clickArea, uiPosition, null, out localPoint);
        return localPoint;
    }
}
