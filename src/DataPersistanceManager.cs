/*
 * Loads user data at startup, hands it to every IDataPersistance object found in the scene, and on
 * quit lets each write into it before saving it to a file. Awake registers the first instance.
 * Start then builds a FileDataHandler for fileName under persistentDataPath, gathers the objects
 * and calls LoadData, so LoadData and SaveData rely on Start having run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;

public class DataPersistanceManager : MonoBehaviour
{
    [Header("File Storage Config")]
    [SerializeField] private string fileName;
    private UserData userData;
    private List<IDataPersistance> dataPersistanceObjects;
    private FileDataHandler dataHandler;

    public static DataPersistanceManager instance { get; private set; }

    private void Start()
    {
        this.dataHandler = new FileDataHandler(Application.persistentDataPath, fileName);
        this.dataPersistanceObjects = FindAllDataPersistanceObjects();
        LoadData();
    }


    private void Awake()
    {
        if (instance != null)
        {
            // Destroys only this duplicate component, not its GameObject, and leaves the first
            // instance registered.
            Destroy(this);
            return;
        }
        instance = this;
    }

    public void NewSession()
    {
        this.userData = new UserData();
    }
    public void LoadData()
    {
        // A null result from the handler starts a fresh UserData, so every object receives the
        // same shared instance.
        userData = dataHandler.Load();
        if (userData == null)
        {
            NewSession();
        }

        foreach (IDataPersistance dataPersistanceObj in dataPersistanceObjects)
        {
            dataPersistanceObj.LoadData(userData);
        }
        Debug.Log("Loaded UserName: " + userData.userName);
    }

    public void SaveData()
    {
        foreach (IDataPersistance dataPersistanceObj in dataPersistanceObjects)
        {
            dataPersistanceObj.SaveData(userData);
        }
        Debug.Log("Saved UserName: " + userData.userName);
        dataHandler.Save(userData);
    }


    private void OnApplicationQuit()
    {
        SaveData();
    }

    private List<IDataPersistance> FindAllDataPersistanceObjects()
    {
        // Gathered once in Start from active objects, so objects created later aren't loaded or
        // saved.
        IEnumerable<IDataPersistance> dataPersistanceObjects = FindObjectsOfType<MonoBehaviour>().OfType<IDataPersistance>();
        return new List<IDataPersistance>(dataPersistanceObjects);

    }

}
