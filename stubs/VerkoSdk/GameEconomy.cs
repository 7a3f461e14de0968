// Stand-in for the VerkoSdk's game-economy models that the pages use.
namespace VerkoSdk.ApiModels.GameEconomy;

public class PlayerItem
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Category { get; set; }
    public decimal Quantity { get; set; }
}
