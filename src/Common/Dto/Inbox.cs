/*
 * Shapes the inbox's exchanges: reward-pool and item name lists, and a lookup by account id or
 * nickname answered as id and nickname pairs.
 */
namespace Common.Dto.Inbox;

public class RewardsPoolsAndItems
{
    public List<string> RewardsPools { get; set; }
    public List<string> Items { get; set; }
}

public record AccountNickname(string AccountId, string Nickname);

public class AccountNicknamesRequested
{
    public List<string> AccountIds { get; set; }
    public List<string> Nicknames { get; set; }
}
