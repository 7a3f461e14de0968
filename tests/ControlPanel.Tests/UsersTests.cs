/*
 * Drives the user-management, manual-audit and cheater-list pages in bUnit against a running
 * backend, and checks the OData filter helper directly. Each test signs in with a permission set,
 * renders a page, acts through Radzen components or raw DOM events and then asserts on markup or
 * navigation. Checks on data that loads after rendering go through Eventually or WaitForMessage,
 * while plain asserts follow only once that content has appeared. Tests that write (ban, rename,
 * clone, battle pass) confirm the change by reopening the account through OpenAccount.
 */
using Bunit;
using CantinaRoyale_ControlPanel.Pages;
using Common;
using DalveNia.Helpers;
using DalveNia.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;

namespace ControlPanel.Tests;

public class UsersTests : PageTest
{
    public UsersTests(Backend backend) : base(backend)
    {
    }

    /// <summary>
    /// Signs in with every permission and renders the account page for the given id. It returns
    /// only once the "Nickname: " label is in the markup, so callers can assume the account has
    /// loaded. Calling it again is how tests reread stored state after a change.
    /// </summary>
    private async Task<IRenderedComponent<ManageUser>> OpenAccount(string accountId)
    {
        SignIn(Everything);
        var page = Render<ManageUser>(p => p.Add(c => c.AccountId, accountId));
        await Eventually(page, () => Assert.Contains("Nickname: ", page.Markup));
        return page;
    }

