// The scene of one role, phone or desktop, built from the app's own classes and wired as the Unity scene
// would be; Act turns one typed line into the user's click or typing.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using agora_gaming_rtc;
using Demo;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;

/// <summary>
/// Program builds this before it calls PlayerLoop.Begin, so components on active objects get Awake
/// and OnEnable only after every field and Wire call below is set.
/// </summary>
public class RoleScene
{
    public readonly GameObject StartPanel = Inactive("Start Panel"), SettingsPanel = Inactive("Settings Panel");
    public readonly TMP_InputField PhotonAppIdField = Add<TMP_InputField>("Photon App Id"),
        AgoraIdField = Add<TMP_InputField>("Agora Id"), NameField = Add<TMP_InputField>("User Name");
    public readonly Button AcceptButton = Add<Button>("Accept"), MeshesButton;
    /// <summary>
    /// Cues is set only on the desktop and BlackCamera only on the phone. Act's "when Cues" tests
    /// read a null Cues as false, which keeps the phone out of the mode, click and meshes cases,
    /// and so away from its null MeshesButton.
    /// </summary>
    public readonly PointCueManager Cues;
    public readonly Camera BlackCamera;

    public RoleScene(bool desktop)
    {
        var settings = Add<PhotonAgoraIdManagement>("Settings");
        settings.IsDesktop = desktop;
        settings.AgoraId = "";
        // Wires the panels and the two ID fields into PhotonAgoraIdManagement. The ids action
        // fills those fields, then accept reaches ButtonAcceptSettings through AcceptButton.
        Wire(settings, "_startPanel", StartPanel, "_settingsPanel", SettingsPanel, "_photonAppIdText", PhotonAppIdField, "_agoraIdText", AgoraIdField);
        AcceptButton.onClick.AddListener(settings.ButtonAcceptSettings);
        Wire(Add<DataPersistanceManager>("Data Persistance"), "fileName", "userdata.json");
        Wire(Add<UserNameInput>("User Name Input"), "_nameText", NameField);
        var meshEvents = Add<MeshEvents>("Mesh Events");
        meshEvents.gameObject.AddComponent<PhotonView>().ViewID = 2;
        meshEvents.MeshManager = Add<ARMeshManager>("AR Mesh Manager");
        var cue = Add<PhotonCue>("Photon Cue");
        cue.gameObject.AddComponent<PhotonView>().ViewID = 1;
        if (desktop)
        {
            Add<AgoraHandler>("Agora").VideoSurface = Add<VideoSurface>("Video Surface");
            // The video area covers the 1280 x 720 screen.
            Cues = Add<PointCueManager>("Video Area");
            Cues.clickArea = Cues.gameObject.AddComponent<RectTransform>();
            Cues.clickArea.position = new Vector3(640, 360, 0);
            Cues.clickArea.rect = new Rect(-640, -360, 1280, 720);
            // Kept inactive so it gets no frame calls itself; clones made from it are active.
            Cues.HighlightPrefab = Inactive("Highlight");
            Cues.photonCue = cue;
            meshEvents.DefaultSavePath = Application.persistentDataPath;
            MeshesButton = Add<Button>("Request Meshes");
            MeshesButton.onClick.AddListener(meshEvents.RequestMeshes);
            return;
        }
        var arCamera = Add<Camera>("AR Camera");
        BlackCamera = Add<Camera>("Black Camera");
        // PhotonCue maps each received cue through the AR camera's pose, so this pose decides
        // where markers land.
        arCamera.transform.position = BlackCamera.transform.position = new Vector3(0, 1.5f, 0);
        arCamera.transform.rotation = BlackCamera.transform.rotation = Quaternion.Euler(10, 30, 0);
        var camManager = arCamera.gameObject.AddComponent<ARCameraManager>();
        // Only the image size is used. With no camera image the call returns false and leaves a
        // default image, so both render textures below are 0 by 0.
        camManager.subsystem.TryAcquireLatestCpuImage(out var image);
        var video = Add<CustomVideoRender>("Video");
        Wire(video, "camManager", camManager, "agora", Add<CustomAgoraVideo>("Agora Video"), "renderCamera", BlackCamera);
        video.ChromaMaterial = new Material();
        video.CameraRenderTex = BlackCamera.targetTexture = new RenderTexture(image.width, image.height, 24);
        video.Target = new RenderTexture(image.width, image.height, 0);
        cue.ArCamera = arCamera;
        cue.MarkerPrefab = Inactive("Marker");
        cue.MarkerPrefab.AddComponent<NewPointerScript>();
    }

    /// <summary>Carries out one typed action; false for quit.</summary>
    public bool Act(string line)
    {
        // A blank or all-space line gives no words, so FirstOrDefault is null and the null case
        // does nothing.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing or non-numeric word gives NaN, and any comparison with NaN is false.
        float Number(int i) => float.TryParse(words.ElementAtOrDefault(i), CultureInfo.InvariantCulture, out var n) ? n : float.NaN;
        // When a when clause fails, matching goes on to the later labels. So "mode -1" or "click
        // 5" ends in default and prints Unknown action.
        switch (words.FirstOrDefault())
        {
            case "ids":
                PhotonAppIdField.text = words.ElementAtOrDefault(1);
                AgoraIdField.text = words.ElementAtOrDefault(2);
                break;
            case "accept":
                AcceptButton.onClick.Invoke();
                break;
            case "name":
                // Takes everything after the first word and keeps its inner spaces: "  name  Blue
                // Fox " becomes "Blue Fox".
                NameField.text = line.Trim().Substring(4).Trim();
                break;
            case "mode" when Cues && Number(1) >= 0:
                Cues._pointerMode = (int)Number(1);
                break;
            case "click" when Cues && Number(1) + Number(2) >= 0:
                Input.mousePosition = new Vector2(Number(1), Number(2));
                Cues.OnPointerClick(new PointerEventData { position = Input.mousePosition });
                break;
            case "meshes" when Cues:
                MeshesButton.onClick.Invoke();
                break;
            case "scene":
                // FindObjectsOfType finds only active objects, so the inactive panels and prefabs
                // are not listed.
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                    Console.WriteLine($"{t.gameObject.name}: position {t.position}, rotation {t.rotation}");
                break;
            case "quit":
                // False ends Program's loop, and lines still queued are not acted on.
                return false;
            case null:
                break;
            default:
                Console.WriteLine("Unknown action: " + line);
                break;
        }
        return true;
    }

    private static T Add<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    // Sets private serialized fields by name, as Unity's scene loading does.
    private static void Wire(object target, params object[] namesAndValues)
    {
        // Arguments come in name, value pairs. GetField finds only private fields declared on the
        // target's own type, not a base class's. A missed name gives null and SetValue throws
        // NullReferenceException, and an odd count throws IndexOutOfRangeException.
        for (int i = 0; i < namesAndValues.Length; i += 2)
            target.GetType().GetField((string)namesAndValues[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, namesAndValues[i + 1]);
    }
}
