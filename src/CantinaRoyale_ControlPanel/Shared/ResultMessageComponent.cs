using CantinaRoyale_ControlPanel.Helpers;
using Microsoft.AspNetCore.Components;
using Radzen;

namespace CantinaRoyale_ControlPanel.Shared;

/// <summary>
/// A component used to display a positive and/or negative message in Radzen notification
/// from a given ActionMessageResultStrings param.
/// </summary>
public partial class ResultMessageComponent : ComponentBase
{
    [Parameter] public ActionMessageResultStrings Messages { get; set; } = null!;

    /// <summary>
    /// Display a notification from ActionMessageResultStrings object.
    /// </summary>
    /// <param name="msg">Message object containing either positive or negative message</param>
    /// <param name="severity">Notification severity,
    /// Example for positive Notification.Severity.Success or Severity.Info</param>
    /// <param name="title">Notification title text, just a text.</param>
    public void DisplayMessage(
        string? msg,
        NotificationSeverity severity = NotificationSeverity.Error,
        string? title = null)
    {
        // The title argument is always replaced: the summary is "Success!" for Success severity
        // and "Error!" for every other severity, including Info and Warning.
        title = severity == NotificationSeverity.Success ? "Success!" : "Error!";

        // The notification stays for 7000 ms. The fixed position pins it to the top right of the
        // viewport, wherever the page is scrolled.
        NotificationService.Notify(
            new ()
            {
                Severity = severity,
                Summary = title,
                Duration = 7000,
                Style = "position: fixed; width: 350px; right: 25px; top: 75px;",
                Detail = msg,
            });
    }
}
