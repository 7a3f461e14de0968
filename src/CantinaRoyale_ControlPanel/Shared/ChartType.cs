namespace CantinaRoyale_ControlPanel.Shared;

/// <summary>
/// How DynamicStatWidget draws its series; without one it draws columns.
/// </summary>
public enum ChartType
{
    Line
}
