using Common;
using Microsoft.AspNetCore.Components.Authorization;

namespace CantinaRoyale_ControlPanel.Sevices;

/// <summary>
/// The signed-in user's control panel permissions, read from the "permissions" claim (their sum).
/// </summary>
public class PermissionService
{
    private readonly AuthenticationStateProvider authenticationStateProvider;

    public PermissionService(AuthenticationStateProvider authenticationStateProvider)
    {
        this.authenticationStateProvider = authenticationStateProvider;
    }

    /// <summary>
    /// No flags when the claim is missing.
    /// </summary>
    public async Task<ControlPanelPermission> GetPermissions()
    {
        var state = await authenticationStateProvider.GetAuthenticationStateAsync();
        var claim = state.User.FindFirst("permissions")?.Value;
        return claim == null ? new() : (ControlPanelPermission)long.Parse(claim);
    }
}
