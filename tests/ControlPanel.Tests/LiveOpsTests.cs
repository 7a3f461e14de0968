/*
 * Drives the live-ops pages through bUnit against the shared backend fixture: the inbox list, the
 * inbox editor, the email sender and the user item manager, plus the flags that guard them. Each
 * test renders a page and acts on it by invoking component callbacks or clicking buttons found by
 * their text. Because the pages load and save asynchronously, each test then waits for the markup
 * or the notification list to change. Some checks read the backend's store or its HTTP API
 * directly to see what a save really kept. The constructor signs in with every flag, and a test
 * that needs fewer signs in again before rendering.
 */
using Bunit;
using CantinaRoyale_ControlPanel.Pages;
using Common;
using Common.Data.Entities;
using DalveNia.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using VerkoSdk;

namespace ControlPanel.Tests;

public class LiveOpsTests : PageTest
{
    /// <summary>
    /// Signing in here gives each test the full permission set unless the test calls SignIn again
    /// with a narrower set.
    /// </summary>
    public LiveOpsTests(Backend backend) : base(backend)
    {
        SignIn(Everything);
    }

    /// <summary>
    /// Read on each access, so an assertion sees where the latest click navigated rather than a
    /// value captured earlier.
    /// </summary>
    private string Uri => Services.GetRequiredService<NavigationManager>().Uri;

    /// <summary>
    /// Reads a message straight from the backend's inbox endpoint, bypassing the page, so a test
    /// can check what a save stored; Data unwraps the OperationResult envelope.
    /// </summary>
    private async Task<InboxMessage> StoredMessage(int id)
    {
        using var http = new HttpClient();
        return JsonConvert.DeserializeObject<OperationResult<InboxMessage>>(await http.GetStringAsync($"{Backend.Url}/inbox/GetInboxMessage?Id={id}"))!.Data;
    }

    /// <summary>
    /// Typing is done the same way as choosing: Choose fires the box's ValueChanged and then its
    /// Change with the string.
    /// </summary>
    private static async Task Type<T>(IRenderedComponent<T> page, IComponent input, string value) where T : IComponent =>
        await Choose(page, input, value);

    [Fact]
    public async Task Inboxes_ListsTheMessages_WithTheirStatusRecipientsAndRewards()
    {
        var page = Render<Inboxes>();
        await Eventually(page, () => Assert.Contains("Ann - acc1", page.Markup));
        Assert.Contains("For all accounts", page.Markup);
        Assert.Contains("pool_event", page.Markup);
        Assert.Contains("Admin", page.Markup);
        // The default view leaves this message out; it only appears once the date filters below
        // reach further back.
        Assert.DoesNotContain("Old news", page.Markup);

        var grid = page.FindComponent<RadzenDataGrid<InboxMessage>>();
        // Calls the grid's LoadData handler directly, as the grid would after a filter change, so
        // the page queries again with both dates bounded from 2001 and asks for the first 100
        // rows.
        await page.InvokeAsync(() => grid.Instance.LoadData.InvokeAsync(new LoadDataArgs
        {
            Skip = 0, Top = 100,
            Filters = new[]
            {
                new FilterDescriptor { Property = "FromDateUTC", FilterValue = new DateTime(2001, 1, 1), FilterOperator = FilterOperator.GreaterThanOrEquals },
                new FilterDescriptor { Property = "EndDateUTC", FilterValue = new DateTime(2001, 1, 1), FilterOperator = FilterOperator.GreaterThanOrEquals },
            },
        }));
        await Eventually(page, () => Assert.Contains("Old news", page.Markup));
        // Matching the tag delimiters requires each status to be a cell's whole text, so a status
        // word inside a longer label does not count.
        Assert.Contains(">Ended<", page.Markup);
        Assert.Contains(">Not started<", page.Markup);
        Assert.Contains(">Disabled<", page.Markup);
        Assert.Contains(">Active<", page.Markup);

        // The regex only demands a numeric id at the end of the address, not which message the
        // first Edit button belongs to.
        page.FindAll("button").First(b => b.TextContent.Contains("Edit")).Click();
        Assert.Matches("/inbox/[0-9]+$", Uri);
        page.FindAll("button").First(b => b.TextContent.Contains("Add new inbox")).Click();
        Assert.EndsWith("/inbox", Uri);
    }

