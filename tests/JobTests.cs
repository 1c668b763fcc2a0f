using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Harness;

public class JobTests
{
    [Fact]
    public void SettingsShowWithoutStoredIdsThenAcceptJoinsTheRoomAndTheIdsAreKept()
    {
        var scene = Start(desktop: false);
        Assert.True(scene.SettingsPanel.activeSelf);
        Assert.False(scene.StartPanel.activeSelf);
        Join(scene);
        Assert.False(scene.SettingsPanel.activeSelf);

        var again = Start(desktop: false, data: Application.persistentDataPath);
        Assert.True(again.StartPanel.activeSelf);
        Assert.False(again.SettingsPanel.activeSelf);
        Assert.Equal(("app", "agora"), (again.PhotonAppIdField.text, again.AgoraIdField.text));
    }

    [Fact]
    public void DesktopClickBecomesANormalizedCueAndModeTwoSendsTheMouseEverySecond()
    {
        var scene = Start(desktop: true);
        using var phone = Peer();
        Join(scene);
        scene.Act("click 320 540");
        Assert.NotNull(GameObject.Find("Highlight(Clone)"));
        Assert.Equal(new object[] { "pun", "rpc", 1, "RpcShowCue", 0.25f, 0.75f, 0 }, Receive(phone, "pun", "rpc"));
        Frames(120);
        Assert.Null(GameObject.Find("Highlight(Clone)"));

        scene.Act("mode 2");
        Assert.Equal(new object[] { "pun", "rpc", 1, "RpcShowCue", 0.25f, 0.75f, 99 }, Receive(phone, "pun", "rpc"));
        Frames(100);
        Assert.Equal(5, Enumerable.Range(0, 9).Count(i => phone.TryReceive("pun", out var m)));
    }

    [Fact]
    public void PhoneShowsEachCueAtItsViewPointAndMovesOneCursor()
    {
        var scene = Start(desktop: false);
        using var desktop = Peer();
        Join(scene);
        desktop.Send("pun", "rpc", 1, "RpcShowCue", 0.5f, 0.5f, 0);
        desktop.Send("pun", "rpc", 1, "RpcShowCue", 0.1f, 0.9f, 99);
        desktop.Send("pun", "rpc", 1, "RpcShowCue", 0.5f, 0.5f, 99);
        Until(() => Log.ToString().Contains("Cue at (0.5, 0.5), mode 99"));

        var ahead = scene.BlackCamera.transform.position + scene.BlackCamera.transform.forward;
        var markers = UnityEngine.Object.FindObjectsOfType<NewPointerScript>();
        Assert.Equal(2, markers.Length);
        Assert.All(markers, m => Assert.True((m.transform.position - ahead).magnitude < 1e-4));
    }

    [Fact]
    public void PointerKeepsTheOrientationOfTheBlackCamera()
    {
        var scene = Start(desktop: false);
        var pointer = UnityEngine.Object.Instantiate(GameObject.Find("Photon Cue").GetComponent<Demo.PhotonCue>().MarkerPrefab, new Vector3(1, 2, 3), Quaternion.identity);
        Frames(1);
        var (a, b) = (pointer.transform.rotation, scene.BlackCamera.transform.rotation);
        Assert.Equal(1, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 4);
    }

