namespace Common.Dto.ControPanel.ManualAudit;

/// <summary>
/// A change that staff made by hand to a player's character or weapon; ChangedData is the text of
/// a JSON object of the changed values.
/// </summary>
public class ManualAuditDto
{
    public long TransactionId { get; set; }
    public string Description { get; set; }
    public DateTime DateCreated { get; set; }
    public string IssuerNickname { get; set; }
    public string IssuerAccountId { get; set; }
    public string RecipientNickname { get; set; }
    public string RecipientAccountId { get; set; }
    public string ChangedNft { get; set; }
    public bool IsCharacterChange { get; set; }
    public long WeaponId { get; set; }
    public string ChangedData { get; set; }
}
