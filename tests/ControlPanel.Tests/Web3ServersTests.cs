/*
 * Covers the balances, internal transactions, tokens, whitelist and standby-server configuration
 * pages in bUnit. The constructor signs in with every permission, and only the last test narrows
 * it. Tests type through the Type helper or Choose, click named buttons, then check grid data,
 * markup or navigation. Writes to the standby configuration are checked both by reading the
 * backend over HTTP and by rendering the page again. The tokens test stops and restarts the
 * backend with BackendDown and BackendUp to check the error paths.
 */
using Bunit;
using CantinaRoyale_ControlPanel.Control_Panel.Client.Pages;
using CantinaRoyale_ControlPanel.Pages;
using Common;
using Common.Orchestration.Models;
using Common.Services;
using DalveNia.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen.Blazor;
using VerkoSdk.ApiModels;
using static Common.Dto.Tokens.TokensDto;

namespace ControlPanel.Tests;

public class Web3ServersTests : PageTest
{
    public Web3ServersTests(Backend backend) : base(backend)
    {
        SignIn(Everything);
    }

    /// <summary>
    /// Finds the single text box with the given placeholder and sets its value through Choose. It
    /// throws if no box, or more than one, has that placeholder.
    /// </summary>
    private static async Task Type(IRenderedComponent<IComponent> page, string placeholder, string value) =>
        await Choose(page, page.FindComponents<RadzenTextBox>().Single(t => t.Instance.Placeholder == placeholder).Instance, value);

    [Fact]
    public async Task Balances_FiltersAndPagesFromTheQuery()
    {
        var page = Render<Balances>();
        // Without filters the grid reports 5 balances. Filtering by two accounts and one
        // collection brings this down to 2.
        await Eventually(page, () => Assert.Equal(5, page.FindComponent<RadzenDataGrid<BalanceDto>>().Instance.Count));
        await Choose(page, page.FindComponent<RadzenAutoComplete>().Instance, "acc1,acc2");
        await Type(page, "Collections", "HERO-1a2b3c");
        Click(page, "Filter balances");
        await Eventually(page, () => Assert.Equal(2, page.FindComponent<RadzenDataGrid<BalanceDto>>().Instance.Count));

        await Type(page, "From", "1");
        Click(page, "Filter balances");
        // With From set to 1 the filtered result is a single row whose Id is 3.
        await Eventually(page, () => Assert.Equal(3, page.FindComponent<RadzenDataGrid<BalanceDto>>().Instance.Data.Single().Id));

        var grid = page.FindComponent<RadzenDataGrid<BalanceDto>>().Instance;
        // Calling the grid's LoadData with Skip 0 and Top 1 must bring back the row with Id 1, so
        // paging from the grid issues its own query.
        await page.InvokeAsync(() => grid.LoadData.InvokeAsync(new Radzen.LoadDataArgs { Skip = 0, Top = 1 }));
        await Eventually(page, () => Assert.Equal(1, page.FindComponent<RadzenDataGrid<BalanceDto>>().Instance.Data.Single().Id));
    }

    [Fact]
    public async Task InternalTransactions_FiltersByUserAndHash_ShowingWhenEachWasSent()
    {
        var page = Render<InternalTransactions>();
        await Eventually(page, () => Assert.Contains("Tournament prize", page.Markup));
        var grid = page.FindComponent<RadzenDataGrid<Common.Dto.Transactions.InternalTransactionsDto>>();
        // ToString uses the current culture, so the expected timestamp text follows that culture's
        // default format.
        Assert.Contains(new DateTime(2026, 12, 11, 10, 5, 0).ToString(), grid.Markup);

        await Choose(page, page.FindComponents<RadzenTextBox>().First().Instance, "acc1");
        // The first text box takes the user and the third the hash; both filters together must
        // keep one transaction and drop the other.
        await Choose(page, page.FindComponents<RadzenTextBox>().ElementAt(2).Instance, "0xabc1");
        Click(page, "Filter transactions");
        await Eventually(page, () => Assert.DoesNotContain("Refund", page.Markup));
        Assert.Contains("Daily reward", page.Markup);
    }

