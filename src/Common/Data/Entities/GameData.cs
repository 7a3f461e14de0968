namespace Common.Data.Entities;

/// <summary>
/// One table of a game-data version as CSV text, with where and when it last changed.
/// </summary>
public class GameData
{
    public string Value { get; set; }
    public string CurrentSpreadsheetId { get; set; }
    public DateTime UtcUpdatedBySource { get; set; }
    public bool IsModified { get; set; }
    public DateTime UtcModified { get; set; }
}
