/*
 * A player's account record; LastUtcLogin is nullable, so an account may have no login time.
 */
namespace CantinaRoyale.Data.Entities;

/// <summary>
/// A player's game account.
/// </summary>
public class PlayerAccount
{
    public string AccountId { get; set; }
    public string Nickname { get; set; }
    public string AvatarUrl { get; set; }
    public string LastVerkoSessionId { get; set; }
    public DateTime? LastUtcLogin { get; set; }
}
