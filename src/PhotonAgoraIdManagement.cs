/*
 * Awake picks desktop or phone startup. Both read the stored IDs, open the settings panel if
 * either equals an empty string and the start panel otherwise, and copy the IDs into the input
 * fields. ButtonAcceptSettings hides both panels and, on desktop, starts AgoraHandler before
 * connecting to Photon. OnConnectedToMaster then puts the client in a room.
 */
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

/// <summary>
/// Loads the Photon app ID and Agora ID from PlayerPrefs, shows the settings or start panel, and
/// connects Photon when the user accepts, then joins the room.
/// </summary>
public class PhotonAgoraIdManagement : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Set in every Awake without a duplicate check, so the last instance to wake is the one
    /// referenced.
    /// </summary>
    public static PhotonAgoraIdManagement Instance { get; private set; }

    public bool IsInitialized = false;
    public string AgoraId;
    public AppSettings PhotonSettings;
    /// <summary>
    /// Chooses the startup path in Awake and whether AgoraHandler starts when settings are
    /// accepted.
    /// </summary>
    public bool IsDesktop = true;

    [SerializeField]
    private GameObject _startPanel;

    [SerializeField]
    private GameObject _settingsPanel;

    [SerializeField]
    private TMP_InputField _photonAppIdText;

    [SerializeField]
    private TMP_InputField _agoraIdText;

    private string _photonAppId;


    private void Awake()
    {
        Instance = this;

        if (IsDesktop)
        {
            StartAsDesktop();
        }
        else
        {
            StartAsPhone();
        }
    }

    void Start()
    {
    }

    void Update()
    {
    }

    private void StartAsDesktop()
    {
        if (PlayerPrefs.HasKey("PhotonAppId"))
        {
            _photonAppId = PlayerPrefs.GetString("PhotonAppId");
        }

        if (PlayerPrefs.HasKey("AgoraId"))
        {
            AgoraId = PlayerPrefs.GetString("AgoraId");
        }

        if (_photonAppId == string.Empty || AgoraId == string.Empty)
        {
            _settingsPanel.SetActive(true);
        }
        else
        {
            _startPanel.SetActive(true);
        }

        _photonAppIdText.text = _photonAppId;
        _agoraIdText.text = AgoraId;
    }

    /// <summary>
    /// Runs the same steps as StartAsDesktop.
    /// </summary>
    private void StartAsPhone()
    {
        if (PlayerPrefs.HasKey("PhotonAppId"))
        {
            _photonAppId = PlayerPrefs.GetString("PhotonAppId");
        }

        if (PlayerPrefs.HasKey("AgoraId"))
        {
            AgoraId = PlayerPrefs.GetString("AgoraId");
        }

        if (_photonAppId == string.Empty || AgoraId == string.Empty)
        {
            // Enable settings
            _settingsPanel.SetActive(true);
        }
        else
        {
            // Enable start
            _startPanel.SetActive(true);
        }

        _photonAppIdText.text = _photonAppId;
        _agoraIdText.text = AgoraId;
    }

    public void ButtonAcceptSettings()
    {
        // Inputs are read and saved only when the settings panel was open; accepting from the
        // start panel uses the values loaded at startup.
        if (_settingsPanel.activeSelf)
        {
            _photonAppId = _photonAppIdText.text;
            AgoraId = _agoraIdText.text;
            // Save data
            PlayerPrefs.SetString("PhotonAppId", _photonAppId);
            PlayerPrefs.SetString("AgoraId", AgoraId);
            PlayerPrefs.Save();
        }

        _startPanel.SetActive(false);

        _settingsPanel.SetActive(false);
        
        // Initialize other possible devices variables
        if (IsDesktop)
        {
            AgoraHandler.Instance.DoStart();
        }

        // Connects through the Photon name server with the region fixed to "eu".
        PhotonSettings = new AppSettings
        {
            AppIdRealtime = _photonAppId,
            FixedRegion = "eu",
            UseNameServer = true,
        };

        // Initialize stuff
        PhotonNetwork.ConnectUsingSettings(PhotonSettings);
        // Set as soon as the connect call is made, before the connection completes.
        IsInitialized = true;
    }

    public override void OnConnectedToMaster()
    {
        // Joins any available room, or creates one when none exists.
        PhotonNetwork.JoinRandomOrCreateRoom();
    }
}
