// Stand-in for the control panel's backend: builds the one process that serves the app, the
// sign-in and every route that the pages call.
using Microsoft.AspNetCore.OData;

namespace ControlPanelBackend;

public static class StandIn
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(StandIn).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddOData(o => o.EnableAll());
        builder.Services.AddSingleton(new Store(Path.Combine(AppContext.BaseDirectory, "data.json")));

        var app = builder.Build();
        app.UseBlazorFrameworkFiles();
        app.UseStaticFiles();
        // Routing runs after the files, so that the fallback below takes only what no file answers.
        app.UseRouting();
        app.MapSignIn();
        app.MapDashboard();
        app.MapUsers();
        app.MapGameData();
        app.MapLiveOps();
        app.MapWeb3Servers();
        // Every path, also one whose last part holds a dot (/gamedata/1.0.0), is a page of the app.
        app.MapFallbackToFile("{*path}", "index.html");
        return app;
    }
}
