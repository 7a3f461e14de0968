/*
 * Holds the game's queued token movements for listing: each row keeps the amount, the owner's id,
 * its queue and chain state, its hash, its send time and its retry count. Each row names its token
 * twice, by the TokenId string and by a nested TokenRef, and the list type adds a Count.
 */
namespace Common.Dto.Transactions;

/// <summary>
/// A token movement that the game queued for the blockchain, with its state there.
/// </summary>
public class InternalTransactionsDto
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal Amount { get; set; }
    public string User_Id { get; set; }
    public string Nonce { get; set; }
    public string Description { get; set; }
    public string Type { get; set; }
    public string Status { get; set; }
    public string ChainTxHash { get; set; }
    public DateTime? SentAt { get; set; }
    public int Retries { get; set; }
    public string QueueStatus { get; set; }
    public string TokenId { get; set; }
    public TokenRef Token { get; set; }
}

public class TokenRef
{
    public string Id { get; set; }
}

public class InternalTransactionsListDto
{
    public List<InternalTransactionsDto> Transactions { get; set; }
    public int Count { get; set; }
}
