// Stand-in for the VerkoSdk's client models that the pages use.
namespace VerkoSdk.VerkoClient;

public class NFTCharacterShortData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
    public bool IsBorrowed { get; set; }
    public bool IsLended { get; set; }
}
