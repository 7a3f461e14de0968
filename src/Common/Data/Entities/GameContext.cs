namespace Common.Data.Entities.GameContext;

/// <summary>
/// One nickname that an account had, and from when.
/// </summary>
public class UserProfileHistory
{
    public string UserId { get; set; }
    public DateTime UtcModified { get; set; }
    public string UserName { get; set; }
    public bool IsForceChange { get; set; }
}

public class AccountBanReason
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// A ban of an account; without EndAt it lasts until it is lifted.
/// </summary>
public class AccountBan
{
    public string AccountId { get; set; }
    public int ReasonId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FreeText { get; set; }
    public DateTime? EndAt { get; set; }
    public AccountBanReason AccountBanReason { get; set; }
    public bool IsUnbannedManually { get; set; }
}

public class AccountReportedReason
{
    public string NameId { get; set; }
}

/// <summary>
/// A report of an account by another player.
/// </summary>
public class AccountReported
{
    public string AccountId { get; set; }
    public string ReporterAccountId { get; set; }
    public AccountReportedReason AccountReportedReason { get; set; }
    public DateTime ReportTime { get; set; }
    public string SessionId { get; set; }
}

/// <summary>
/// A visit of the home screen, with what the client's cheat checks found.
/// </summary>
public class HomeScreenImpression
{
    public string AccountId { get; set; }
    public DateTime UtcDate { get; set; }
    public string Platform { get; set; }
    public string Version { get; set; }
    public long CheatFlags { get; set; }
    public bool IsFingerprintValid { get; set; }
}
