namespace Common.Data.Entities;

public enum InboxMessageType
{
    General,
    Reward,
    Event,
    Maintenance,
}

public enum InboxMessageSenderType
{
    System,
    Admin,
}

/// <summary>
/// A message for the players' in-game inbox, to some accounts or to all, with its rewards and the
/// dates that it shows between.
/// </summary>
public class InboxMessage
{
    public int Id { get; set; }
    public InboxMessageType Type { get; set; }
    public string Title { get; set; }
    public string TitleLocId { get; set; }
    public string Content { get; set; }
    public string ContentLocId { get; set; }
    public DateTime FromDateUTC { get; set; }
    public DateTime EndDateUTC { get; set; }
    public string Hyperlink { get; set; }
    public bool IsEnabled { get; set; }
    public ICollection<InboxMessageReward> InboxMessageRewards { get; set; } = new List<InboxMessageReward>();
    public string[] AccountIds { get; set; }
    public bool ForAllUsers { get; set; }
    public InboxMessageSenderType Sender { get; set; }
    public string[] Params { get; set; }
    public string CreatedBy { get; set; }
    public string LastModifiedBy { get; set; }
    public DateTime? LastModifiedUTC { get; set; }
}

/// <summary>
/// A reward of an inbox message: a reward pool, or an amount of an item.
/// </summary>
public class InboxMessageReward
{
    public string RewardPoolId { get; set; }
    public string ItemId { get; set; }
    public int Amount { get; set; }
}

public class NicknameGameStats
{
    public string Nickname { get; set; }
}