    [Fact]
    public async Task Tokens_SendsTickedNftsAndTokenAmounts_AndTheSentNftsLeaveTheWallet()
    {
        var page = Render<Tokens>();
        await Eventually(page, () => Assert.Contains("GEM-9a8b7c", page.Markup));
        await Eventually(page, () => Assert.Contains("HERO-1a2b3c-02", page.Markup));
        // One NFT row is ticked and 5 is typed into the fungible token's row. The amount input may
        // render late, so that change is retried.
        page.FindAll("tr").First(r => r.TextContent.Contains("HERO-1a2b3c-02")).QuerySelector("input[type=checkbox]")!.Change(true);
        await Eventually(page, () => page.FindAll("tr").First(r => r.TextContent.Contains("GEM-9a8b7c")).QuerySelector("input")!.Change("5"));
        await Type(page, "Receiver", "erd1receiver");
        Click(page, "Send or mint NFTs");

        await Eventually(page, () => Assert.Contains("Transaction successful!", page.Markup));
        // The success link must start with the configured explorer domain followed by
        // "/transactions/".
        Assert.StartsWith($"{Configuration["Domains:Multiversx"]}/transactions/", page.FindAll("a").Single(a => a.TextContent == "Click here").GetAttribute("href"));

        var reloaded = Render<Tokens>();
        await Eventually(reloaded, () => Assert.Contains("HERO-1a2b3c-03", reloaded.Markup));
        Assert.DoesNotContain("HERO-1a2b3c-02", reloaded.Markup);
        // After the send, a fresh render must show the next NFT in place of the sent one, and the
        // token row must read 45.
        Assert.Contains("45", reloaded.FindAll("tr").First(r => r.TextContent.Contains("GEM-9a8b7c")).TextContent);

        await Type(reloaded, "Receiver", "erd1receiver");
        // With the backend stopped, a send from an already loaded page must show the generic
        // error.
        BackendDown();
        Click(reloaded, "Send or mint NFTs");
        await Eventually(reloaded, () => Assert.Contains("Something went wrong. Try again later", reloaded.Markup));

        // A page rendered while the backend is down must show a "refused" message. Its send must
        // still fail after BackendUp.
        var unloaded = Render<Tokens>();
        await WaitForMessage(unloaded, m => m.Contains("refused"));
        BackendUp();
        await Type(unloaded, "Receiver", "erd1receiver");
        Click(unloaded, "Send or mint NFTs");
        await Eventually(unloaded, () => Assert.Contains("Something went wrong. Try again later", unloaded.Markup));
    }

    [Fact]
    public async Task WhiteList_AddsRemovesBulkInsertsAndChecksEmails()
    {
        var page = Render<WhiteList>();
        await Eventually(page, () => Assert.Contains("Count: 2", page.Markup));
        Click(page, "Add");
        // Adding with an empty box must be refused with a message, and the count stays at 2.
        await WaitForMessage(page, "Email is required");

        await Choose(page, page.FindComponent<RadzenTextBox>().Instance, "cid@example.com");
        Click(page, "Add");
        await Eventually(page, () => Assert.Contains("Count: 3", page.Markup));
        Click(page, "Remove");
        await Eventually(page, () => Assert.Contains("Count: 2", page.Markup));

        Click(page, "Bulk Insert Emails");
        // The bulk-insert dialog opens after a delay, so filling its textarea is retried. Two
        // comma-separated emails raise the count from 2 to 4.
        await Eventually(page, () => page.Find(".rz-dialog textarea").Change("dora@example.com, eve@example.com"));
        page.Find(".rz-dialog form").Submit();
        await Eventually(page, () => Assert.Contains("Count: 4", page.Markup));

        Click(page, "Check Emails");
        await Eventually(page, () => page.Find(".rz-dialog textarea").Change("ann@example.com,zed@example.com"));
        page.Find(".rz-dialog form").Submit();
        await Eventually(page, () => Assert.Contains("zed@example.com", page.Find(".rz-dialog").TextContent));
        // The typed input is stripped from the dialog text first, so the whitelisted address must
        // not appear anywhere else, such as in the result list.
        Assert.DoesNotContain("ann@example.com", page.Find(".rz-dialog").TextContent.Replace("ann@example.com,zed", ""));

        page.Find(".rz-dialog textarea").Change("eve@example.com, ann@example.com");
        page.Find(".rz-dialog form").Submit();
        // When every entered email is already whitelisted, the dialog reports that instead of
        // listing them.
        await Eventually(page, () => Assert.Contains("All emails are whitelisted", page.Find(".rz-dialog").TextContent));
    }

