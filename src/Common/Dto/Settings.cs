namespace Common.Dto.Settings;

/// <summary>
/// Where the game's production and preview WebGL builds are served from.
/// </summary>
public class WebGlSettings
{
    public string BuildUrl { get; set; }
    public string PreviewBuildUrl { get; set; }
}
