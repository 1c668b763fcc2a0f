using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

/// <summary>
/// Collects AR meshes on the phone, sends them one by one to the other clients through Photon event
/// code 10 when requested, and rebuilds and saves received meshes.
/// </summary>
public class MeshEvents : MonoBehaviourPun
{
    public ARMeshManager MeshManager;
    public string DefaultSavePath = "";

    private List<Mesh> allMeshes = new List<Mesh>();

    private void Start()
    {
    }

    void Update()
    {
    }
    void OnEnable()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        MeshManager.meshesChanged += OnMeshesChanged;
    }

    void OnDisable()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        MeshManager.meshesChanged -= OnMeshesChanged;
    }

    public void RequestMeshes()
    {
        photonView.RPC("RpcRequestMeshes", RpcTarget.Others);
    }

    [PunRPC]
    public void RpcRequestMeshes()
    {
        StartCoroutine(GetAndSendMeshes());
    }

    void OnEvent(EventData data)
    {
        // Event code 10 carries exactly one serialized mesh and must match the code used in
        // SendMeshData.
        if (data.Code != 10)
            return;

        var meshdata = (byte[])data.CustomData;
        StartCoroutine(SpawnMesh(meshdata));
    }

    IEnumerator SpawnMesh(byte[] meshData)
    {
        yield return new WaitForEndOfFrame();
        var obj = new GameObject("Mesh (iPhone)");
        obj.AddComponent<MeshRenderer>();

        var filter = obj.AddComponent<MeshFilter>();
        // Each message holds one mesh as written by GetAndSendMeshes, so any extra meshes are
        // ignored and an empty list would throw at meshes[0].
        var meshes = (List<Mesh>)SimpleMeshSerializer.Deserialize(meshData);

        if (meshes.Count > 1) Debug.LogWarning("unexpected mesh count");

        filter.mesh = meshes[0];
        StartCoroutine(SaveMesh(meshes[0]));
    }

    IEnumerator SaveMesh(Mesh mesh)
    {
        yield return new WaitForEndOfFrame();
        MeshExporter.SaveMeshAsObj(DefaultSavePath + "/Mesh_" + Guid.NewGuid().ToString() + ".obj", mesh);
    }

    public void SendMeshData(byte[] data)
    {
        Debug.Log("mesh size: " + data.Length);
        var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.DoNotCache };
        PhotonNetwork.RaiseEvent(10, data, options, SendOptions.SendReliable);
    }

    private void OnMeshesChanged(ARMeshesChangedEventArgs args)
    {
        foreach (var mesh in args.added)
        {
            allMeshes.Add(mesh.mesh);
        }

        foreach (var mesh in args.updated)
        {
            // Find the mesh we got this update for, then just switch that mesh
            // the new edited one
            var idx = allMeshes.FindIndex(m => m.GetInstanceID() == mesh.mesh.GetInstanceID());

            if (idx != -1)
            {
                allMeshes[idx] = mesh.mesh;
            }
        }
    }

    private IEnumerator GetAndSendMeshes()
    {
        Debug.Log("Total meshes: " + allMeshes.Count);

        // A copy, so meshes found while sending are kept.
        foreach (var mesh in allMeshes.ToArray())
        {
            if (mesh == null)
            {
                Debug.LogWarning("Mesh is null?");
                continue;
            }

            var listMesh = new List<Mesh>();
            listMesh.Add(mesh);

            var data = SimpleMeshSerializer.Serialize(listMesh);
            SendMeshData(data);
            // A two-second gap between meshes spreads out the reliable sends, so N meshes take
            // about 2N seconds.
            yield return new WaitForSeconds(2f);
        }

        yield return new WaitForSeconds(2f);
        Debug.Log("Done, sent all meshes!");
    }
}
