/*
 * Starts the browser-hosted control panel: creates the WebAssembly host, mounts the root
 * components, registers services through AddServices and runs the built host.
 */
using CantinaRoyale_ControlPanel;
using CantinaRoyale_ControlPanel.Sevices;
using DalveNia.ClaimsPrincipalFactory;
using DalveNia.Interfaces;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Radzen;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");
// Registrations live in the static AddServices, so they can be given any service collection and
// configuration; here they get the host's own.
Program.AddServices(builder.Services, builder.Configuration);
await builder.Build().RunAsync();

public partial class Program
{
    /// <summary>
    /// The app's services: Radzen's, the OIDC sign-in with one claim per role, and the app's own.
    /// </summary>
    public static void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddRadzenComponents();
        services.AddOidcAuthentication(options =>
        {
            options.ProviderOptions.Authority = configuration["Oidc:Authority"];
            // This key sits at the configuration root, not under Oidc; TokenService joins this
            // value and the authority into its session storage key, so both must stay in step.
            options.ProviderOptions.ClientId = configuration["control_panel_clientId"];
            options.ProviderOptions.ResponseType = "code";
            options.UserOptions.RoleClaim = "role";
        }).AddAccountClaimsPrincipalFactory<MultipleRoleClaimsPrincipalFactory<RemoteUserAccount>>();
        services.AddCascadingAuthenticationState();
        // In WebAssembly a scoped service is one instance for the whole app, so
        // NavigationUpdaterService's event reaches every subscriber.
        services.AddScoped<PermissionService>();
        services.AddScoped<TokenService>();
        services.AddScoped<NavigationUpdaterService>();
        services.AddScoped<ICookie, CookieService>();
    }
}
