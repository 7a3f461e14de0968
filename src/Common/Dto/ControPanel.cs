/*
 * Data shapes for the control panel's views and requests: bans, weapons, AFK and flagged-account
 * statistics, battle passes, clone and nickname results, emails, and per-location game server
 * configuration. The statistics responses pair the rows to show with a separate overall count, and
 * their request bodies carry a date range plus filter, order and paging text. The three server
 * configuration models each name a build and a hosting provider. The update model carries a list
 * of locations, the insert model one location, and the delete model just a location's name.
 */
namespace Common.Dto.ControPanel;

/// <summary>
/// As a positional record, two bans with equal UserId, Nickname and UtcBanned compare equal and
/// hash alike.
/// </summary>
public record Web3BannedUserDto(string UserId, string Nickname, DateTime UtcBanned);

public class WeaponShortData
{
    public long Id { get; set; }
    public string UniqueId { get; set; }
    public string NftId { get; set; }
    public string ImageUrl { get; set; }
}

public class PlayerSessionAfkModel
{
    public DateTime Date { get; set; }
    public int Count { get; set; }
}

public class GetAccountAfkStatResponse
{
    public List<PlayerSessionAfkModel> DataToShow { get; set; }
    /// <summary>
    /// Kept apart from DataToShow, so it can exceed that list's size when only one page of rows is
    /// held.
    /// </summary>
    public int CountOfAllData { get; set; }
}

public class BattlePassCPData
{
    public BattlePassCPCloudData CurrentBattlePass { get; set; }
    public List<BattlePassCPCloudData> HistoricBattlePasses { get; set; }
}

/// <summary>
/// A player's battle pass of one event: its premium tiers and how many tiers were collected.
/// </summary>
public class BattlePassCPCloudData
{
    public string EventId { get; set; }
    public string Name { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public bool IsPremium { get; set; }
    public bool IsPremium2 { get; set; }
    public int CollectedFreeTiers { get; set; }
    public int CollectedPaidTiers { get; set; }
}

public class RewardDismantleWeaponDto
{
    public string UniqueId { get; set; }
    public int Level { get; set; }
    public int Amount { get; set; }
    public int Wear { get; set; }
    public int XP { get; set; }
}

/// <summary>
/// A weapon that can be rewarded: its collection, type and star level, and its level range.
/// </summary>
public class WeaponDatasCPDto
{
    public string Id { get; set; }
    public string Collection { get; set; }
    public bool IsNft { get; set; }
    public string Type { get; set; }
    public string TypeName { get; set; }
    public int StarLevel { get; set; }
    public int MinLevel { get; set; }
    public int MaxLevel { get; set; }
}

public class CloneUserResponse
{
    public string AccountId { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// Only Error decides the outcome: null or "" means success, and any other text, even " ",
    /// means an error.
    /// </summary>
    public bool IsError() => !string.IsNullOrEmpty(Error);

    public string GetErrorMessage() => Error;
}

public class UpdateUsernameResult
{
    /// <summary>
    /// Nullable, so besides true and false it can stay unset when a result never assigns it.
    /// </summary>
    public bool? success { get; set; }
    public string error { get; set; }
}

public class EvilUserPagePlayerModel
{
    public string AccountId { get; set; }
    public string Nickname { get; set; }
    public int Count { get; set; }
}

public class EvilUserPageStatResponse
{
    public List<EvilUserPagePlayerModel> DataToShow { get; set; }
    public int CountOfAllData { get; set; }
}

/// <summary>
/// A page of accounts with cheat flags in the date range; null flags means any.
/// </summary>
public class GetAccountsGroupedCheatStatBodyDto
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public string Filter { get; set; }
    public string OrderBy { get; set; }
    /// <summary>
    /// Null Skip or Top leaves that paging bound unset, which differs from 0; with Top 0 no rows
    /// would be asked for.
    /// </summary>
    public int? Skip { get; set; }
    public int? Top { get; set; }
    public CheatFlagsEnum? SelectedIncludingCheatFlags { get; set; }
}

/// <summary>
/// A page of reported accounts in the date range; no report types means any.
/// </summary>
public class GetAccountsGroupedReportedStatBodyDto
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public string Filter { get; set; }
    public string OrderBy { get; set; }
    public int? Skip { get; set; }
    public int? Top { get; set; }
    public List<string> SelectedEnumReportType { get; set; }
}

/// <summary>
/// An email to players: its recipients, sender, subject and text.
/// </summary>
public class EmailOptions
{
    public List<string> ToEmails { get; set; }
    public string From { get; set; }
    public string Body { get; set; }
    public string Subject { get; set; }
    public string Text { get; set; }
}

public class ServerConfigurationToUpdateModel
{
    public string BuildId { get; set; }
    /// <summary>
    /// EnumHostingProvider has Gameye as its only and zero value, so a model whose HostProvider is
    /// never set still names Gameye.
    /// </summary>
    public Common.Orchestration.Models.EnumHostingProvider HostProvider { get; set; }
    public List<Common.Orchestration.Models.LocationConfiguration> LocationsConfiguration { get; set; }
}

public class ServerConfigurationToInsertModel
{
    public string BuildId { get; set; }
    public Common.Orchestration.Models.EnumHostingProvider HostProvider { get; set; }
    public Common.Orchestration.Models.LocationConfiguration LocationConfiguration { get; set; }
}

public class ServerConfigurationToDeleteModel
{
    public string BuildId { get; set; }
    public Common.Orchestration.Models.EnumHostingProvider HostProvider { get; set; }
    /// <summary>
    /// Only the location's name is carried, not its standby or session counts.
    /// </summary>
    public string LocationToRemove { get; set; }
}
