/*
 * Turns this object each frame to face the way the camera named "Black Camera" faces, sharing its
 * up direction.
 */
using UnityEngine;

public class NewPointerScript : MonoBehaviour
{
    public GameObject mainCamera;
    void Start()
    {
        mainCamera = GameObject.Find("Black Camera");
    }

    void Update()
    {
        transform.LookAt(transform.position + mainCamera.transform.rotation * Vector3.forward, mainCamera.transform.rotation * Vector3.up);
    }
}