    [Fact]
    public async Task ManageUsers_FiltersTheAccounts_AndOpensOne()
    {
        SignIn(ControlPanelPermission.UserManagementControl);
        var page = Render<ManageUsers>();
        await Eventually(page, () => Assert.Contains("acc3", page.Markup));

        // The last data grid of this row type is the accounts list. Its LoadData is invoked by
        // hand with a Contains filter on Nickname, which imitates typing into the grid's column
        // filter.
        var grid = page.FindComponents<RadzenDataGrid<CantinaRoyale.Data.Entities.PlayerAccount>>().Last();
        await page.InvokeAsync(() => grid.Instance.LoadData.InvokeAsync(new LoadDataArgs
        {
            Skip = 0, Top = 25,
            Filters = new[] { new FilterDescriptor { Property = "Nickname", FilterValue = "Bo", FilterOperator = FilterOperator.Contains } },
        }));
        await Eventually(page, () => Assert.DoesNotContain("acc3", grid.Markup));
        Assert.Contains("Bob", grid.Markup);

        // The first button whose trimmed text is "edit" belongs to the only row left after
        // filtering. The navigation target shows which account it opens.
        page.FindAll("button").First(b => b.TextContent.Trim() == "edit").Click();
        Assert.EndsWith("/manageUsers/acc2", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task ManageUsers_BansAndUnbansWeb3Users()
    {
        SignIn(ControlPanelPermission.UserManagementControl);
        var page = Render<ManageUsers>();
        // The banned-users grid sits in a collapsed panel, so the toggler is clicked before the
        // grid is looked up. Banned() searches again on every call so each check sees the latest
        // render.
        page.Find(".rz-panel-titlebar-toggler").Click();
        IRenderedComponent<RadzenDataGrid<Common.Dto.ControPanel.Web3BannedUserDto>> Banned() => page.FindComponent<RadzenDataGrid<Common.Dto.ControPanel.Web3BannedUserDto>>();
        await Eventually(page, () => Assert.Contains("Dora", Banned().Markup));

        // With the text box still empty, banning must be refused with a message instead of calling
        // the backend.
        Click(page, "Ban users");
        await WaitForMessage(page, "No users to ban");

        // Ids are entered as one comma-separated string, which the page is expected to split into
        // separate accounts.
        page.FindComponent<RadzenFormField>().FindComponent<RadzenTextBox>().Find("input").Change("acc2, acc3");
        Click(page, "Ban users");
        await Eventually(page, () => Assert.Contains("acc3", Banned().Markup));

        // Each banned row has its own button; clicking it in the row of the seeded banned user
        // must remove that user from the grid.
        Banned().FindAll("tr").Single(r => r.TextContent.Contains("Dora")).QuerySelector("button")!.Click();
        await Eventually(page, () => Assert.DoesNotContain("Dora", Banned().Markup));
    }

    [Fact]
    public async Task ManageUser_RewardsAWeapon()
    {
        var page = await OpenAccount("acc1");
        var dropDowns = page.FindComponents<RadzenDropDown<string>>();
        // The two drop-downs are told apart only by their placeholders, so changing either
        // placeholder text breaks these lookups.
        await Choose(page, dropDowns.Single(d => d.Instance.Placeholder == "Select weapon collection").Instance, "Genesis");
        await Choose(page, dropDowns.Single(d => d.Instance.Placeholder == "Select weapon type").Instance, "SG");
        await Choose(page, page.FindComponent<RadzenRating>().Instance, 3);
        Click(page, "Create");

        await WaitForMessage(page, "Successfully created");
        // The account is reopened and must list the weapon item built from the collection, type
        // and rating chosen above.
        Assert.Contains("wr_gen_sg_3", (await OpenAccount("acc1")).Markup);
    }

    [Fact]
    public async Task ManageUser_ForcesANicknameChange()
    {
        var page = await OpenAccount("acc3");
        page.FindComponents<RadzenTextBox>().First(t => t.Instance.Placeholder == "Force nickname change").Find("input").Change("Cyd");
        Click(page, "Change nickname");
        // Confirming goes through a "Yes" dialog button that appears after a delay, so the click
        // itself is retried.
        await Eventually(page, () => Click(page, "Yes"));

        await WaitForMessage(page, "Successfully changed nickname");
        await Eventually(page, () => Assert.Contains("Nickname: Cyd", page.Markup));
    }

    [Fact]
    public async Task ManageUser_BansWithAReason_ThenUnbans()
    {
        var page = await OpenAccount("acc2");
        // The reason drop-down is the only one whose data contains "Cheating". The date picker
        // first gets a time one second in the past, which the page must reject.
        await Choose(page, page.FindComponents<RadzenDropDown<string>>().Single(d => d.Instance.Data is IEnumerable<string> names && names.Contains("Cheating")).Instance, "Cheating");
        await Choose(page, page.FindComponents<RadzenDatePicker<DateTime?>>().First().Instance, DateTime.UtcNow.AddSeconds(-1));
        Click(page, "Ban");
        await WaitForMessage(page, "Time picked for ban is incorrect");

        // Clearing the date makes the ban go through, and the page then shows the reason's longer
        // text.
        await Choose(page, page.FindComponents<RadzenDatePicker<DateTime?>>().First().Instance, null);
        Click(page, "Ban");
        await WaitForMessage(page, "Successfully add ban to user");
        await Eventually(page, () => Assert.Contains("Use of cheats", page.Markup));

        Click(page, "Unban");
        await WaitForMessage(page, "Successfully remove ban for user");
        // Once unbanned, no button reading "Unban" may remain.
        await Eventually(page, () => Assert.DoesNotContain(page.FindAll("button"), b => b.TextContent.Trim() == "Unban"));
    }

    [Fact]
    public async Task ManageUser_ShowsReportsCheatsAndAfks()
    {
        var page = await OpenAccount("acc1");
        await Eventually(page, () => Assert.Contains("Away from keyboard", page.Markup));
        await Eventually(page, () => Assert.Contains("Checked, Emulator, Speed hack", page.Markup));
        // This cheat label must not appear for this account, even though other flags of the same
        // record are listed.
        Assert.DoesNotContain("Installed outside the store", page.Markup);
        // "Checked" appears in the joined cheat text above but must never stand alone in a cell of
        // the home-screen impressions grid.
        Assert.DoesNotContain(page.FindComponent<RadzenDataGrid<Common.Data.Entities.GameContext.HomeScreenImpression>>().FindAll("td"), c => c.TextContent.Trim() == "Checked");
        await Eventually(page, () => Assert.Contains("12/12/2026", page.FindComponent<RadzenDataGrid<Common.Dto.ControPanel.PlayerSessionAfkModel>>().Markup));
    }

    [Fact]
    public async Task ManageUser_CreatesAndUpdatesTheBattlePass()
    {
        var page = await OpenAccount("acc4");
        Click(page, "Create Current Battle Pass");
        await Eventually(page, () => Assert.Contains("Update Battle pass", page.Markup));

        // The battle-pass level control is the first small select bar; the larger one is used by
        // the clone test.
        await Choose(page, page.FindComponents<RadzenSelectBar<int>>().First(s => s.Instance.Size == ButtonSize.Small).Instance, 2);
        Click(page, "Update Battle pass");
        await WaitForMessage(page, "Updated Battle pass");

        var reloaded = await OpenAccount("acc4");
        // The page is reloaded to confirm that the chosen value of 2 was stored and did not just
        // stay on the page.
        Assert.Equal(2, reloaded.FindComponents<RadzenSelectBar<int>>().First(s => s.Instance.Size == ButtonSize.Small).Instance.Value);
    }

    [Fact]
    public async Task ManageUser_ClonesATemplateToANewAccount()
    {
        var page = await OpenAccount("acc1");
        // The first select bar that is not small is set to 2 before a template is chosen from the
        // "Key"-bound drop-down.
        await Choose(page, page.FindComponents<RadzenSelectBar<int>>().First(s => s.Instance.Size != ButtonSize.Small).Instance, 2);
        var template = page.FindComponents<RadzenDropDown<string>>().First(d => d.Instance.TextProperty == "Key").Instance;
        // The template drop-down's Change callback is invoked with a key/value pair as its item,
        // imitating a selection without opening the list.
        await page.InvokeAsync(() => template.Change.InvokeAsync(new KeyValuePair<string, string>("Starter account", "acc-template-1")));
        page.FindComponents<RadzenTextBox>().Last().Find("input").Change("new+1@player.com");
        var gameServer = Configuration["Domains:Game_Server_Url"];
        // The game server setting is pointed at a local address where the test expects the
        // connection to be refused, so the first clone has to fail with a "refused" message.
        Configuration["Domains:Game_Server_Url"] = "http://127.0.0.1:1";
        Click(page, "Clone");
        await WaitForMessage(page, m => m.Contains("refused"));

        // The saved setting is restored before the second attempt; only then does the clone reach
        // the game server.
        Configuration["Domains:Game_Server_Url"] = gameServer;
        Click(page, "Clone");
        // A successful clone navigates to the new account, whose id is "acc-" followed by
        // lowercase hex digits.
        await Eventually(page, () => Assert.Matches("/manageUsers/acc-[0-9a-f]+$", Services.GetRequiredService<NavigationManager>().Uri));
        // The last URI segment is the new account id. The clone must have taken the entered email
        // as its nickname.
        Assert.Contains("Nickname: new+1@player.com", (await OpenAccount(new Uri(Services.GetRequiredService<NavigationManager>().Uri).Segments.Last())).Markup);
    }

    [Fact]
    public async Task ManageUser_RunsTheWeaponsScript_AndListsItemsOfACategory()
    {
        var page = await OpenAccount("acc2");
        await Choose(page, page.FindComponents<RadzenDropDown<string>>().Last().Instance, "Basic");
        // Every integer numeric field on the page is set to 2 before the script runs.
        foreach (var numeric in page.FindComponents<RadzenNumeric<int>>())
        {
            await Choose(page, numeric.Instance, 2);
        }

        // The script button is the only RadzenButton with neither text nor icon. Single throws if
        // another such button is added.
        page.FindComponents<RadzenButton>().Single(b => string.IsNullOrEmpty(b.Instance.Text) && string.IsNullOrEmpty(b.Instance.Icon)).Find("button").Click();
        await WaitForMessage(page, "Successfully executed message");

        Click(page, "Skins");
        await Eventually(page, () => Assert.Contains("Blue skin", page.Markup));
    }

    [Fact]
    public async Task ManualAudit_ShowsTheChangesSinceADate_WithTheirDetails()
    {
        SignIn(ControlPanelPermission.IndividualCharactersAndNftsList);
        var page = Render<ManualAudit>();
        // With the later date only the newer audit entry is listed. Moving the date earlier brings
        // in the older entry.
        await Choose(page, page.FindComponent<RadzenDatePicker<DateTime?>>().Instance, new DateTime(2026, 12, 13));
        await Eventually(page, () => Assert.Contains("Wear reset", page.Markup));
        Assert.DoesNotContain("Level set", page.Markup);

        await Choose(page, page.FindComponent<RadzenDatePicker<DateTime?>>().Instance, new DateTime(2026, 1, 1));
        await Eventually(page, () => Assert.Contains("Level set", page.Markup));
        var grid = page.FindComponent<RadzenDataGrid<Common.Dto.ControPanel.ManualAudit.ManualAuditDto>>();
        // Expanding the row shows its detail, which must name the changed stat and leave out the
        // one that did not change.
        await page.InvokeAsync(() => grid.Instance.ExpandRow(grid.Instance.Data.First(d => d.Description == "Level set")));
        await Eventually(page, () => Assert.Contains("Speed", page.Markup));
        Assert.DoesNotContain("Armor", page.Markup);

        // Clearing the date must still list entries.
        await Choose(page, page.FindComponent<RadzenDatePicker<DateTime?>>().Instance, null);
        await Eventually(page, () => Assert.Contains("Level set", page.Markup));
    }

    [Fact]
    public async Task EvilUsers_ListsTheRangesOffenders_AndFiltersCheatTypes()
    {
        SignIn(ControlPanelPermission.ViewEvilUsers);
        var page = Render<EvilUsers>();
        // The "All Time" range button may not be rendered yet, so its click is retried. Cheaters()
        // reads the second grid of this row type, the cheat list.
        await Eventually(page, () => Click(page, "All Time"));
        string Cheaters() => page.FindComponents<RadzenDataGrid<Common.Dto.ControPanel.EvilUserPagePlayerModel>>()[1].Markup;
        await Eventually(page, () => Assert.Contains("acc3", Cheaters()));
        Assert.Contains("/manageUsers/acc1", page.Markup);

        var cheatFilter = page.FindComponents<RadzenDropDown<IEnumerable<int>>>().First();
        // The filter's values are positions in the array returned by Enum.GetValues, which is
        // sorted by value, not the flag values themselves. The position of SpeedHack in that array
        // is passed.
        await Choose(page, cheatFilter.Instance, new[] { Array.IndexOf(Enum.GetValues<CheatFlagsEnum>(), CheatFlagsEnum.SpeedHack) });
        page.FindAll("button").First(b => b.TextContent.Contains("Apply")).Click();
        await Eventually(page, () => Assert.DoesNotContain("acc3", Cheaters()));
        Assert.Contains("Ann", Cheaters());

        var dates = page.FindComponents<RadzenDatePicker<DateTime?>>();
        // The 'from' picker gets a later date than the 'to' picker, so a custom range must be
        // rejected with a message.
        await Choose(page, dates[0].Instance, new DateTime(2026, 12, 13));
        await Choose(page, dates[1].Instance, new DateTime(2026, 12, 1));
        Click(page, "Custom");
        await WaitForMessage(page, "Incorrect date 'from'");
    }

    [Fact]
    public async Task Pages_WithoutTheirFlag_ShowNothingOrGoHome()
    {
        // The mask clears just the two page flags from the full set. ManageUsers then renders
        // without its grid, while EvilUsers sends the user back to the base URI.
        SignIn(Everything & ~ControlPanelPermission.UserManagementControl & ~ControlPanelPermission.ViewEvilUsers);
        Assert.Empty(Render<ManageUsers>().FindComponents<RadzenDataGrid<CantinaRoyale.Data.Entities.PlayerAccount>>());

        Render<EvilUsers>();
        Assert.Equal(Services.GetRequiredService<NavigationManager>().BaseUri, Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task FilterHelper_WritesTheODataTextOfEachColumnType()
    {
        // With Default case sensitivity, string values keep their case and no tolower is added.
        var grid = new RadzenDataGrid<Common.Data.Entities.GameContext.HomeScreenImpression> { FilterCaseSensitivity = FilterCaseSensitivity.Default };
        var filters = new[]
        {
            new FilterDescriptor { Property = "Platform", FilterValue = "o'k", FilterOperator = FilterOperator.Contains },
            new FilterDescriptor { Property = "CheatFlags", FilterValue = 17, FilterOperator = FilterOperator.NotEquals },
            new FilterDescriptor { Property = "IsFingerprintValid", FilterValue = true, FilterOperator = FilterOperator.Equals },
            new FilterDescriptor { Property = "UtcDate", FilterValue = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), FilterOperator = FilterOperator.GreaterThan },
        };

        var text = filters.ToODataFilterString(grid);

        // A single quote inside a value is doubled ("o'k" becomes 'o''k'), numbers and booleans
        // are written bare, and clauses are joined with "and".
        Assert.Equal("(contains(Platform, 'o''k')) and (CheatFlags ne 17) and (IsFingerprintValid eq true)", text.FilterWithoutDate);
        // Date filters are returned apart from the others and are written as UTC with milliseconds
        // and a Z suffix.
        Assert.Equal("(UtcDate gt 2026-01-02T03:04:05.000Z)", text.FilterDate);
        // An empty filter list yields null, not an empty string.
        Assert.Null(Array.Empty<FilterDescriptor>().ToODataFilterString(grid).FilterWithoutDate);

        var insensitive = new RadzenDataGrid<Common.Data.Entities.GameContext.HomeScreenImpression> { FilterCaseSensitivity = FilterCaseSensitivity.CaseInsensitive };
        // In case-insensitive mode both the column and the value are wrapped in tolower, for
        // Contains as well as Equals.
        Assert.Equal("(contains(tolower(Platform), tolower('An'))) and (tolower(Version) eq tolower('V1'))", new[]
        {
            new FilterDescriptor { Property = "Platform", FilterValue = "An", FilterOperator = FilterOperator.Contains },
            new FilterDescriptor { Property = "Version", FilterValue = "V1", FilterOperator = FilterOperator.Equals },
        }.ToODataFilterString(insensitive).FilterWithoutDate);

        var args = new LoadDataArgs { Filters = filters };
        // The filter list already holds a NotEquals filter on CheatFlags. After the call exactly
        // one CheatFlags filter with GreaterThan must be present.
        args.AddOrReplaceFilter(new FilterDescriptor { Property = "CheatFlags", FilterValue = 1, FilterOperator = FilterOperator.GreaterThan });
        Assert.Single(args.Filters, f => f.Property == "CheatFlags" && f.FilterOperator == FilterOperator.GreaterThan);
    }
}