    [Fact]
    public void PhoneSendsEachCollectedMeshAsEventTenWhenAsked()
    {
        var meshes = Folder();
        File.WriteAllText(Path.Combine(meshes, "quad.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 1 0\nf 1 2 3\nf 2/2 4/4 3/3\n");
        var scene = Start(desktop: false, meshes: meshes);
        using var desktop = Peer();
        Join(scene);
        desktop.Send("pun", "rpc", 2, "RpcRequestMeshes");

        var sent = Receive(desktop, "pun", "event");
        Assert.Equal(10, sent[2]);
        var mesh = Assert.Single(SimpleMeshSerializer.Deserialize((byte[])sent[3]));
        Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) }, mesh.vertices);
        Assert.Equal(new[] { 0, 1, 2, 1, 3, 2 }, mesh.triangles);
    }

    [Fact]
    public void DesktopAsksForMeshesAndSavesEachEventTenAsObj()
    {
        var scene = Start(desktop: true);
        using var phone = Peer();
        Join(scene);
        scene.Act("meshes");
        Assert.Equal(new object[] { "pun", "rpc", 2, "RpcRequestMeshes" }, Receive(phone, "pun", "rpc"));

        var data = SimpleMeshSerializer.Serialize(new[] { new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.forward }, triangles = new[] { 0, 1, 2 } } });
        phone.Send("pun", "event", 11, data);
        phone.Send("pun", "event", 10, data);
        Until(() => Directory.GetFiles(Application.persistentDataPath, "Mesh_*.obj").Any());
        Frames(2);
        var saved = Assert.Single(Directory.GetFiles(Application.persistentDataPath, "Mesh_*.obj"));
        Assert.Contains("v 0 1 0\n", File.ReadAllText(saved));
        Assert.Single(UnityEngine.Object.FindObjectsOfType<MeshFilter>(), f => f.gameObject.name == "Mesh (iPhone)");
    }

    [Fact]
    public void PhoneStreamsTheCameraImageMirroredOnX()
    {
        var image = Path.Combine(Folder(), "camera.ppm");
        File.WriteAllBytes(image, "P6\n2 2\n255\n"u8.ToArray().Concat(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }).ToArray());
        var scene = Start(desktop: false, camera: image);
        using var desktop = Peer();
        Join(scene);

        var frame = Receive(desktop, "agora", "frame");
        Assert.Equal("agora/RemoteHelp", frame[2]);
        Assert.Equal(new object[] { 2, 2, new byte[] { 4, 5, 6, 255, 1, 2, 3, 255, 10, 11, 12, 255, 7, 8, 9, 255 } }, frame[4..]);
    }

    [Fact]
    public void DesktopShowsThePhoneStreamOnceThePhoneJoins()
    {
        var scene = Start(desktop: true);
        using var phone = Peer();
        Join(scene);
        phone.Send("agora", "join", "agora/RemoteHelp", 7);
        phone.Send("agora", "frame", "agora/RemoteHelp", 7, 1, 1, new byte[] { 9, 8, 7, 255 });
        Until(() => Log.ToString().Contains("VideoSurface: user 7 shows 1x1, first pixel (9, 8, 7, 255)"));
    }

    [Fact]
    public void UserNameStartsFreshIsSavedOnQuitAndLoadedOnTheNextStart()
    {
        var scene = Start(desktop: false);
        Frames(1);
        Assert.Equal("", scene.NameField.text);
        scene.Act("name Ann Lee");
        PlayerLoop.Quit();

        var again = Start(desktop: false, data: Application.persistentDataPath);
        Frames(1);
        Assert.Equal("Ann Lee", again.NameField.text);
    }

    [Fact]
    public void MeshFilesAreInWorldOrSecondarySpaceRefuseTruncationAndBecomeObj()
    {
        Start(desktop: false);
        var filter = new GameObject("Scanned").AddComponent<MeshFilter>();
        filter.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(1, 0, 0), Vector3.up }, triangles = new[] { 0, 1, 2 } };
        filter.transform.position = new Vector3(10, 0, 0);
        filter.transform.rotation = Quaternion.Euler(0, 90, 0);
        var space = new GameObject("Space").transform;
        space.position = new Vector3(10, 0, 5);

        var world = SimpleMeshSerializer.Deserialize(SimpleMeshSerializer.Serialize(new[] { filter })).Single();
        Assert.True((world.vertices[1] - new Vector3(10, 0, -1)).magnitude < 1e-5);
        var data = SimpleMeshSerializer.Serialize(new[] { filter }, space);
        Assert.True((SimpleMeshSerializer.Deserialize(data).Single().vertices[1] - new Vector3(0, 0, -6)).magnitude < 1e-5);
        Assert.Throws<InvalidDataException>(() => SimpleMeshSerializer.Deserialize(data[..^1]));

        var file = Path.Combine(Folder(), "mesh.obj");
        MeshExporter.SaveMeshAsObj(file, world);
        Assert.EndsWith("\nvn 1 0 0\nvn 1 0 0\nvn 1 0 0\n\n\nf 1/1/1 2/2/2 3/3/3\n", File.ReadAllText(file));
    }
}