    [Fact]
    public async Task ServersConfiguration_ShowsEachBuild_AndAddsEditsAndDeletesLocations()
    {
        var page = Render<StandbyServersConfiguration>();
        await Eventually(page, () => Assert.Equal(2, page.FindComponents<RadzenDataGrid<LocationConfiguration>>().Count));
        // The first grid holds "build-1" and the second any other build. SingleOrDefault returns
        // null for a missing location, which the check after the insert relies on.
        LocationConfiguration Row(string build, string location) =>
            page.FindComponents<RadzenDataGrid<LocationConfiguration>>()[build == "build-1" ? 0 : 1].Instance.Data.SingleOrDefault(l => l.Location == location);
        var europe = Row("build-1", "europe");
        Assert.Equal((1, 2, 2), (europe.ActiveSessionsCount, europe.CurrentStandbyCount, europe.TargetStandbyCount));
        Assert.Equal((2, 0), (Row("build-2", "asia").ActiveSessionsCount, Row("build-2", "asia").CurrentStandbyCount));

        // Reads the stored standby counts for build-1 straight from the backend, so saves are
        // checked apart from what the page shows.
        async Task<Dictionary<string, int>> Stored()
        {
            using var http = new HttpClient();
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(
                await http.GetStringAsync($"{Backend.Url}/standbyserversconfiguration/get-standby-sessions-config?buildId=build-1&hostingProvider=Gameye"))!;
        }

        // Clicks the first button in the build-1 row whose text contains the location, which opens
        // that row for editing.
        void Edit(string location) =>
            page.FindComponents<RadzenDataGrid<LocationConfiguration>>()[0].FindAll("tr").First(r => r.TextContent.Contains(location)).QuerySelector("button")!.Click();

        page.FindAll("button").First(b => b.TextContent.Contains("Add New Location")).Click();
        await Eventually(page, () => page.FindComponent<RadzenDropDown<string>>());
        await Choose(page, page.FindComponent<RadzenDropDown<string>>().Instance, "oceania");
        await Eventually(page, () => page.FindComponent<RadzenNumeric<int>>());
        await Choose(page, page.FindComponent<RadzenNumeric<int>>().Instance, 3);
        Click(page, "check");
        // The stored value is polled with Until, because the save and the read go through separate
        // paths. The grid only shows the new row after "Refresh".
        await Until(async () => (await Stored()).GetValueOrDefault("oceania") == 3, () => "oceania was not inserted");
        Click(page, "Refresh");
        await Eventually(page, () => Assert.Equal(3, Row("build-1", "oceania")?.TargetStandbyCount));

        await Eventually(page, () => Edit("north-america"));
        await Eventually(page, () => page.FindComponent<RadzenNumeric<int>>());
        await Choose(page, page.FindComponent<RadzenNumeric<int>>().Instance, 9);
        // Closing the editor drops the typed 9, so the row must keep its earlier target of 1.
        Click(page, "close");
        await Eventually(page, () => Assert.Equal(1, Row("build-1", "north-america").TargetStandbyCount));

        await Eventually(page, () => Edit("north-america"));
        await Eventually(page, () => page.FindComponent<RadzenNumeric<int>>());
        await Choose(page, page.FindComponent<RadzenNumeric<int>>().Instance, 4);
        Click(page, "check");
        await Until(async () => (await Stored())["north-america"] == 4, () => "north-america was not updated");
        await Eventually(page, () => Edit("oceania"));
        await Eventually(page, () => Click(page, "delete"));
        await Until(async () => !(await Stored()).ContainsKey("oceania"), () => "oceania was not deleted");

        // A fresh render confirms that the update to 4 and the deletion of the added location were
        // stored.
        var reloaded = Render<StandbyServersConfiguration>();
        await Eventually(reloaded, () => Assert.Equal(2, reloaded.FindComponents<RadzenDataGrid<LocationConfiguration>>().Count));
        var build1 = reloaded.FindComponents<RadzenDataGrid<LocationConfiguration>>()[0].Instance.Data.ToList();
        Assert.Equal(4, build1.Single(l => l.Location == "north-america").TargetStandbyCount);
        Assert.DoesNotContain(build1, l => l.Location == "oceania");
    }

    [Fact]
    public void StandbyCounts_GroupTheProvidersDataCentresByRegion()
    {
        // Names are trimmed, lowercased and lose their numeric suffix, so " Europe-12" becomes
        // "europe"; a name already in that form comes back unchanged.
        Assert.Equal("europe", GameyeUtilsHelper.NormilizeServerLocationName(" Europe-12"));
        Assert.Equal("north-america", GameyeUtilsHelper.NormilizeServerLocationName("north-america"));
        Assert.Contains("north-america", GameyeUtilsHelper.AvailableGameyeLocations);
    }

    [Fact]
    public async Task Web3Pages_WithoutTheirFlag_HideTheirTools()
    {
        // Signing in again replaces the constructor's full permission set with one that lacks each
        // of these pages' flags.
        SignIn(Everything & ~ControlPanelPermission.Api & ~ControlPanelPermission.GetInternalTransactions & ~ControlPanelPermission.ViewTokens
            & ~ControlPanelPermission.Whitelist & ~ControlPanelPermission.EditServerLocationConfiguration);
        Assert.DoesNotContain("Filter balances", Render<Balances>().Markup);
        Assert.DoesNotContain("Filter transactions", Render<InternalTransactions>().Markup);
        Assert.DoesNotContain("Send or mint NFTs", Render<Tokens>().Markup);
        Assert.Contains("You don't have permission to see this page.", Render<WhiteList>().Markup);
        // The page first navigates away from the base URI so that the redirect is visible.
        // Task.Yield gives the page's redirect a chance to run before the URI is checked.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/somewhere");
        Render<StandbyServersConfiguration>();
        await Task.Yield();
        Assert.Equal(Services.GetRequiredService<NavigationManager>().BaseUri, Services.GetRequiredService<NavigationManager>().Uri);
    }
}
