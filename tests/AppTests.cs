/*
 * End-to-end tests of the desktop and phone roles, built on Harness. Each test starts a scene,
 * often joins a peer Link that plays the other player, and drives the app by Act commands or by
 * messages the peer sends. It then checks messages on the "pun" and "agora" channels, objects in
 * the scene, or files written. Frames advance the loop 0.05 s at a time, so timed behaviour is
 * checked by frame counts. Tests that check stored data start a second time with the first run's
 * persistentDataPath.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Harness;

public class AppTests
{
    /// <summary>
    /// The vertices lie in the xy plane, with Cross((1,0,0), (0,0.5,0)) = (0,0,0.5), which
    /// normalizes to the "vn 0 0 1" that the export test expects.
    /// </summary>
    static readonly Vector3[] Triangle = { Vector3.zero, new Vector3(1, 0, 0), new Vector3(0, 0.5f, 0) };

    [Fact]
    public void SettingsShowWithoutStoredIdsThenAcceptJoinsTheRoomAndTheIdsAreKept()
    {
        var scene = Start(desktop: false);
        Assert.Equal((true, false), (scene.SettingsPanel.activeSelf, scene.StartPanel.activeSelf));
        using (Join(scene))
            Assert.False(scene.SettingsPanel.activeSelf);
        // Reusing the first run's data folder: the ids that Join typed there must come back in the
        // fields, and settings must stay hidden.
        scene = Start(desktop: false, data: Application.persistentDataPath);
        Assert.Equal((false, true, "app", "agora"), (scene.SettingsPanel.activeSelf, scene.StartPanel.activeSelf, scene.PhotonAppIdField.text, scene.AgoraIdField.text));
    }

    [Fact]
    public void DesktopClickBecomesANormalizedCueAndModeTwoSendsTheMouseEverySecond()
    {
        var scene = Start(desktop: true);
        using var phone = Join(scene);
        scene.Act("click 320 540");
        Assert.NotNull(GameObject.Find("Highlight(Clone)"));
        Assert.Equal(new object[] { "pun", "rpc", 1, "RpcShowCue", 0.25f, 0.75f, 0 }, Receive(phone, "pun", "rpc"));
        // 121 frames of 0.05 s are 6.05 s of player time; the highlight must be gone by then.
        Frames(121);
        Assert.Null(GameObject.Find("Highlight(Clone)"));
        scene.Act("mode 2");
        Assert.Equal(new object[] { 0.25f, 0.75f, 99 }, Receive(phone, "pun", "rpc")[4..]);
        Frames(100);
        System.Threading.Thread.Sleep(300);
        // 100 frames are 5 s of player time, and the sleep gives the link time to deliver. Each
        // TryReceive consumes one message, so nine tries count up to nine, and exactly five
        // further sends must have arrived.
        Assert.Equal(5, Enumerable.Range(0, 9).Count(i => phone.TryReceive("pun", out var m)));
    }

    [Fact]
    public void PhoneShowsEachCueAtItsViewPointOrientedLikeTheBlackCameraAndMovesOneCursor()
    {
        var scene = Start(desktop: false);
        using var desktop = Join(scene);
        desktop.Send("pun", "rpc", 1, "RpcShowCue", 0.5f, 0.5f, 0);
        desktop.Send("pun", "rpc", 1, "RpcShowCue", 0.1f, 0.9f, 99);
        desktop.Send("pun", "rpc", 1, "RpcShowCue", 0.5f, 0.5f, 99);
        var ahead = scene.BlackCamera.transform.position + scene.BlackCamera.transform.forward;
        // Viewport (0.5, 0.5) at distance 1 maps to position + rotation*(0,0,1), the point one
        // unit ahead. Two markers end there: the mode-0 cue, and the single cursor moved from
        // (0.1, 0.9).
        Until(() => UnityEngine.Object.FindObjectsOfType<NewPointerScript>().Count(m => (m.transform.position - ahead).magnitude < 1e-4) == 2);
        Frames(2);
        var markers = UnityEngine.Object.FindObjectsOfType<NewPointerScript>();
        var (q, c) = (markers[1].transform.rotation, scene.BlackCamera.transform.rotation);
        // q and -q are the same rotation, so a rounded |dot| of 1 means the marker's rotation
        // equals the camera's.
        Assert.Equal((2, 1), (markers.Length, Math.Round(Math.Abs(q.x * c.x + q.y * c.y + q.z * c.z + q.w * c.w), 4)));
    }

    [Fact]
    public void PhoneSendsEachCollectedMeshAsEventTenWhenAsked()
    {
        var meshes = Folder();
        var quad = Path.Combine(meshes, "quad.obj");
        // OBJ indices are 1-based, and only the part before a slash is the vertex. So "f 2/2 4/4
        // 3/3" gives 1, 3, 2, and vertex 4 (1 1 0) has y = 1.
        File.WriteAllText(quad, "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 1 0\nf 1 2 3\nf 2/2 4/4 3/3\n");
        var scene = Start(desktop: false, meshes: meshes);
        using var desktop = Join(scene);
        desktop.Send("pun", "rpc", 2, "RpcRequestMeshes");
        var sent = Receive(desktop, "pun", "event");
        var mesh = Assert.Single(SimpleMeshSerializer.Deserialize((byte[])sent[3]));
        Assert.Equal((10, 4, 1f), (sent[2], mesh.vertexCount, mesh.vertices[3].y));
        Assert.Equal(new[] { 0, 1, 2, 1, 3, 2 }, mesh.triangles);
        // A second request while the first sends, and meshes found meanwhile: each must go out.
        Frames(80);
        var meshEvents = UnityEngine.Object.FindObjectsOfType<MeshEvents>().Single();
        meshEvents.RpcRequestMeshes();
        File.Copy(quad, meshes + "/b.obj");
        Frames(20);
        meshEvents.RpcRequestMeshes();
        Frames(30);
        File.Copy(quad, meshes + "/c.obj");
        // Each Receive fails on Until's 10 s limit, so fewer than three more events fails the
        // test; extras go unchecked.
        for (int i = 0; i < 3; i++)
            Receive(desktop, "pun", "event");
    }

    [Fact]
    public void DesktopAsksForMeshesAndSavesEachEventTenAsAnObjFile()
    {
        // Under de-DE, culture-formatted numbers would read "0,5"; the expected text needs "0.5".
        // The Single() below also means event 11 writes no file.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        var scene = Start(desktop: true);
        using var phone = Join(scene);
        scene.Act("meshes");
        Assert.Equal(new object[] { "pun", "rpc", 2, "RpcRequestMeshes" }, Receive(phone, "pun", "rpc"));
        var data = SimpleMeshSerializer.Serialize(new[] { new Mesh { vertices = Triangle, triangles = new[] { 0, 1, 2 } } });
        phone.Send("pun", "event", 11, data);
        phone.Send("pun", "event", 10, data);
        Until(() => Directory.GetFiles(Application.persistentDataPath, "Mesh_*.obj").Any());
        Frames(2);
        Assert.Equal("g \nv 0 0 0\nv 1 0 0\nv 0 0.5 0\n\nvn 0 0 1\nvn 0 0 1\nvn 0 0 1\n\n\nf 1/1/1 2/2/2 3/3/3\n",
            File.ReadAllText(Directory.GetFiles(Application.persistentDataPath, "Mesh_*.obj").Single()));
        Assert.NotNull(GameObject.Find("Mesh (iPhone)"));
    }

    [Fact]
    public void PhoneStreamsTheCameraImageMirroredOnX()
    {
        var image = Path.Combine(Folder(), "camera.ppm");
        File.WriteAllBytes(image, "P6\n2 2\n255\n"u8.ToArray().Concat(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }).ToArray());
        var scene = Start(desktop: false, camera: image);
        using var desktop = Join(scene);
        var frame = Receive(desktop, "agora", "frame");
        // The 2×2 PPM rows are (1,2,3)(4,5,6) and (7,8,9)(10,11,12). Each row comes back with its
        // pixels swapped and alpha 255 added, and the row order is kept. The Where skips frame[3]
        // unchecked.
        Assert.Equal(new object[] { "RemoteHelp", 2, 2, new byte[] { 4, 5, 6, 255, 1, 2, 3, 255, 10, 11, 12, 255, 7, 8, 9, 255 } }, frame[2..].Where((item, i) => i != 1));
    }

    [Fact]
    public void UserNameStartsFreshIsSavedOnQuitAndLoadedOnTheNextStart()
    {
        var scene = Start(desktop: false);
        Frames(1);
        Assert.Equal("", scene.NameField.text);
        scene.Act("name Ann Lee");
        PlayerLoop.Quit();
        scene = Start(desktop: false, data: Application.persistentDataPath);
        Frames(1);
        Assert.Equal("Ann Lee", scene.NameField.text);
    }

    [Fact]
    public void MeshDataIsInWorldOrSecondarySpaceAndTruncatedDataIsRefused()
    {
        Start(desktop: false);
        var filter = new GameObject("Scanned").AddComponent<MeshFilter>();
        filter.sharedMesh = new Mesh { vertices = Triangle, triangles = new[] { 0, 1, 2 } };
        filter.transform.position = new Vector3(10, 0, 0);
        filter.transform.rotation = Quaternion.Euler(0, 90, 0);
        var space = new GameObject("Space").transform;
        space.position = new Vector3(10, 0, 5);
        var world = SimpleMeshSerializer.Deserialize(SimpleMeshSerializer.Serialize(new[] { filter })).Single();
        // Euler(0, 90, 0) turns (1,0,0) into (0,0,-1), and adding the position (10,0,0) gives
        // (10,0,-1).
        Assert.True((world.vertices[1] - new Vector3(10, 0, -1)).magnitude < 1e-5);
        var data = SimpleMeshSerializer.Serialize(new[] { filter }, space);
        // Relative to the unrotated space at (10,0,5): (10,0,-1) - (10,0,5) = (0,0,-6).
        Assert.True((SimpleMeshSerializer.Deserialize(data).Single().vertices[1] - new Vector3(0, 0, -6)).magnitude < 1e-5);
        Assert.Throws<InvalidDataException>(() => SimpleMeshSerializer.Deserialize(data[..^1]));
    }
}
