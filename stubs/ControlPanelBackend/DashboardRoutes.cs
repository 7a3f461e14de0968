// Stand-in for the backend's dashboard routes: the chart data comes from the seed.
namespace ControlPanelBackend;

public static class DashboardRoutes
{
    public static void MapDashboard(this WebApplication app)
    {
        app.MapGet("/dashboard/{name}", (string name, Store store) =>
            store["dashboard"]![name] is { } stats ? Results.Json(stats) : Results.NotFound());
    }
}