    [Fact]
    public async Task Inbox_ValidatesRecipientsAndRewards_ThenSavesANewMessage()
    {
        var page = Render<Inbox>();
        await Eventually(page, () => Assert.Contains("Add message to all accounts", page.Markup));
        // The "to list" buttons are picked by position: 0 adds account ids, 1 nicknames, 2 reward
        // pools and 3 item rewards, in the order this test uses them.
        void AddToList(int list) => page.FindAll("button").Where(b => b.TextContent.Contains("to list")).ElementAt(list).Click();
        // The components re-render after each step, so later steps look the boxes up again instead
        // of reusing this array.
        var boxes = page.FindComponents<RadzenTextBox>();
        await Type(page, boxes[0].Instance, "acc2,acc404");
        AddToList(0);
        // Both ids are added even though acc404 does not exist; accounts are only checked against
        // the backend when Validate Accounts is clicked.
        await WaitForMessage(page, "Added 2 account ids out of 2");
        await Type(page, page.FindComponents<RadzenTextBox>()[1].Instance, "Ann");
        AddToList(1);
        Click(page, "Validate Accounts");
        await WaitForMessage(page, detail => detail.Contains("Non validated accountIds: acc404;"));
        // The nickname typed above has been resolved to its account id in the accounts grid.
        await Eventually(page, () => Assert.Contains("acc1", page.FindComponents<RadzenDataGrid<Common.Dto.Inbox.AccountNickname>>().First().Markup));

        await Type(page, page.FindComponents<RadzenTextBox>().Single(t => t.Instance.Placeholder == "Title...").Instance, "Fresh news");
        var autoCompletes = page.FindComponents<RadzenAutoComplete>();
        // Only pool_daily is kept; the unknown pool is rejected and named in the notification.
        await Choose(page, autoCompletes[0].Instance, "pool_daily,nope");
        AddToList(2);
        await WaitForMessage(page, detail => detail.Contains("Not found reward pools: nope"));
        await Choose(page, page.FindComponents<RadzenAutoComplete>()[1].Instance, "gold,gem");
        await Type(page, page.FindComponents<RadzenTextBox>().Last().Instance, "5");
        AddToList(3);
        // Two items with one amount are refused before anything is added, so the pair is entered
        // again below.
        await WaitForMessage(page, "Items and amounts differ: 2 items, 1 amounts");
        await Choose(page, page.FindComponents<RadzenAutoComplete>()[1].Instance, "gem,gold");
        await Type(page, page.FindComponents<RadzenTextBox>().Last().Instance, "7,5");
        // Items and amounts pair by position: gem gets 7 and gold gets 5.
        AddToList(3);

        var dates = page.FindComponents<RadzenDatePicker<DateTime>>();
        // Both dates are relative to today, so the range stays the same size whenever the test
        // runs.
        await Choose(page, dates[0].Instance, DateTime.UtcNow.Date.AddDays(-1));
        await Choose(page, dates[1].Instance, DateTime.UtcNow.Date.AddDays(30));
        // A null record in the backend's account list makes its account lookup fail during the
        // save; finally removes it again so the retry below and later tests see the usual list.
        var accounts = Backend.App.Services.GetRequiredService<ControlPanelBackend.Store>().List<ControlPanelBackend.AccountRecord>("accounts");
        accounts.Add(null);
        try
        {
            Click(page, "Add message to selected accounts");
            // The Yes button belongs to a confirm dialog that appears after a render, so the click
            // is retried until it exists.
            await Eventually(page, () => Click(page, "Yes"));
            await WaitForMessage(page, detail => detail.StartsWith("Error while trying to get accountIds and nicknames"));
            // After the failed save the confirm dialog must be closed, which the retry below
            // depends on.
            await Eventually(page, () => Assert.Empty(page.FindAll(".rz-dialog")));
        }
        finally
        {
            accounts.Remove(null);
        }

        // Proves the failed attempt raised no success notification before the second save is
        // tried.
        Assert.DoesNotContain(Notifications, n => n.Detail == "Saved successfully");
        Click(page, "Add message to selected accounts");
        await Eventually(page, () => Click(page, "Yes"));
        await WaitForMessage(page, "Saved successfully");

        var list = Render<Inboxes>();
        await Eventually(list, () => Assert.Contains("Fresh news", list.Markup));
        var saved = list.FindComponent<RadzenDataGrid<InboxMessage>>().Instance.Data.Single(m => m.Title == "Fresh news");
        // Sorting descending makes the comparison independent of stored order: acc2 comes before
        // acc1.
        Assert.Equal(new[] { "acc2", "acc1" }, saved.AccountIds.OrderByDescending(a => a));
        // Each reward is shown as its pool id, or as item:amount when it has no pool id, so pools
        // and items can be compared in one list.
        Assert.Equal(new[] { "pool_daily", "gold:5", "gem:7" }, saved.InboxMessageRewards.Select(r => r.RewardPoolId ?? $"{r.ItemId}:{r.Amount}"));
    }

