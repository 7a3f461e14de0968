// Stand-in for the backend's game-data routes: versions of CSV tables, their localization, the
// spreadsheets they are imported from (seeded, as Google Sheets is not reached), the event setups
// kept in Redis, the WebGL build settings and the game page.
using System.Text.Json;
using Common.Data.Entities;
using Common.Dto.ControPanel.GameData;
using Common.Dto.GameData;
using Common.Dto.Settings;
using VerkoSdk;

namespace ControlPanelBackend;

public static class GameDataRoutes
{
    private const string LocalizationKey = "Localization";

    public static void MapGameData(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var versions = store.Get<Dictionary<string, Dictionary<string, GameData>>>("gameData");
        var spreadsheets = store.List<CurrentSpreadsheetsDto>("currentSpreadsheets");
        var sheets = store.Get<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>("spreadsheets");
        var localizationSheets = store.Get<Dictionary<string, List<List<string>>>>("localizationSheets");
        var disabledVersions = store.List<string>("disabledEventVersions");
        // The event setups come from the seed store here, and this stub contacts no Redis server.
        var events = store.Get<Dictionary<string, Dictionary<string, RedisEventSetupValue>>>("events");
        var webGl = store.Get<WebGlSettings>("webGlSettings");

        Dictionary<string, GameData> Version(string version) => versions.TryGetValue(version, out var tables) ? tables : versions[version] = new();

        void Save(string version, string key, string csv, string source)
        {
            var table = Version(version).TryGetValue(key, out var stored) ? stored : Version(version)[key] = new GameData();
            table.Value = csv;
            table.IsModified = source == null;
            table.UtcModified = DateTime.UtcNow;
            if (source != null)
            {
                table.CurrentSpreadsheetId = source;
                table.UtcUpdatedBySource = DateTime.UtcNow;
                spreadsheets.RemoveAll(s => s.Version == version && s.IsLocalization == (key == LocalizationKey));
                spreadsheets.Add(new CurrentSpreadsheetsDto { Version = version, SpreadsheetId = source, IsLocalization = key == LocalizationKey });
            }
        }

        List<CompGameDataTables> Compare(CreateOrUpdateVersionTablesDto dto)
        {
            var stored = Version(dto.Version).Where(t => t.Key != LocalizationKey).ToDictionary(t => t.Key, t => t.Value.Value);
            return dto.Tables.Select(t => new CompGameDataTables
            {
                Key = t.Key,
                State = !stored.TryGetValue(t.Key, out var old) ? EnumCrudState.Create : old == t.Value ? EnumCrudState.NoModification : EnumCrudState.Update,
                Old = old,
                New = t.Value,
            }).Concat(stored.Keys.Except(dto.Tables.Keys).Select(k => new CompGameDataTables { Key = k, State = EnumCrudState.Delete, Old = stored[k] })).ToList();
        }

        app.MapGet("/gamedata/getallkeys", (string version) =>
            versions.TryGetValue(version, out var tables) ? Results.Json(tables.Keys.Where(k => k != LocalizationKey)) : Results.NotFound());
        app.MapGet("/gamedata/getcsv", (string version, string key) =>
            versions.TryGetValue(version, out var tables) && tables.TryGetValue(key, out var table) ? Results.Json(table) : Results.NotFound());
        app.MapGet("/gamedata/getcurrentspreadsheets", () => spreadsheets);
        app.MapPost("/gamedata/setcsv", (string version, KeyValuePair<string, string> table) =>
        {
            Save(version, table.Key, table.Value, null);
            return new GameDataSaveResult { PositiveMessage = $"{table.Key} saved" };
        });
        app.MapPost("/gamedata/setcsvwithsource", (string version, string source, KeyValuePair<string, string> table) =>
        {
            Save(version, table.Key, table.Value, source ?? "");
            return new GameDataSaveResult { PositiveMessage = $"{table.Key} saved" };
        });
        app.MapGet("/gamedata/deletecsv", (string version, string key) =>
            versions.TryGetValue(version, out var tables) && tables.Remove(key) ? Results.Ok() : Results.NotFound());
        app.MapGet("/gamedata/deleteversion", (string version) =>
        {
            spreadsheets.RemoveAll(s => s.Version == version);
            return versions.Remove(version) ? Results.Ok() : Results.NotFound();
        });
        app.MapGet("/gamedata/addnewgamedataversion", (string from, string to) =>
        {
            if (!versions.TryGetValue(from, out var tables) || versions.ContainsKey(to))
            {
                return Results.BadRequest();
            }

            versions[to] = tables.ToDictionary(t => t.Key, t => JsonSerializer.Deserialize<GameData>(JsonSerializer.Serialize(t.Value)));
            return Results.Ok();
        });
        app.MapGet("/gamedata/GetAllVersionSpreadsheets", (string pageName, string spreadsheetId) =>
            sheets.TryGetValue(spreadsheetId, out var pages) && pages.TryGetValue(pageName, out var tables) ? tables : new Dictionary<string, string>());
        app.MapPost("/gamedata/GetComparisonListOnVersionTables", (CreateOrUpdateVersionTablesDto dto) => Compare(dto));
        app.MapPost("/gamedata/CreateOrUpdateVersionTables", (CreateOrUpdateVersionTablesDto dto) =>
        {
            var changes = Compare(dto);
            foreach (var change in changes)
            {
                if (change.State == EnumCrudState.Delete)
                {
                    Version(dto.Version).Remove(change.Key);
                }
                else
                {
                    Save(dto.Version, change.Key, change.New, dto.Source);
                }
            }

            return changes.ToDictionary(c => c.Key, c => c.State.ToString());
        });
        app.MapGet("/gameData/getLocalizations", (string spreadsheetId) =>
            localizationSheets.TryGetValue(spreadsheetId, out var rows) ? Results.Json(rows) : Results.NotFound($"Spreadsheet {spreadsheetId} not found"));

        app.MapGet("/redis/get-event-versions-data", () =>
            new OperationResult<Dictionary<string, bool>> { Data = versions.Keys.ToDictionary(v => v, v => !disabledVersions.Contains(v)) });
        app.MapGet("/redis/get-events-data", (string version) => new OperationResult<List<KeyValuePair<string, string>>>
        {
            Data = (events.TryGetValue(version, out var setups) ? setups : new()).Select(e => KeyValuePair.Create(e.Key, JsonSerializer.Serialize(e.Value))).ToList(),
        });

        app.MapGet("/gameadmin/get-current-webgl-settings", () => webGl);
        app.MapPost("/gameadmin/update-webgl-settings", (WebGlSettings settings) =>
        {
            webGl.BuildUrl = settings.BuildUrl;
            webGl.PreviewBuildUrl = settings.PreviewBuildUrl;
        });
        app.MapGet("/game", (string buildUrl) => Results.Content(
            $"<!DOCTYPE html><html><body><h3>Game (stand-in)</h3><p>Build: {System.Net.WebUtility.HtmlEncode(buildUrl ?? webGl.BuildUrl)}</p></body></html>", "text/html"));
    }
}
