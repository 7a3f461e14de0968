using Bunit;
using CantinaRoyale_ControlPanel.Pages;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using Common.Dto.ControPanel.GameData;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;
using System.Net.Http.Json;
using GameDataPage = CantinaRoyale_ControlPanel.Pages.GameData;

namespace ControlPanel.Tests;

public class GameDataTests : PageTest
{
    /// <summary>
    /// Signs in with every permission before any page is rendered; the last test narrows the set
    /// again with its own SignIn calls.
    /// </summary>
    public GameDataTests(Backend backend) : base(backend)
    {
        SignIn(Everything);
    }

    /// <summary>
    /// The "Data was modified at" text shows only once a table of the version has loaded, so
    /// callers always act on a filled page.
    /// </summary>
    private async Task<IRenderedComponent<GameDataPage>> OpenVersion(string version)
    {
        var page = Render<GameDataPage>(p => p.Add(c => c.version, version));
        await Eventually(page, () => Assert.Contains("Data was modified at", page.Markup));
        return page;
    }

    /// <summary>
    /// The confirmation dialog opens after the click that asks for it, so the click on its "Yes"
    /// button is retried in Eventually.
    /// </summary>
    private static async Task Confirm<T>(IRenderedComponent<T> page) where T : IComponent =>
        await Eventually(page, () => Click(page, "Yes"));

    /// <summary>
    /// Values fill the dialog's inputs and textareas in document order; with fewer values than
    /// fields the rest keep their defaults, and with none the form is submitted as it opened, as
    /// the spreadsheet import and "Load from sheet" do.
    /// </summary>
    private static async Task FillDialog<T>(IRenderedComponent<T> page, params string[] values) where T : IComponent
    {
        await Eventually(page, () => Assert.NotEmpty(page.FindAll(".rz-dialog form")));
        // Looks each field up again on every call, so an event that re-renders the form acts on
        // the current element.
        AngleSharp.Dom.IElement Input(int i) => page.FindAll(".rz-dialog form input, .rz-dialog form textarea")[i];
        for (var i = 0; i < values.Length; i++)
        {
            // A field bound on oninput also gets the value through Input, and every field then
            // gets Change, so both kinds of binding see it.
            if (Input(i).HasAttribute("blazor:oninput"))
            {
                Input(i).Input(values[i]);
            }

            Input(i).Change(values[i]);
        }

        page.Find(".rz-dialog form").Submit();
    }

    /// <summary>
    /// Reads the CSV of one key straight from the backend, bypassing the page; a failed response
    /// gives null, which later tests use to prove a table or localization was deleted.
    /// </summary>
    private async Task<string> StoredCsv(string version, string key)
    {
        using var http = new HttpClient();
        var response = await http.GetAsync($"{Backend.Url}/gamedata/getcsv?version={version}&key={key}");
        return response.IsSuccessStatusCode ? Newtonsoft.Json.JsonConvert.DeserializeObject<Common.Data.Entities.GameData>(await response.Content.ReadAsStringAsync())!.Value : null;
    }

    [Fact]
    public async Task GameData_ShowsTheVersionsTables_AndSwitchesBetweenThem()
    {
        var page = await OpenVersion("1.0.0");
        Assert.Contains("Game Data v1.0.0", page.Markup);
        Assert.Contains("sheet-main", page.Markup);
        Assert.Contains("Sword", page.Markup);
        // No element holds the bare text "decimal", so the row of column types is not shown as a
        // cell.
        Assert.DoesNotContain(">decimal<", page.Markup);

        await Choose(page, page.FindComponent<RadzenDropDown<string>>().Instance, "Weapons");
        await Eventually(page, () => Assert.Contains("damage", page.Markup));
        Assert.Contains("2.5", page.Markup);

        // Re-rendering with another version must reload the page: 1.1.0 has no source information
        // and its table dropdown lacks Weapons; Data is cast so that the string overload of
        // DoesNotContain applies.
        page.Render(p => p.Add(c => c.version, "1.1.0"));
        await Eventually(page, () => Assert.Contains("No source information about this version", page.Markup));
        Assert.DoesNotContain("Weapons", (IEnumerable<string>)page.FindComponent<RadzenDropDown<string>>().Instance.Data);
    }

