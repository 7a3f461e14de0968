namespace Common.Dto.ControPanel.GameData;

/// <summary>
/// The spreadsheet that a version's tables (or its localization) were last imported from.
/// </summary>
public class CurrentSpreadsheetsDto
{
    public string Version { get; set; }
    public string SpreadsheetId { get; set; }
    public bool IsLocalization { get; set; }
}

public class GameDataSaveResult
{
    public string PositiveMessage { get; set; }
    public string NegativeMessage { get; set; }
}

/// <summary>
/// A version's tables as CSV text by name, and the spreadsheet they come from.
/// </summary>
public class CreateOrUpdateVersionTablesDto
{
    public string Version { get; set; }
    public string Source { get; set; }
    public Dictionary<string, string> Tables { get; set; }
}

/// <summary>
/// What an import would do to one table: its state and its old and new CSV text.
/// </summary>
public class CompGameDataTables
{
    public string Key { get; set; }
    public EnumCrudState State { get; set; }
    public string Old { get; set; }
    public string New { get; set; }
}

public enum EnumCrudState
{
    Create,
    Update,
    Delete,
    NoModification,
}

/// <summary>
/// The types that a table's second row may give a column.
/// </summary>
public enum GameDataTypes
{
    Int,
    Decimal,
    DateTime,
    Bool,
    String,
}
