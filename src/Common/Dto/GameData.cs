namespace Common.Dto.GameData;

/// <summary>
/// One text of the game in English, by its key.
/// </summary>
public class Localization
{
    public string ID { get; set; }
    public string EN { get; set; }
}
