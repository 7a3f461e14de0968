// Stand-in for the VerkoSdk's wallet models that the pages use.
namespace VerkoSdk.ApiModels
{
    public class BalanceDto
    {
        public long Id { get; set; }
        public DateTime UpdatedAt { get; set; }
        public decimal Amount { get; set; }
        public string UserId { get; set; }
        public string Message { get; set; }
        public string Token_Id { get; set; }
        public string Nonce { get; set; }
    }

    public class BalancesResponseDto
    {
        public List<BalanceDto> Balances { get; set; }
        public int Count { get; set; }
    }
}

namespace VerkoSdk.ApiModels.SendTokensDto
{
    /// <summary>
    /// A token to send: an NFT of a collection by its nonce, or an amount of a fungible token.
    /// </summary>
    public class TokenDto
    {
        public string Token { get; set; }
        public string Type { get; set; }
        public long Nonce { get; set; }
        public decimal Amount { get; set; }
    }

    public class SendTokenResultDto
    {
        public string hash { get; set; }
    }
}
