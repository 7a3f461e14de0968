/*
 * Fetches the page's permissions on initialization; if the fetch throws, only the error message is
 * logged and the default permissions stay.
 */
using CantinaRoyale_ControlPanel.Sevices;
using Common;
using Microsoft.Extensions.Logging;

namespace CantinaRoyale_ControlPanel.Pages;

public partial class Index
{
    /// <summary>
    /// A default instance keeps this non-null until loading completes or fails.
    /// </summary>
    private ControlPanelPermission permissionsToView = new();

    protected override async Task OnInitializedAsync()
    {
        try
        {
            permissionsToView = await PermissionService.GetPermissions();
        }
        catch (Exception err)
        {
            logger.LogError("[ERROR] /  err: " + err.Message);
        }
        
    }
}
