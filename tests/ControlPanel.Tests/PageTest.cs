using System.Security.Claims;
using Bunit;
using Bunit.TestDoubles;
using Common;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Radzen;

namespace ControlPanel.Tests;

/// <summary>
/// Renders pages with the services that Program.cs registers and the app's own settings, pointed at
/// the stand-in backend; the signed-in user and the stored id token are bUnit's fakes.
/// </summary>
[Collection("backend")]
public abstract class PageTest : BunitContext
{
    protected const string IdToken = "test-id-token";
    protected const ControlPanelPermission Everything = (ControlPanelPermission)33554431;

    protected Backend Backend { get; }
    protected IConfiguration Configuration { get; }
    protected BunitAuthorizationContext Auth { get; }

    protected PageTest(Backend backend)
    {
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Backend = backend;
        Configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "app.appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Domains:Control_Panel_Backend_Url"] = backend.Url,
                ["Domains:Identity"] = backend.Url,
                ["Domains:Game_Server_Url"] = backend.Url + "/game",
            })
            .Build();
        Services.AddSingleton(Configuration);
        Program.AddServices(Services, Configuration);
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.Setup<Radzen.Blazor.Rendering.Rect>("Radzen.createChart", _ => true).SetResult(new() { Width = 800, Height = 400 });
        JSInterop.Setup<string>("sessionStorage.getItem", $"oidc.user:{Configuration["Oidc:Authority"]}:{Configuration["control_panel_clientId"]}")
            .SetResult($"{{\"id_token\":\"{IdToken}\"}}");
        Auth = AddAuthorization();
    }

    /// <summary>
    /// Points the pages at a closed port, as if the backend were down, or back at the stand-in.
    /// </summary>
    protected void BackendDown() => Configuration["Domains:Control_Panel_Backend_Url"] = "http://127.0.0.1:1";

    protected void BackendUp() => Configuration["Domains:Control_Panel_Backend_Url"] = Backend.Url;

    protected void SignIn(ControlPanelPermission permissions, params Claim[] claims)
    {
        Auth.SetAuthorized("admin");
        Auth.SetRoles("GameDev");
        Auth.SetClaims(claims.Append(new Claim("permissions", ((long)permissions).ToString())).ToArray());
    }

    /// <summary>
    /// Sets an input component's value as a user would: its ValueChanged, then its Change.
    /// </summary>
    protected static async Task Choose<T>(IRenderedComponent<T> page, IComponent input, object value) where T : IComponent
    {
        foreach (var name in new[] { "ValueChanged", "Change" })
        {
            dynamic callback = input.GetType().GetProperty(name)!.GetValue(input);
            await page.InvokeAsync(() => (Task)callback.InvokeAsync((dynamic)value));
        }
    }

    protected static void Click<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").Last(b => (b.QuerySelector(".rz-button-text")?.TextContent ?? b.TextContent).Trim() == text).Click();

    /// <summary>
    /// Waits up to ten seconds for the condition, for what shows outside the page's own markup:
    /// notifications, or the stand-in's data.
    /// </summary>
    protected static async Task Until(Func<Task<bool>> condition, Func<string> failure)
    {
        for (var tries = 100; !await condition(); tries--)
        {
            Assert.True(tries > 0, failure());
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Retries the check on the page's renderer until it passes, for ten seconds at most.
    /// </summary>
    protected static async Task Eventually<T>(IRenderedComponent<T> page, Action check) where T : IComponent
    {
        for (var tries = 100; ; tries--)
        {
            try
            {
                await page.InvokeAsync(check);
                return;
            }
            catch (Exception) when (tries > 0)
            {
                await Task.Delay(100);
            }
        }
    }

    protected Task WaitForMessage<T>(IRenderedComponent<T> page, Func<string, bool> text) where T : IComponent =>
        Until(() => page.InvokeAsync(() => Notifications.Any(n => n.Detail != null && text(n.Detail))),
            () => "No such message; shown: " + string.Join(" | ", Notifications.Select(n => n.Detail)));

    protected Task WaitForMessage<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        WaitForMessage(page, detail => detail == text);

    protected IEnumerable<NotificationMessage> Notifications => Services.GetRequiredService<NotificationService>().Messages;
}
