using System;

/// <summary>
/// One save as the server and the local "GameData" + email blob hold it. Field names are the JSON
/// keys of the /save endpoint.
/// </summary>
[Serializable]
public class LoadGameData
{
    public string save_id;
    public string scene;
    public GameDataSaver game_save = new GameDataSaver();
    public string created_at;
    public string updated_at;

    /// <summary>
    /// The save's own timestamp (game_save.dateTime); DateTime.MinValue when the save is undated.
    /// </summary>
    public DateTime GetParsedDate()
    {
        return game_save != null ? game_save.GetParsedDate() : DateTime.MinValue;
    }
}

/// <summary>
/// The body of GET /save: { "save": { ... } }.
/// </summary>
[Serializable]
public class LoadWrapper
{
    public LoadGameData save;
}
