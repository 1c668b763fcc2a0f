/*
 * Captures AR camera frames, keys them against a second render through a chroma material, and
 * streams the result through the agora component. Update starts TryGetFrame only while done is
 * true and agora.Ready is set. The coroutine clears done until it finishes, so one capture runs at
 * a time, about once per frame. A second path runs through UseFrame, which binds the AR frame
 * textures to frameMaterial, matches the render camera's projection and enables the camera.
 * OnPostRender then reads that camera's output, sends it and disables the camera again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using Graphics = UnityEngine.Graphics;

public class CustomVideoRender : MonoBehaviour
{
    [SerializeField]
    private ARCameraManager camManager;

    [SerializeField]
    private CustomAgoraVideo agora;

    [SerializeField]
    private Camera renderCamera;

    [SerializeField]
    private Renderer testTarget;

    private Material frameMaterial;

    private RenderTexture renderTexture;
    private Texture2D bufferTexture;

    private GameObject plane;

    /// <summary>
    /// Cached shader property ID, so the name isn't looked up for every frame.
    /// </summary>
    private int k_DisplayTransformId = Shader.PropertyToID("_UnityDisplayTransform");

    private Texture2D cameraTexture;

    [Header("Chroma Key")]
    public Material ChromaMaterial;
    public RenderTexture CameraRenderTex;
    public RenderTexture Target;

    /// <summary>
    /// True while no capture coroutine is running; Update checks it so TryGetFrame never overlaps
    /// itself.
    /// </summary>
    private bool done = true;

    private bool adjustedPlane;
    /// <summary>
    /// Distance in world units at which AdjustPlane places the plane in front of the render camera.
    /// </summary>
    private float distanceFromCamera = 5f;

    private void Start()
    {

    }

    void Update()
    {

        if (done && agora.Ready)
        {
            StartCoroutine(TryGetFrame());
            
        }
    }

    IEnumerator TryGetFrame()
    {
        // Cleared before the yield, because Update runs again before this resumes and would
        // otherwise start a second capture.
        done = false;

        // Waits until rendering of the current frame has finished before acquiring the image.
        yield return new WaitForEndOfFrame();

        if (camManager.subsystem.TryAcquireLatestCpuImage(out XRCpuImage cpuImage))
        {
            // The using block disposes the XRCpuImage and releases its native image, even if
            // conversion throws.
            using (cpuImage)
            {
                ConvertCpuImageToTexture2D(cpuImage);
            }
        }
        else
        {
            Debug.Log("Failed to acquire latest CPU image");
        }
        done = true;
    }
    /// <summary>
    /// Converts the image to RGBA32, mirrored horizontally, composites it with CameraRenderTex
    /// through ChromaMaterial into Target, reads Target back into cameraTexture and sends that.
    /// RGBA32 takes four bytes per pixel, so a 1920×1440 image needs 11,059,200 bytes.
    /// </summary>
    void ConvertCpuImageToTexture2D(XRCpuImage cpuImage)
    {
        // Declare the conversion format parameters
        XRCpuImage.ConversionParams conversionParams = new XRCpuImage.ConversionParams
        {
            inputRect = new RectInt(0, 0, cpuImage.width, cpuImage.height),
            outputDimensions = new Vector2Int(cpuImage.width, cpuImage.height),
            outputFormat = TextureFormat.RGBA32, // Set the desired output format
            transformation = XRCpuImage.Transformation.MirrorX
        };

        // Determine the required size of the buffer
        int size = cpuImage.GetConvertedDataSize(conversionParams);

        // Ensure the cameraTexture is the correct size and format
        if (cameraTexture == null || cameraTexture.width != cpuImage.width || cameraTexture.height != cpuImage.height)
        {
            // Recreated only when the image size changes; otherwise the same texture is reloaded
            // each frame.
            cameraTexture = new Texture2D(cpuImage.width, cpuImage.height, TextureFormat.RGBA32, false);
        }

        // Allocate a native array to hold the converted camera image
        var buffer = new NativeArray<byte>(size, Allocator.Temp);

        // Convert the CPU image to the desired format
        cpuImage.Convert(conversionParams, buffer);

        // Load the raw texture data into the Texture2D
        cameraTexture.LoadRawTextureData(buffer);
        cameraTexture.Apply();

        // Dispose the buffer
        buffer.Dispose();
        // The camera image is bound as _MainTex and CameraRenderTex as _OverlayTex before
        // ChromaMaterial is rendered into Target.
        ChromaMaterial.SetTexture("_MainTex", cameraTexture);
        ChromaMaterial.SetTexture("_OverlayTex", CameraRenderTex);
        Graphics.Blit(null, Target, ChromaMaterial);


        // ReadPixels copies from the active RenderTexture, so Target is made active for the read
        // and the default target is restored afterwards.
        RenderTexture.active = Target;
        cameraTexture.ReadPixels(new Rect(0, 0, Target.width, Target.height), 0, 0);
        cameraTexture.Apply();
        RenderTexture.active = null;

        // The texture sent here holds the keyed composite, not the raw camera image.
        agora.SendVideoFrame(cameraTexture);       
    }
    /// <summary>
    /// Returns early when the frame has no textures or agora isn't ready. Otherwise it creates the
    /// render targets on first use and binds each frame texture, the display matrix and the
    /// keywords to frameMaterial. It then matches renderCamera to the AR projection and enables it,
    /// so OnPostRender sends one frame. Clearing agora.Ready also pauses Update's capture until
    /// something sets it again.
    /// </summary>
    void UseFrame(ARCameraFrameEventArgs eventArgs)
    {
        int count = eventArgs.textures.Count;
        if (count <= 0)
        {
            Debug.LogWarning("No texture received");
            return;
        }

        if (!agora.Ready)
            return;

        // Sized from the first texture of the first frame and kept at that size afterwards.
        if (bufferTexture == null)
            bufferTexture = new Texture2D(eventArgs.textures[0].width, eventArgs.textures[0].height, TextureFormat.RGBA32, false);

        if (renderTexture == null)
        {
            // 24-bit depth buffer; assigning it as targetTexture makes renderCamera draw off
            // screen into it.
            renderTexture = new RenderTexture(eventArgs.textures[0].width, eventArgs.textures[0].height, 24);
            renderTexture.enableRandomWrite = true;
            renderCamera.targetTexture = renderTexture;
        }

        var material = frameMaterial;

        // Textures, matrix and keywords are bound only when frameMaterial exists; the projection
        // update below runs either way.
        if (material != null)
        {
            for (var i = 0; i < count; i++)
            {
                material.SetTexture(eventArgs.propertyNameIds[i], eventArgs.textures[i]);
            }

            if (eventArgs.displayMatrix.HasValue)
            {
                material.SetMatrix(k_DisplayTransformId, eventArgs.displayMatrix.Value);
            }

            SetMaterialKeywords(material, eventArgs.enabledMaterialKeywords, eventArgs.disabledMaterialKeywords);
        }

        if (eventArgs.projectionMatrix.HasValue)
        {
            renderCamera.projectionMatrix = eventArgs.projectionMatrix.Value;
            // Element [1,1] of a perspective projection is 1/tan(fov/2), so fy is tan(fov/2). For
            // 1.732, fy ≈ 0.577, atan gives 30° and fieldOfView becomes 60°.
            var fy = 1 / renderCamera.projectionMatrix[1, 1];
            var fovRad = Mathf.Atan(fy);
            renderCamera.fieldOfView = fovRad * Mathf.Rad2Deg * 2;
        }

        plane.GetComponent<Renderer>().material = material;

        agora.Ready = false;
        renderCamera.enabled = true;
    }

    /// <summary>
    /// Enables each listed keyword that is off and disables each that is on; a null list is
    /// skipped.
    /// </summary>
    void SetMaterialKeywords(Material material, List<string> enabledMaterialKeywords, List<string> disabledMaterialKeywords)
    {
        // Note: keywords must be uppercase
        if (enabledMaterialKeywords != null)
        {
            foreach (string materialKeyword in enabledMaterialKeywords)
            {
                if (!material.IsKeywordEnabled(materialKeyword))
                    material.EnableKeyword(materialKeyword);
            }
        }

        if (disabledMaterialKeywords != null)
        {
            foreach (string materialKeyword in disabledMaterialKeywords)
            {
                if (material.IsKeywordEnabled(materialKeyword))
                    material.DisableKeyword(materialKeyword);
            }
        }
    }

    /// <summary>
    /// Sizes and places the plane to fill renderCamera's view at distanceFromCamera. The visible
    /// height is 2·d·tan(fov/2), so at d = 5 and a 60° field of view it is about 5.77 units, and
    /// width is that height times the aspect.
    /// </summary>
    void AdjustPlane()
    {
        float distance = distanceFromCamera;
        float height = 2.0f * distance * Mathf.Tan(renderCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float width = height * renderCamera.aspect;

        // Unity's built-in plane mesh is 10 units across, so dividing by 10 turns world size into
        // scale.
        plane.transform.localScale = new Vector3(width / 10, 1, height / 10);
        plane.transform.position = renderCamera.transform.position + renderCamera.transform.forward * distance;
        plane.transform.rotation = renderCamera.transform.rotation;
        // The plane's visible face points along its local +Y; tilting it -90° about X turns that
        // face back toward the camera.
        plane.transform.Rotate(-90, 0, 0);
    }

    /// <summary>
    /// Unity calls this on scripts attached to a camera after it renders. It copies renderTexture
    /// into bufferTexture, sends it, and turns the camera off, so each UseFrame yields one sent
    /// frame.
    /// </summary>
    void OnPostRender()
    {
        RenderTexture.active = renderTexture;
        bufferTexture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        bufferTexture.Apply();
        RenderTexture.active = null;

        agora.SendVideoFrame(bufferTexture);

        renderCamera.enabled = false;
    }

    /// <summary>
    /// After this runs, UseFrame is called for every camera frame the AR camera manager reports.
    /// </summary>
    private void SubscribeEvent()
    {
        Debug.Log("Subscribing to camera frame event");
        camManager.frameReceived += OnCameraFrameReceived;
    }

    void OnCameraFrameReceived(ARCameraFrameEventArgs args)
    {
        Debug.Log($"Received camera frame {args.textures.Count} {args.propertyNameIds.Count}");
        UseFrame(args);
    }

    /// <summary>
    /// new Material copies the AR camera material, so changes made in UseFrame don't alter the
    /// manager's own material.
    /// </summary>
    private void CopyMaterial()
    {
        Debug.Log($"Copying material -> {camManager.cameraMaterial != null}");
        frameMaterial = new Material(camManager.cameraMaterial);
    }

    /// <summary>
    /// The coroutine runs on this component, so it stops if the GameObject is deactivated or
    /// destroyed.
    /// </summary>
    private void Delay(Action action, float seconds)
    {
        StartCoroutine(IDelay(action, seconds));
    }

    /// <summary>
    /// Invokes action after the given seconds, and a null action is ignored.
    /// </summary>
    IEnumerator IDelay(Action action, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        action?.Invoke();
    }

    private void OnDisable()
    {
        // Stops the AR camera subsystem when this component is disabled, which also ends image
        // acquisition for TryGetFrame.
        camManager.subsystem.Stop();
    }
}