    [Fact]
    public async Task GameData_EditsAddsAndDeletesRows_ThenSavesTheTable()
    {
        var page = await OpenVersion("1.1.0");
        // The first new row is dropped with "close"; only the second, filled with id 3, Bow and an
        // unparsable price, is kept with "check".
        Click(page, "Add New Element");
        await Eventually(page, () => Click(page, "close"));
        Click(page, "Add New Element");
        await Eventually(page, () => page.FindAll(".rz-data-row input")[0].Change("3"));
        page.FindAll(".rz-data-row input")[1].Change("Bow");
        page.FindAll(".rz-data-row input")[2].Change("not a price");
        Click(page, "check");

        // The second button of Shield's row opens it for editing, giving it inputs; the first
        // button of that editing row then deletes it once confirmed.
        page.FindAll("tr").First(r => r.TextContent.Contains("Shield")).QuerySelectorAll("button")[1].Click();
        await Eventually(page, () => page.FindAll("tr").First(r => r.QuerySelector("input") != null).QuerySelector("button")!.Click());
        await Confirm(page);
        await Eventually(page, () => Assert.DoesNotContain("Shield", page.Markup));
        // Once the edit is over, the last "Add New Element" button is enabled again.
        Assert.False(page.FindAll("button").Last(b => b.TextContent.Contains("Add New Element")).HasAttribute("disabled"));

        Click(page, "Save changes to Items");
        await Confirm(page);
        await WaitForMessage(page, "Items saved");
        // The invalid price ends as an empty field ("3,Bow,"), rows are joined by "\n", and no
        // newline follows the last row.
        Assert.Equal("id,name,price\nint,string,decimal\n1,Sword,9.5\n3,Bow,", await StoredCsv("1.1.0", "Items"));
    }

    [Fact]
    public async Task GameData_AddsATableFromCsv_RefusingAMalformedOne()
    {
        var page = await OpenVersion("1.1.0");
        Click(page, "Add New Table");
        // The types row names one type for two columns, so the dialog reports the mismatch and
        // stays open for the second FillDialog.
        await FillDialog(page, "Perks", "id,perk\nint\n1,Fast");
        await Confirm(page);
        await Eventually(page, () => Assert.Contains("Different amount of columns and data types for them", page.Find(".rz-dialog").TextContent));

        await FillDialog(page, "Perks", "sep=;\nid;perk\nint;string\n1;Fast");
        await Confirm(page);
        await Eventually(page, () => Assert.Contains("Save changes to Perks", page.Markup));
        // A table using a "sep=;" line and semicolons is stored exactly as entered, sep line
        // included.
        Assert.Equal("sep=;\nid;perk\nint;string\n1;Fast", await StoredCsv("1.1.0", "Perks"));
    }

    [Fact]
    public async Task GameData_CopiesATableUnderAnotherName_ShowsItsCsv_AndDeletesIt()
    {
        var page = await OpenVersion("1.0.0");
        Click(page, "Edit Items");
        await FillDialog(page, "Goods");
        await Confirm(page);
        await Eventually(page, () => Assert.Contains("Save changes to Goods", page.Markup));
        // Renaming through "Edit Items" stores a copy under the new name, whose CSV equals the
        // original's.
        Assert.Equal(await StoredCsv("1.0.0", "Items"), await StoredCsv("1.0.0", "Goods"));

        Click(page, "Get Csv Raw String");
        await Eventually(page, () => Click(page, "Copy csv to clipboard"));
        // The copy button is checked through the one recorded call to
        // navigator.clipboard.writeText, whose argument must start with the header row.
        var copied = JSInterop.Invocations["navigator.clipboard.writeText"].Single();
        Assert.StartsWith("id,name,price", (string)copied.Arguments[0]!);
        // The CSV dialog is closed through DialogService directly before the next click.
        Services.GetRequiredService<DialogService>().Close();

        Click(page, "Delete Goods");
        await Confirm(page);
        await Eventually(page, () => Assert.Contains("Save changes to Items", page.Markup));
        Assert.Null(await StoredCsv("1.0.0", "Goods"));
    }

