namespace CantinaRoyale_ControlPanel.Sevices;

/// <summary>
/// Tells the NavMenu that the game-data versions changed, so that it lists them again.
/// </summary>
public class NavigationUpdaterService
{
    public event Action VersionsChanged;

    public void UpdateVersions() => VersionsChanged?.Invoke();
}
