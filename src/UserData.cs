/// <summary>
/// The user's data that DataPersistanceManager loads and saves as JSON.
/// </summary>
[System.Serializable]
public class UserData
{
    public string userName;
}
