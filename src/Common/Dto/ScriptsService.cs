namespace CantinaRoyale_ControlPanel_Backend.Services;

/// <summary>
/// The scripts that the backend runs on an account.
/// </summary>
public class ScriptsService
{
    /// <summary>
    /// What the Weapons script gives: count weapons of the collection, of star levels between the two.
    /// </summary>
    public class WeaponsScriptData
    {
        public int minStarLevel { get; set; }
        public int maxStarLevel { get; set; }
        public int count { get; set; }
        public string weaponCollection { get; set; }
    }
}
