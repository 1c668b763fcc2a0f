using TMPro;
using UnityEngine;

/// <summary>
/// Keeps the user's name in a TMP_InputField: loaded into it and saved from it.
/// </summary>
public class UserNameInput : MonoBehaviour, IDataPersistance
{
    [SerializeField]
    private TMP_InputField _nameText;

    public void LoadData(UserData data)
    {
        _nameText.text = data.userName;
    }

    public void SaveData(UserData data)
    {
        data.userName = _nameText.text;
    }
}
