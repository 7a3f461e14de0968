// Stand-in for the backend's live-ops routes: inbox messages with their recipients and rewards,
// player items, the item-management 2FA check (a code from the settings) and emails, which it
// keeps and logs instead of sending.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Common.Data.Entities;
using Common.Dto.ControPanel;
using Common.Dto.ControPanel.UserItemManagement;
using Common.Dto.Inbox;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using VerkoSdk;

namespace ControlPanelBackend;

public record SentEmail(string Nickname, EmailOptions Email);

public static class LiveOpsRoutes
{
    public static void MapLiveOps(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var accounts = store.List<AccountRecord>("accounts");
        var messages = store.List<InboxMessage>("inboxMessages");
        var rewardPools = store.List<string>("rewardPools");
        var itemNames = store.List<string>("items");
        var items = store.List<PlayerItemRecord>("playerItems");
        var emails = store.List<SentEmail>("sentEmails");
        var logger = app.Services.GetRequiredService<ILogger<Store>>();

        AccountRecord Account(string idOrName) => accounts.FirstOrDefault(a => a.AccountId == idOrName || a.Nickname == idOrName);

        // The signed-in user's id, from the unsigned id token that the pages send.
        string Caller(HttpRequest request)
        {
            try
            {
                var payload = request.Headers.Authorization.ToString().Split('.')[1];
                return JsonDocument.Parse(WebEncoders.Base64UrlDecode(payload)).RootElement.GetProperty("sub").GetString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        app.MapGet("/inbox/GetRewardPoolsAndItems", () =>
            new OperationResult<RewardsPoolsAndItems> { Data = new RewardsPoolsAndItems { RewardsPools = rewardPools, Items = itemNames } });
        app.MapGet("/inbox/GetInboxMessage", (int id) => messages.FirstOrDefault(m => m.Id == id) is { } message
            ? new OperationResult<InboxMessage> { Data = message }
            : new OperationResult<InboxMessage> { IsError = true, Message = $"Inbox message {id} not found" });
        app.MapPost("/inbox/GetAccountNicknames", (AccountNicknamesRequested requested) => new OperationResult<List<AccountNickname>>
        {
            Data = accounts.Where(a => requested.AccountIds.Contains(a.AccountId) || requested.Nicknames.Contains(a.Nickname))
                .Select(a => new AccountNickname(a.AccountId, a.Nickname)).ToList(),
        });
        app.MapPost("/inbox/SendMessage", (HttpRequest request, InboxMessage message) =>
        {
            var stored = messages.FirstOrDefault(m => m.Id == message.Id);
            if (message.Id != 0 && stored == null)
            {
                return Results.NotFound(new OperationResult { IsError = true, Message = $"Inbox message {message.Id} not found" });
            }

            message.AccountIds ??= Array.Empty<string>();
            // The picked dates come without a zone mark; they are UTC, as their names say.
            message.FromDateUTC = DateTime.SpecifyKind(message.FromDateUTC, DateTimeKind.Utc);
            message.EndDateUTC = DateTime.SpecifyKind(message.EndDateUTC, DateTimeKind.Utc);
            message.CreatedBy = stored?.CreatedBy ?? Caller(request);
            message.LastModifiedBy = Caller(request);
            message.LastModifiedUTC = DateTime.UtcNow;
            if (stored == null)
            {
                message.Id = messages.Select(m => m.Id).DefaultIfEmpty().Max() + 1;
                messages.Add(message);
            }
            else
            {
                messages[messages.IndexOf(stored)] = message;
            }

            return Results.Json(new OperationResult());
        });
        app.MapGet("/v13/inbox", (HttpRequest request, string datefilter) =>
        {
            if (!string.IsNullOrEmpty(datefilter))
            {
                var query = QueryHelpers.ParseQuery(request.QueryString.Value);
                query["$filter"] = query.TryGetValue("$filter", out var filter) ? $"({filter}) and ({datefilter})" : datefilter;
                request.QueryString = QueryString.Create(query);
            }

            return OData.Query(request, messages);
        });
        app.MapPost("/inbox/getnicknames", ([FromBody] string[] accountIds) => new OperationResult<Dictionary<string, string>>
        {
            Data = accountIds.Distinct().ToDictionary(id => id, id => Account(id)?.Nickname),
        });

        app.MapGet("/useritemmanagement/getallcategories", () => new OperationResult<List<string>> { Data = store.List<string>("itemCategories") });
        app.MapGet("/useritemmanagement/getuseritemsbycategory", (string accIdOrName, string category) =>
            Account(accIdOrName) is { } account
                ? new OperationResult<List<PlayerItemRecord>> { Data = items.Where(i => i.AccountId == account.AccountId && (category == "All" || i.Category == category)).ToList() }
                : new OperationResult<List<PlayerItemRecord>> { IsError = true, Message = $"Account {accIdOrName} not found" });
        app.MapGet("/useritemmanagement/getallnicknames", () => accounts.Select(a => a.Nickname));
        app.MapGet("/useritemmanagement/getcategoriesitemsnicks", () => new GetCategoriesItemsNicksDto
        {
            Categories = store.List<string>("itemCategories").ToList(),
            Items = itemNames,
            Nicknames = accounts.Select(a => a.Nickname).ToList(),
        });
        app.MapGet("/useritemmanagement/changeitemsquantity", (string accIdOrName, string itemName, string quantity) =>
        {
            var account = Account(accIdOrName);
            if (account == null || !decimal.TryParse(quantity.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            {
                return Results.BadRequest(account == null ? $"Account {accIdOrName} not found" : $"Quantity {quantity} is not a number");
            }

            var item = items.FirstOrDefault(i => i.AccountId == account.AccountId && i.Name == itemName);
            if (item == null)
            {
                items.Add(item = new PlayerItemRecord { AccountId = account.AccountId, Name = itemName, DisplayName = itemName, Category = "Other" });
            }

            item.Quantity = amount;
            return Results.Ok();
        });
        app.MapGet("/useritemmanagement/burnalluseritems", (string accIdOrName) =>
            Account(accIdOrName) is { } account ? Results.Ok(items.RemoveAll(i => i.AccountId == account.AccountId)) : Results.BadRequest($"Account {accIdOrName} not found"));
        app.MapGet("/twofactorauthcontrolpanelwhitelist/check-2fa-useritemmanagement-account-code", (string code) =>
            code == app.Configuration["TwoFactorCode"]);

        app.MapPost("/sendemails/send-default-email-by-nickname", (string nickname, EmailOptions email) =>
        {
            if (Account(nickname) == null)
            {
                return Results.BadRequest($"No player is called {nickname}");
            }

            emails.Add(new SentEmail(nickname, email));
            logger.LogInformation("Email to {Nickname} from {From}: {Subject}\n{Text}", nickname, email.From, email.Subject, email.Text);
            return Results.Ok();
        });
    }
}
