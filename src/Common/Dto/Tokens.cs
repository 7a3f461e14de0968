namespace Common.Dto.Tokens;

/// <summary>
/// The tokens of the game's wallet: its NFTs and its fungible tokens.
/// </summary>
public class TokensDto
{
    public class NFT
    {
        public bool IsSelected { get; set; }
        public string Collection { get; set; }
        public long Nonce { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Rarity { get; set; }
        public int Level { get; set; }
    }

    public class FTokens
    {
        public string Identifier { get; set; }
        public int Amount { get; set; }
        public decimal Balance { get; set; }
        public string Type { get; set; }
    }
}
