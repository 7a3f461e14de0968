/*
 * Tests the control panel shell and its shared pieces: the backend's sign-in endpoints and the
 * principal built from their id token, the header for signed-in and signed-out users, and the menu
 * links. It also covers the stats pages and their flags, the notification component, and the
 * services that read permissions and the stored id token. Most tests render a component through
 * PageTest and assert on markup or on the notification service's messages. The sign-in test
 * instead calls the backend over HTTP with redirects turned off, so it can read the code from the
 * Location header.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Bunit;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Pages;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using DalveNia.ClaimsPrincipalFactory;
using DalveNia.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;

namespace ControlPanel.Tests;

/// <summary>
/// No SignIn is done in the constructor, so a test that never calls it renders as a signed-out
/// user.
/// </summary>
public class ShellTests : PageTest
{
    public ShellTests(Backend backend) : base(backend)
    {
    }

    [Fact]
    public async Task SignIn_TheStandInsTokenGivesTheAppTheUsersRolesAndPermissions()
    {
        // Redirects are off so the answer to the login post stays a redirect whose Location
        // carries the code.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Backend.Url) };
        // The authorize page is a form listing the users that can be picked.
        var form = await http.GetStringAsync("/connect/authorize?client_id=control-panel&redirect_uri=/cb&state=s1&nonce=n1");
        Assert.Contains("admin", form);
        Assert.Contains("viewer", form);

        var signedIn = await http.PostAsync("/connect/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user"] = "acc9", ["client_id"] = "control-panel", ["redirect_uri"] = "/cb", ["state"] = "s1", ["nonce"] = "n1",
        }));
        // Takes the text between "code=" and the next "&" in the redirect address.
        var code = signedIn.Headers.Location!.ToString().Split("code=")[1].Split('&')[0];
        var tokens = await http.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code }));
        var idToken = JsonDocument.Parse(await tokens.Content.ReadAsStringAsync()).RootElement.GetProperty("id_token").GetString();
        // JWT parts are base64url, so - and _ become + and / and the length is padded to a
        // multiple of 4: a 10-character payload gets (10+3)/4*4 = 12, two '=' signs.
        var payload = idToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
        var claims = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
        Assert.Equal("n1", claims["nonce"].GetString());

        // Feeds the token's claims to the app's principal factory as a remote account, naming role
        // and userName as the claims it maps.
        var account = new RemoteUserAccount { AdditionalProperties = claims.ToDictionary(c => c.Key, c => (object)c.Value) };
        var user = await new MultipleRoleClaimsPrincipalFactory<RemoteUserAccount>(null)
            .CreateUserAsync(account, new RemoteAuthenticationUserOptions { RoleClaim = "role", NameClaim = "userName", AuthenticationType = "oidc" });
        Assert.True(user.IsInRole("GameDev"));
        Assert.Equal("admin", user.FindFirst("userName")!.Value);
        // The permissions claim holds the full flag set written as a long number.
        Assert.Equal(((long)Everything).ToString(), user.FindFirst("permissions")!.Value);

        // A code works once; exchanging it a second time is refused with 400.
        var used = await http.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code }));
        Assert.Equal(HttpStatusCode.BadRequest, used.StatusCode);
    }

    [Fact]
    public async Task Header_ShowsTheSignedInUser_AndLogoutSignsOut()
    {
        // The avatar and userName claims feed the header's picture and name.
        SignIn(Everything, new Claim("avatar", "/a.png"), new Claim("userName", "admin"));
        var layout = Render<MainLayout>();

        Assert.Contains("Control Panel - Stage", layout.Markup);
        Assert.Equal("/a.png", layout.Find(".header-avatar img").GetAttribute("src"));
        Assert.Contains("admin", layout.Find(".header-right").TextContent);
        Assert.NotNull(layout.Find(".sidebar"));

        layout.FindAll("button").Single(b => b.TextContent.Contains("Logout")).Click();
        // Logout navigates after asynchronous work, so the address is checked until it changes.
        await Eventually(layout, () => Assert.EndsWith("/authentication/logout", Services.GetRequiredService<NavigationManager>().Uri));
    }

    [Fact]
    public void Header_OffersLoginToASignedOutUser_WithNoSidebar()
    {
        var layout = Render<MainLayout>();

        Assert.Empty(layout.FindAll(".sidebar"));
        layout.FindAll("button").Single(b => b.TextContent.Contains("Login")).Click();
        Assert.EndsWith("/authentication/login", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void NavMenu_LinksEveryPage()
    {
        // Each listed route must appear among the links; extra links are allowed.
        var links = Render<NavMenu>().FindAll("a").Select(a => a.GetAttribute("href")).ToList();

        foreach (var page in new[] { "/", "/spends", "/borrowstats", "/botsstats", "/unityconnectionstats", "/manageUsers", "/manualaudit",
            "/evilusers", "/redisEventSetups", "/preview", "/inboxes", "/sendemail", "/itemmanagement", "/balances",
            "/internalTransactions", "/stage-tokens", "/whitelist", "/servers-configuration" })
        {
            Assert.Contains(page, links);
        }
    }

    /// <summary>
    /// Rows hold the page, the flag that unlocks it, a series label the chart draws, and text that
    /// a refused user sees: some pages redirect home, others show a notice.
    /// </summary>
    public static TheoryData<Type, ControlPanelPermission, string, string> StatsPages => new()
    {
        { typeof(CantinaRoyale_ControlPanel.Pages.Index), ControlPanelPermission.ManageRole, "Active Players", "Homepage" },
        { typeof(Spends), ControlPanelPermission.ViewSpends, "Crowns spent", "You don't have permission to see this page." },
        { typeof(BorrowStats), ControlPanelPermission.ViewStats, "Direct borrows", "You don't have permission to see this page." },
        { typeof(BotsStats), ControlPanelPermission.ViewStats, "Sessions with bots", "Homepage" },
        { typeof(UnityConnectionStats), ControlPanelPermission.UnityConnectionStats, "Relayed", "You don't have permission to see this page." },
    };

    [Theory]
    [MemberData(nameof(StatsPages))]
    public async Task StatsPage_DrawsTheBackendsData_OnlyWithItsFlag(Type page, ControlPanelPermission flag, string series, string denied)
    {
        SignIn(flag);
        var shown = Render(builder => { builder.OpenComponent(0, page); builder.CloseComponent(); });
        // Waits until the backend's data has arrived, marked by a date in it.
        await Eventually(shown, () => Assert.Contains("2026-12-07", shown.Markup));
        Assert.Contains(series, shown.Markup);
        Assert.DoesNotContain(denied, shown.Markup);

        // Every flag except this one, so only the page's own gate can refuse.
        SignIn(Everything & ~flag);
        var refused = Render(builder => { builder.OpenComponent(0, page); builder.CloseComponent(); });
        await Eventually(refused, () => Assert.Contains(denied, refused.Markup));
        // A refused page renders no widget, so it requests no data.
        Assert.Empty(refused.FindComponents<StatWidget>());
    }

    [Fact]
    public async Task UnityConnectionStats_ThePlatformDropdownSwitchesTheChart()
    {
        SignIn(ControlPanelPermission.UnityConnectionStats);
        var page = Render<UnityConnectionStats>();
        await Eventually(page, () => Assert.Equal("/dashboard/GetUnityConnectionAndroidStats", page.FindComponent<StatWidget>().Instance.Route));

        // The widget's Route and Title follow the dropdown with no further wait.
        await page.InvokeAsync(() => page.FindComponent<RadzenDropDown<string>>().Instance.Change.InvokeAsync("WebGL"));

        var widget = page.FindComponent<StatWidget>();
        Assert.Equal("/dashboard/GetUnityConnectionWebGLStats", widget.Instance.Route);
        Assert.Equal("WebGL", widget.Instance.Title);
    }

    [Fact]
    public void Messages_AppearAsNotifications_OncePerText()
    {
        var messages = new ActionMessageResultStrings { PositiveMessage = "Saved" };
        var shown = Render<ResultMessageComponent>(p => p.Add(c => c.Messages, messages));
        // Rendering again with the same messages adds no second notification.
        shown.Render(p => p.Add(c => c.Messages, messages));
        Assert.Single(Notifications, n => n.Detail == "Saved" && n.Severity == NotificationSeverity.Success && n.Summary == "Success!");

        // After clearing, a new negative message shows once as an error.
        messages.ClearResultMsgs();
        messages.NegativeMessage = "Broken";
        shown.Render(p => p.Add(c => c.Messages, messages));
        Assert.Single(Notifications, n => n.Detail == "Broken" && n.Summary == "Error!");
    }

    [Fact]
    public async Task StatWidget_ShowsABackendErrorAsAMessage()
    {
        // The backend does not serve this route, so the widget reports the failure with its title.
        var widget = Render<StatWidget>(p => p.Add(c => c.Title, "Ghosts").Add(c => c.Route, "/dashboard/GetGhosts"));

        await WaitForMessage(widget, "Error while loading Ghosts");
    }

    [Fact]
    public async Task Services_ReadThePermissionsClaimAndTheStoredIdToken()
    {
        SignIn(ControlPanelPermission.ViewStats | ControlPanelPermission.Whitelist);
        // The claim is parsed back to the same two-flag combination.
        Assert.Equal(ControlPanelPermission.ViewStats | ControlPanelPermission.Whitelist, await Services.GetRequiredService<PermissionService>().GetPermissions());
        // TokenService reads the id token from the session storage entry that PageTest sets up.
        Assert.Equal(IdToken, await Services.GetRequiredService<TokenService>().ReadIdToken());

        Auth.SetAuthorized("nobody");
        Auth.SetClaims();
        // Without a permissions claim the service returns the enum's zero value.
        Assert.Equal(new ControlPanelPermission(), await Services.GetRequiredService<PermissionService>().GetPermissions());
    }
}