    [Fact]
    public async Task Inbox_EditsALoadedMessage_OrDiscardsTheChanges()
    {
        // The page takes its id as a string and parses it itself, which the "abc" render at the
        // end relies on.
        var page = Render<Inbox>(p => p.Add(c => c.Id, "1"));
        await Eventually(page, () => Assert.Contains("Bob", page.Markup));
        await Type(page, page.FindComponents<RadzenTextBox>().Single(t => t.Instance.Placeholder == "Title...").Instance, "Welcome back");
        // The button in that recipient's row removes it, which is why the stored message keeps
        // only acc1.
        page.FindAll("tr").First(r => r.TextContent.Contains("Bob")).QuerySelector("button")!.Click();
        Click(page, "Edit message");
        await Eventually(page, () => Click(page, "Yes"));
        await WaitForMessage(page, "Saved successfully");
        var stored = await StoredMessage(1);
        Assert.Equal("Welcome back", stored.Title);
        Assert.Equal(new[] { "acc1" }, stored.AccountIds);

        Click(page, "Discard");
        await Eventually(page, () => Click(page, "Yes"));
        // Discarding after confirmation leaves the editor for the inbox list.
        Assert.EndsWith("/inboxes", Uri);

        var wrong = Render<Inbox>(p => p.Add(c => c.Id, "abc"));
        await WaitForMessage(wrong, "Failed to parse abc to int");
    }

    [Fact]
    public async Task Inbox_WithoutRewardsPermission_CannotEnableAMessageWithRewards()
    {
        // With only the permission to send messages without rewards, saving message 1 as an
        // enabled message is refused with the notification below.
        SignIn(ControlPanelPermission.SEND_INBOX_MESSAGE_WITHOUT_REWARDS);
        var page = Render<Inbox>(p => p.Add(c => c.Id, "1"));
        await Eventually(page, () => Assert.Contains("Ann", page.Markup));
        Click(page, "Edit message");
        await Eventually(page, () => Click(page, "Yes"));
        await WaitForMessage(page, "No authority for you to change it to enabled message with rewards");
    }

    [Fact]
    public async Task SendEmail_SendsToAPlayer_AndNeedsAReceiver()
    {
        SignIn(ControlPanelPermission.SendEmails);
        var page = Render<SendEmailPage>();
        await Eventually(page, () => Assert.Contains("Send emails", page.Markup));
        // Sending before any receiver is chosen is refused by the page with a notification.
        Click(page, "Send");
        await WaitForMessage(page, "Missing receiver");

        await Choose(page, page.FindComponent<RadzenAutoComplete>().Instance, "Dora");
        await Type(page, page.FindComponents<RadzenTextBox>().Single(t => t.Instance.Placeholder == "Subject").Instance, "Your prize");
        await Type(page, page.FindComponent<RadzenTextArea>().Instance, "Come and get it");
        Click(page, "Send");
        await WaitForMessage(page, "Successfully sent emails");
        // The backend records each sent email in its store, and the last entry is checked as one
        // tuple of nickname, subject and text.
        var sent = Backend.App.Services.GetRequiredService<ControlPanelBackend.Store>().List<ControlPanelBackend.SentEmail>("sentEmails").Last();
        Assert.Equal(("Dora", "Your prize", "Come and get it"), (sent.Nickname, sent.Email.Subject, sent.Email.Text));
    }

