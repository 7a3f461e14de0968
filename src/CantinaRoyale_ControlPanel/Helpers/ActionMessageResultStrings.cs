namespace CantinaRoyale_ControlPanel.Helpers;

/// <summary>
/// The result of a page's last action: a positive and a negative text that ResultMessageComponent shows.
/// </summary>
public class ActionMessageResultStrings
{
    public string PositiveMessage { get; set; } = string.Empty;
    public string NegativeMessage { get; set; } = string.Empty;

    public void ClearResultMsgs()
    {
        PositiveMessage = string.Empty;
        NegativeMessage = string.Empty;
    }

    public bool CheckAreThereAnyErrors() => !string.IsNullOrEmpty(NegativeMessage);
}
