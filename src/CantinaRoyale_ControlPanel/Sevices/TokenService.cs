using System.Text.Json;
using Microsoft.JSInterop;

namespace CantinaRoyale_ControlPanel.Sevices;

/// <summary>
/// Reads the signed-in user's id token where the sign-in library keeps it: the session storage
/// record of this app's authority and client id.
/// </summary>
public class TokenService
{
    private readonly IJSRuntime js;
    private readonly IConfiguration configuration;

    public TokenService(IJSRuntime js, IConfiguration configuration)
    {
        this.js = js;
        this.configuration = configuration;
    }

    /// <summary>
    /// Null when nobody is signed in.
    /// </summary>
    public async Task<string> ReadIdToken()
    {
        var key = $"oidc.user:{configuration["Oidc:Authority"]}:{configuration["control_panel_clientId"]}";
        var user = await js.InvokeAsync<string>("sessionStorage.getItem", key);
        return user == null ? null : JsonDocument.Parse(user).RootElement.GetProperty("id_token").GetString();
    }
}