    [Fact]
    public async Task ItemManagement_PassesTheTwoFactorGate_ThenListsChangesAndBurnsItems()
    {
        var page = Render<UserItemManagement>();
        await Eventually(page, () => Click(page, "Pass 2FA"));
        await Eventually(page, () => Assert.NotNull(page.Find(".rz-dialog input")));
        // A wrong code keeps the dialog open and shows the error inside it; the second code is
        // accepted and unlocks the page.
        page.Find(".rz-dialog input").Change("000000");
        Click(page, "Submit");
        await Eventually(page, () => Assert.Contains("Incorrect auth code", page.Find(".rz-dialog").TextContent));
        page.Find(".rz-dialog input").Change("123456");
        Click(page, "Submit");
        await Eventually(page, () => Assert.Contains("Get Items", page.Markup));

        // The last autocomplete feeds the item listing, while the first one (below) picks whose
        // amounts the Execute button changes.
        var lookup = page.FindComponents<RadzenAutoComplete>().Last().Instance;
        await Choose(page, lookup, "Ann");
        await Choose(page, page.FindComponents<RadzenDropDown<string>>().Single(d => d.Instance.Placeholder == "Select category...").Instance, "All");
        Click(page, "Get Items");
        await Eventually(page, () => Assert.Contains("Golden chest", page.Markup));

        await Choose(page, page.FindComponents<RadzenAutoComplete>().First().Instance, "Ann");
        await Choose(page, page.FindComponents<RadzenDropDown<string>>().Single(d => d.Instance.Placeholder == "Select item...").Instance, "gold");
        await Choose(page, page.FindComponent<RadzenNumeric<decimal>>().Instance, 7.5m);
        Click(page, "Execute");
        await WaitForMessage(page, "Items amount successfully changed");
        Click(page, "Get Items");
        // Listing again shows the decimal amount set above.
        await Eventually(page, () => Assert.Contains("7.5", page.Markup));

        Click(page, "Burn all user items");
        await Eventually(page, () => Click(page, "Yes"));
        await WaitForMessage(page, "Items burned successfully");
        Click(page, "Get Items");
        // Burning removes every item of the account, so the chest no longer appears.
        await Eventually(page, () => Assert.DoesNotContain("Golden chest", page.Markup));

        await Choose(page, page.FindComponents<RadzenDropDown<string>>().Single(d => d.Instance.Placeholder == "Select item...").Instance, null);
        await Choose(page, page.FindComponents<RadzenDropDown<string>>().Single(d => d.Instance.Placeholder == "Select category...").Instance, null);
        // With item and category cleared, both actions are disabled.
        Assert.True(page.FindComponents<RadzenButton>().Single(b => b.Instance.Text == "Execute").Instance.Disabled);
        Assert.True(page.FindComponents<RadzenButton>().Single(b => b.Instance.Text == "Get Items").Instance.Disabled);

        // A stand-in route that answers 404 with no body, whatever the page adds to the address.
        Configuration["Domains:Control_Panel_Backend_Url"] = Backend.Url + "/gamedata/getcsv?version=none&key=";
        var failed = Render<UserItemManagement>();
        // The address is restored right after the first render, so the 2FA step below goes to the
        // normal backend.
        BackendUp();
        await Eventually(failed, () => Click(failed, "Pass 2FA"));
        await Eventually(failed, () => Assert.NotNull(failed.Find(".rz-dialog input")));
        // Here the code box is found by placeholder and set through its callbacks instead of
        // changing the raw input.
        await Choose(failed, failed.FindComponents<RadzenTextBox>().Single(t => t.Instance.Placeholder == "Put code here...").Instance, "123456");
        Click(failed, "Submit");
        // Even after the failed load, the item dropdown ends up enabled once 2FA passes.
        await Eventually(failed, () => Assert.False(failed.FindComponents<RadzenDropDown<string>>().Single(d => d.Instance.Placeholder == "Select item...").Instance.Disabled));
    }

    [Fact]
    public void LiveOpsPages_WithoutTheirFlags_GoHomeOrShowTheNotice()
    {
        // Removes all seven live-ops flags but keeps the rest, so only these pages' own gates can
        // refuse.
        SignIn(Everything & ~ControlPanelPermission.AccountLiveOpsView & ~ControlPanelPermission.AccountLiveOpsAdmin & ~ControlPanelPermission.SendEmails
            & ~ControlPanelPermission.ItemMgmtView & ~ControlPanelPermission.ItemMgmtEnable & ~ControlPanelPermission.SEND_INBOX_MESSAGE_WITH_REWARDS & ~ControlPanelPermission.SEND_INBOX_MESSAGE_WITHOUT_REWARDS);
        // BaseUri is where a redirect home lands.
        var home = Services.GetRequiredService<NavigationManager>().BaseUri;
        foreach (var page in new[] { typeof(Inboxes), typeof(Inbox), typeof(SendEmailPage) })
        {
            // Moving elsewhere first proves that rendering the page caused the redirect, not an
            // address already at home.
            Services.GetRequiredService<NavigationManager>().NavigateTo("/somewhere");
            // The component type varies in the loop, so it is rendered from a fragment instead of
            // the generic Render.
            Render(builder => { builder.OpenComponent(0, page); builder.CloseComponent(); });
            Assert.Equal(home, Uri);
        }

        // Item management stays on its address and shows a notice instead of redirecting.
        Assert.Contains("You don't have permission to see this page.", Render<UserItemManagement>().Markup);
    }
}