    [Fact]
    public async Task GameData_ClonesAVersion_IntoTheNavMenu_AndDeletesIt()
    {
        // The menu is rendered in the same test context before the clone, so it must pick up the
        // added and removed version without a new render.
        var menu = Render<NavMenu>();
        var page = await OpenVersion("1.1.0");
        Click(page, "Clone to new version");
        await FillDialog(page, "2.0.0");
        await Confirm(page);
        await Eventually(menu, () => Assert.Contains("/gamedata/2.0.0", menu.Markup));

        var clone = await OpenVersion("2.0.0");
        Click(clone, "Delete version");
        await Confirm(clone);
        await Eventually(menu, () => Assert.DoesNotContain("/gamedata/2.0.0", menu.Markup));
        // Deleting the open version leaves the navigation at the base uri.
        Assert.Equal(Services.GetRequiredService<NavigationManager>().BaseUri, Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task GameData_ImportsAVersionFromItsSpreadsheet_AfterShowingTheChanges()
    {
        using (var http = new HttpClient())
        {
            // Seeds Items of 1.0.0 over HTTP with the row "7,Dup,1" twice, so the comparison below
            // can show whether duplicates are kept.
            var items = new KeyValuePair<string, string>("Items", "id,name,price\nint,string,decimal\n1,Sword,9.5\n7,Dup,1\n7,Dup,1\n2,Shield,4");
            (await http.PostAsJsonAsync($"{Backend.Url}/gamedata/setcsv?version=1.0.0", items)).EnsureSuccessStatusCode();
        }

        var page = await OpenVersion("1.0.0");
        Click(page, "Change version from spreadsheet");
        await FillDialog(page);
        await Eventually(page, () => Assert.Contains("Perks - Create", page.FindAll(".rz-dialog").Last().TextContent));
        Assert.Contains("Items - Update", page.FindAll(".rz-dialog").Last().TextContent);

        Click(page, "Compare");
        await Eventually(page, () => Assert.Contains("9.5", page.FindAll(".rz-dialog").Last().TextContent));
        // Both duplicate rows appear in the comparison, so it does not merge equal rows.
        Assert.Equal(2, page.FindAll(".rz-dialog").Last().QuerySelectorAll("tr").Count(r => r.TextContent.Contains("7,Dup,1")));
        // The two Close calls shut the comparison dialog and the list of changes before the import
        // is confirmed.
        Services.GetRequiredService<DialogService>().Close();
        Services.GetRequiredService<DialogService>().Close();

        await Confirm(page);
        await Eventually(page, () => Assert.Contains("Version tables updated", page.Markup));
        // The imported Perks table is stored with its comma-separated header and types rows.
        Assert.Equal("id,perk\nint,string\n1,Fast", await StoredCsv("1.0.0", "Perks"));
    }

    [Fact]
    public void GameData_ChecksTheTable_AndPicksTheRowClassByColumnCount()
    {
        var page = Render<GameDataPage>(p => p.Add(c => c.version, "1.0.0"));
        // IsTableValid is private, so it is called by reflection with a KeyValue of table name and
        // CSV text; the result is read through dynamic as either an error message or the checked
        // CSV in Data.Value.
        var check = typeof(GameDataPage).GetMethod("IsTableValid", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        string Check(string csv)
        {
            dynamic result = check.Invoke(page.Instance, new object[] { new DalveNia.Helpers.KeyValue<string, string>("T", csv) })!;
            return result.IsError ? result.Message : result.Data.Value;
        }

        // Covers, in order, a space in a header, an unknown type, a row with one field too many
        // and an unparsable int.
        Assert.Equal("Headers contain bad characters", Check("i d,name\nint,string"));
        Assert.Equal("Cannot convert number to any type", Check("id,name\nnumber,string"));
        Assert.Equal("Amount of columns differs from headers in line: 1,a,b", Check("id,name\nint,string\n1,a,b"));
        Assert.Equal("Cannot parse x to type Int", Check("id,name\nint,string\nx,a"));
        // Input lines ending in "\r\n" come back joined by "\n", and the trailing line ",\n" of
        // empty fields is dropped.
        Assert.Equal("id,flag\nint,bool\n1,true", Check("id,flag\r\nint,bool\r\n1,true\r\n,\n"));
        Assert.Equal("id,price\nint,decimal\n1,-1.5", Check("id,price\nint,decimal\n1,-1.5"));
        // Thirty-one columns are refused, so 30 is the most a table may have, which matches the 30
        // properties of the largest row class checked below.
        Assert.Equal("Tables can have at most 30 columns", Check(string.Join(",", Enumerable.Range(0, 31).Select(i => "c" + i)) + "\n" + string.Join(",", Enumerable.Repeat("int", 31))));

        var row = new GameDataDtoWithThreeParameters { Column1 = "1", Column2 = "Bow", Column3 = "2.5" };
        var header = row.GetCSVInstance();
        Assert.IsType<GameDataDtoWithThreeParameters>(header);
        // With ";" as separator, the filled row gives "1;Bow;2.5" and the empty instance from
        // GetCSVInstance gives ";;", each ending in Environment.NewLine.
        Assert.Equal($"1;Bow;2.5{Environment.NewLine};;{Environment.NewLine}", row.ConvertToCsv(new List<ICSVFile> { row, header }, ";").ToString());
        Assert.Equal(30, typeof(GameDataDtoWithThirtyParameters).GetProperties().Length);
    }

    [Fact]
    public async Task Localization_ShowsSortsAndFiltersTheTable()
    {
        var page = Render<LocalizationSheet>(p => p.Add(c => c.version, "1.0.0"));
        await Eventually(page, () => Assert.Contains("Au revoir", page.Markup));

        var grid = page.FindComponent<RadzenDataGrid<Dictionary<string, string>>>();
        // The grid is sorted and filtered through its own expression and column filter, and the
        // View is checked rather than the markup.
        await page.InvokeAsync(() => grid.Instance.OrderBy("it[\"en\"]"));
        Assert.Equal("k2", grid.Instance.View.First()["ID"]);
        var en = grid.Instance.ColumnsCollection.Single(c => c.Title == "en");
        await page.InvokeAsync(() => { en.SetFilterValue("Hi"); return grid.Instance.Reload(); });
        Assert.Equal("k1", grid.Instance.View.Single()["ID"]);

        // Switching to a version without localization shows the notice and clears the previous
        // rows.
        page.Render(p => p.Add(c => c.version, "1.1.0"));
        await WaitForMessage(page, "Localization does not exist yet");
        Assert.DoesNotContain("Au revoir", page.Markup);
    }

    [Fact]
    public async Task Localization_LoadsASheetOrTheStore_SavesToAnotherVersion_AndDeletes()
    {
        // Adds a sheet to the backend's store object itself; Store.Get hands out the same
        // dictionary the routes read, so the page can load the sheet by name.
        Backend.App.Services.GetRequiredService<ControlPanelBackend.Store>().Get<Dictionary<string, List<List<string>>>>("localizationSheets")["sheet-long-row"] =
            new() { new() { "ID", "de" }, new() { "k1", "Hallo", "extra" } };
        var page = Render<LocalizationSheet>(p => p.Add(c => c.version, "1.0.0"));
        await Eventually(page, () => Assert.Contains("Au revoir", page.Markup));
        Click(page, "Load from sheet");
        await FillDialog(page, "sheet-long-row");
        // A row with more cells than the header ("extra" in a two-column sheet) fails with an
        // out-of-range message, and the table already shown stays as it was.
        await WaitForMessage(page, m => m.Contains("out of range"));
        Assert.Contains("Au revoir", page.Markup);
        Click(page, "Load from sheet");
        await FillDialog(page);
        await Eventually(page, () => Assert.Contains("Victoire", page.Markup));
        // Loading from the DB again replaces the sheet's rows, dropping the Victoire row; the
        // sheet is then loaded once more for saving.
        Click(page, "Load from DB v1.0.0");
        await Eventually(page, () => Assert.DoesNotContain("Victoire", page.Markup));
        Click(page, "Load from sheet");
        await FillDialog(page);
        await Eventually(page, () => Assert.Contains("Victoire", page.Markup));

        Click(page, "Load to DB");
        await FillDialog(page, "1.1.0");
        await Confirm(page);
        await WaitForMessage(page, "Localization saved");
        // Saving to 1.1.0 writes a types row of strings for every column and leaves an empty field
        // where k2 has no French text.
        Assert.Equal("ID,en,fr\nstring,string,string\nk1,Hello,Bonjour\nk2,Bye,\nk3,Win,Victoire", await StoredCsv("1.1.0", "Localization"));

        var other = Render<LocalizationSheet>(p => p.Add(c => c.version, "1.1.0"));
        await Eventually(other, () => Assert.Contains("Victoire", other.Markup));
        Click(other, "Delete from DB v1.1.0");
        await Confirm(other);
        await WaitForMessage(other, "Localization does not exist yet");
        Assert.Null(await StoredCsv("1.1.0", "Localization"));
    }

    [Fact]
    public async Task RedisEventSetups_ShowsAVersionsEventsAndTheirSetups()
    {
        var page = Render<RedisEventSetups>();
        await Eventually(page, () => Assert.Contains("1.0.0", page.Markup));
        Assert.DoesNotContain("Is Enabled", page.Markup);
        Click(page, "show disabled GameData versions");
        await Eventually(page, () => Assert.Contains("Is Enabled", page.Markup));

        page.FindAll("tr").First(r => r.TextContent.Contains("1.0.0")).QuerySelector("button")!.Click();
        await Eventually(page, () => Assert.Contains("Summer event", page.Markup));
        page.FindAll("tr").First(r => r.TextContent.Contains("Summer event")).QuerySelector("button")!.Click();
        await Eventually(page, () => Assert.Contains("Kills", page.Markup));
        Assert.Contains("s1", page.Markup);

        // With the backend down, a fresh render reports the refused connection but still shows the
        // toggle for disabled versions.
        BackendDown();
        var failed = Render<RedisEventSetups>();
        await WaitForMessage(failed, m => m.Contains("refused"));
        Assert.Contains("show disabled GameData versions", failed.Markup);
    }

    [Fact]
    public async Task Preview_UpdatesAndSwapsTheBuildUrls_AndOpensTheGame()
    {
        var page = Render<Preview>();
        await Eventually(page, () => Assert.Contains("Update PREproduction url", page.Markup));
        var preview = page.FindComponents<RadzenTextBox>().Last();
        preview.Find("input").Change("not a url");
        Click(page, "Update PREproduction url");
        // A value that is not a url is rejected before anything is saved.
        await WaitForMessage(page, "Invalid preview url");

        preview.Find("input").Change("http://localhost:5080/builds/next/");
        Click(page, "Update PREproduction url");
        await WaitForMessage(page, "Successfuly update preview url");

        Click(page, "Go to PREproduction build");
        // The preview url goes into the BuildUrl query string escaped, with ":" as %3A and "/" as
        // %2F.
        Assert.Equal($"{Backend.Url}/game?BuildUrl=http%3A%2F%2Flocalhost%3A5080%2Fbuilds%2Fnext%2F", JSInterop.Invocations["open"].Last().Arguments[0]);

        BackendDown();
        Click(page, "Swap PREproduction to production build url");
        await WaitForMessage(page, m => m.Contains("refused"));
        // A failed swap leaves the preview box as it was and raises no success message.
        Assert.Equal("http://localhost:5080/builds/next/", page.FindComponents<RadzenTextBox>().Last().Instance.Value);
        Assert.DoesNotContain(Notifications, n => n.Detail == "Successfuly swaped and saved");

        BackendUp();
        Click(page, "Swap PREproduction to production build url");
        await WaitForMessage(page, "Successfuly swaped and saved");
        var reloaded = Render<Preview>();
        // After the swap, a new render shows the former preview url in the first text box, the
        // production one, and opening production adds no BuildUrl.
        await Eventually(reloaded, () => Assert.Equal("http://localhost:5080/builds/next/", reloaded.FindComponents<RadzenTextBox>().First().Instance.Value));
        Click(reloaded, "Go to production build");
        Assert.Equal($"{Backend.Url}/game", JSInterop.Invocations["open"].Last().Arguments[0]);
    }

    [Fact]
    public async Task GameDataPages_WithoutTheirFlag_ShowTheNotice()
    {
        // Removes three permission flags at once, and each of the three pages must then show the
        // notice.
        SignIn(Everything & ~ControlPanelPermission.GameData & ~ControlPanelPermission.Warehouse & ~ControlPanelPermission.ViewUnderConstruction);
        Assert.Contains("You don't have permission to see this page.", Render<GameDataPage>(p => p.Add(c => c.version, "1.0.0")).Markup);
        Assert.Contains("You don't have permission to see this page.", Render<LocalizationSheet>(p => p.Add(c => c.version, "1.0.0")).Markup);
        Assert.Contains("You don't have permission to see this page.", Render<Preview>().Markup);

        SignIn(Everything & ~ControlPanelPermission.ReadClubs);
        var setups = Render<RedisEventSetups>();
        await Eventually(setups, () => Assert.DoesNotContain("Loading...", setups.Markup));
        // Without ReadClubs the setups page still loads but shows no "Game Data" text.
        Assert.DoesNotContain("Game Data", setups.Markup);
    }
}
