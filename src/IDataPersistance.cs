/// <summary>
/// A component whose state DataPersistanceManager loads from UserData and saves into it.
/// </summary>
public interface IDataPersistance
{
    void LoadData(UserData data);

    void SaveData(UserData data);
}
