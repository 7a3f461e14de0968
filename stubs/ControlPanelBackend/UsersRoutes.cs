// Stand-in for the backend, identity and game-server routes of the player pages: accounts, their
// characters, weapons, bans, reports, cheats, AFK sessions, battle passes, items, clones and audit.
using System.Linq.Dynamic.Core;
using System.Text.Json;
using CantinaRoyale.Data.Entities;
using Common;
using Common.Data.Entities.GameContext;
using Common.Dto.ControPanel;
using Common.Dto.ControPanel.ManualAudit;
using Common.Dto.GameData;
using Microsoft.AspNetCore.Mvc;
using Radzen;
using VerkoSdk;
using VerkoSdk.ApiModels.GameEconomy;
using VerkoSdk.VerkoClient;
using static CantinaRoyale_ControlPanel_Backend.Services.ScriptsService;

namespace ControlPanelBackend;

public class AccountRecord : PlayerAccount
{
    public DateTime UtcCreated { get; set; }
}

public class NftRecord : NFTCharacterShortData
{
    public string AccountId { get; set; }
}

public class WeaponRecord : WeaponShortData
{
    public string AccountId { get; set; }
}

public class PlayerItemRecord : PlayerItem
{
    public string AccountId { get; set; }
}

public class BattlePassRecord : BattlePassCPData
{
    public string AccountId { get; set; }
}

public record AfkSession(string AccountId, DateTime Date);

public static class UsersRoutes
{
    public static void MapUsers(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var accounts = store.List<AccountRecord>("accounts");
        var bans = store.List<AccountBan>("bans");
        var reasons = store.List<AccountBanReason>("banReasons");
        var reports = store.List<AccountReported>("reports");
        var impressions = store.List<HomeScreenImpression>("impressions");
        var afk = store.List<AfkSession>("afkSessions");
        var history = store.List<UserProfileHistory>("nicknameHistory");
        var nfts = store.List<NftRecord>("nfts");
        var weapons = store.List<WeaponRecord>("weapons");
        var weaponDatas = store.List<WeaponDatasCPDto>("weaponDatas");
        var passes = store.List<BattlePassRecord>("battlePasses");
        var items = store.List<PlayerItemRecord>("playerItems");
        var web3Bans = store.List<Web3BannedUserDto>("web3Bans");
        var localization = store.List<Localization>("localization");
        var reportTypes = store.List<Localization>("reportTypes");
        var audit = store.List<ManualAuditDto>("manualAudit");

        string Nickname(string accountId) => accounts.FirstOrDefault(a => a.AccountId == accountId)?.Nickname;
        PlayerItemRecord Copy(PlayerItemRecord i, string to) => new() { AccountId = to, Name = i.Name, DisplayName = i.DisplayName, Category = i.Category, Quantity = i.Quantity };

        app.MapGet("/v4/playeraccount", (HttpRequest r) => OData.Query(r, accounts));
        app.MapGet("/v2/userprofilehistory", (HttpRequest r) => OData.Query(r, history));
        app.MapGet("/v12/accountban", (HttpRequest r) => OData.Query(r, bans));
        app.MapGet("/v10/accountreported", (HttpRequest r) => OData.Query(r, reports));
        app.MapGet("/v9/homescreenimpression", (HttpRequest r) => OData.Query(r, impressions));

        app.MapGet("/playeraccount/get-web3-banned-users", (int page, int size) => web3Bans.Skip(page * size).Take(size));
        app.MapGet("/playeraccount/unban-web3-user", (string userId) => web3Bans.RemoveAll(b => b.UserId == userId));
        app.MapPost("/playeraccount/ban-web3-users", ([FromBody] string[] userIds) =>
        {
            var banned = userIds.Select(id => new Web3BannedUserDto(id, Nickname(id), DateTime.UtcNow)).ToList();
            web3Bans.AddRange(banned);
            return banned;
        });

        app.MapGet("/utils/get-localization", () => localization);
        app.MapGet("/utils/get-reports-type-localization", () => reportTypes);
        app.MapGet("/accountbanreason/get-all", () => reasons);
        app.MapGet("/playeraccount/get-by-id", (string playerAccountId) =>
            accounts.FirstOrDefault(a => a.AccountId == playerAccountId) is { } account ? Results.Json(account) : Results.NotFound($"Account {playerAccountId} not found"));
        app.MapGet("/playeraccount/get-short-nfts-info", (string playerAccountId) => nfts.Where(n => n.AccountId == playerAccountId));
        app.MapGet("/playeraccount/get-short-weapons-info", (string playerAccountId) => weapons.Where(w => w.AccountId == playerAccountId));
        app.MapGet("/playeraccount/get-weapons-datas", () => new OperationResult<List<WeaponDatasCPDto>> { Data = weaponDatas });

        app.MapGet("/playeraccount/reward-weapon", (string accountId, string weaponRewardId, int level) =>
        {
            var data = weaponDatas.FirstOrDefault(w => w.Id == weaponRewardId);
            if (data == null)
            {
                return Results.BadRequest($"Weapon {weaponRewardId} does not exist");
            }

            weapons.Add(new WeaponRecord { AccountId = accountId, Id = weapons.Count + 1, UniqueId = $"{data.Id}-{weapons.Count + 1}-lvl{level}" });
            return Results.Ok();
        });

        app.MapGet("/playeraccount/scriptexecute", (string accountId, string scriptName, string scriptData) =>
        {
            var script = JsonSerializer.Deserialize<WeaponsScriptData>(scriptData);
            var pool = weaponDatas.Where(w => w.Collection == script.weaponCollection && w.StarLevel >= script.minStarLevel && w.StarLevel <= script.maxStarLevel).ToList();
            if (pool.Count == 0)
            {
                return new OperationResult { IsError = true, Message = "No weapons fit the script" };
            }

            for (var i = 0; i < script.count; i++)
            {
                weapons.Add(new WeaponRecord { AccountId = accountId, Id = weapons.Count + 1, UniqueId = $"{pool[i % pool.Count].Id}-{weapons.Count + 1}" });
            }

            return new OperationResult();
        });

        app.MapGet("/account/force-update-username", (string username, string userId) =>
        {
            var account = accounts.FirstOrDefault(a => a.AccountId == userId);
            if (account == null || string.IsNullOrWhiteSpace(username) || accounts.Any(a => a.Nickname == username))
            {
                return new UpdateUsernameResult { success = false, error = account == null ? "No such account" : $"Nickname '{username}' is not available" };
            }

            account.Nickname = username;
            history.Insert(0, new UserProfileHistory { UserId = userId, UserName = username, UtcModified = DateTime.UtcNow, IsForceChange = true });
            return new UpdateUsernameResult { success = true };
        });

        app.MapPost("/playeraccount/ban", (AccountBan ban) =>
        {
            ban.AccountBanReason = reasons.FirstOrDefault(r => r.Id == ban.ReasonId);
            bans.Insert(0, ban);
        });
        app.MapPost("/playeraccount/unban", (AccountBan ban) =>
        {
            var stored = bans.FirstOrDefault(b => b.AccountId == ban.AccountId && b.ReasonId == ban.ReasonId && b.CreatedAt == ban.CreatedAt);
            if (stored == null)
            {
                return Results.NotFound("No such ban");
            }

            stored.IsUnbannedManually = true;
            stored.EndAt = DateTime.UtcNow;
            return Results.Ok();
        });

        app.MapGet("/playeraccount/get-battle-passes", (string playerAccountId) =>
            passes.FirstOrDefault(p => p.AccountId == playerAccountId) ?? new BattlePassRecord { AccountId = playerAccountId, HistoricBattlePasses = new() });
        app.MapGet("/playeraccount/create-battle-pass", (string playerAccountId) =>
        {
            var pass = passes.FirstOrDefault(p => p.AccountId == playerAccountId);
            if (pass == null)
            {
                passes.Add(pass = new BattlePassRecord { AccountId = playerAccountId, HistoricBattlePasses = new() });
            }

            return pass.CurrentBattlePass ??= store["currentBattlePass"].Deserialize<BattlePassCPCloudData>();
        });
        app.MapPost("/playeraccount/update-battle-pass", (string playerAccountId, BattlePassCPCloudData update) =>
        {
            var pass = passes.FirstOrDefault(p => p.AccountId == playerAccountId);
            if (pass?.CurrentBattlePass?.EventId != update.EventId)
            {
                return Results.BadRequest("The player has no such current battle pass");
            }

            pass.CurrentBattlePass = update;
            return Results.Ok();
        });

        app.MapGet("/playersession/get-acc-afk-stat", (string accountId, string filter, string orderBy, int skip, int top) =>
        {
            var days = Query(afk.Where(s => s.AccountId == accountId).GroupBy(s => s.Date.Date)
                .Select(g => new PlayerSessionAfkModel { Date = g.Key, Count = g.Count() }).OrderByDescending(d => d.Date), filter, orderBy);
            return new GetAccountAfkStatResponse { DataToShow = days.Skip(skip).Take(top).ToList(), CountOfAllData = days.Count };
        });

        // The grids' own filter and orderBy text (Radzen's expressions) is applied before the count
        // and the paging, with the parser that Radzen carries.
        List<T> Query<T>(IEnumerable<T> rows, string filter, string orderBy)
        {
            var query = rows.AsQueryable();
            query = string.IsNullOrEmpty(filter) ? query : query.Where(filter);
            return (string.IsNullOrEmpty(orderBy) ? query : query.OrderBy(orderBy)).ToList();
        }

        EvilUserPageStatResponse Grouped(IEnumerable<string> accountIds, string filter, string orderBy, int? skip, int? top)
        {
            var rows = Query(accountIds.GroupBy(id => id).Select(g => new EvilUserPagePlayerModel { AccountId = g.Key, Nickname = Nickname(g.Key), Count = g.Count() })
                .OrderByDescending(r => r.Count), filter, orderBy);
            return new EvilUserPageStatResponse { DataToShow = rows.Skip(skip ?? 0).Take(top ?? rows.Count).ToList(), CountOfAllData = rows.Count };
        }

        app.MapGet("/playersession/get-accounts-grouped-afk-stat", (DateTime dateFrom, DateTime dateTo, string filter, string orderBy, int? skip, int? top) =>
            Grouped(afk.Where(s => s.Date >= dateFrom && s.Date < dateTo).Select(s => s.AccountId), filter, orderBy, skip, top));
        app.MapPost("/homescreenimpression/get-accounts-grouped-cheat-stat", (GetAccountsGroupedCheatStatBodyDto body) =>
            Grouped(impressions.Where(i => i.UtcDate >= body.DateFrom && i.UtcDate < body.DateTo && i.CheatFlags > 1
                && (body.SelectedIncludingCheatFlags == null || (i.CheatFlags & (long)body.SelectedIncludingCheatFlags) != 0)).Select(i => i.AccountId), body.Filter, body.OrderBy, body.Skip, body.Top));
        app.MapPost("/accountreported/get-accounts-grouped-reported-stat", (GetAccountsGroupedReportedStatBodyDto body) =>
            Grouped(reports.Where(r => r.ReportTime >= body.DateFrom && r.ReportTime < body.DateTo
                && (body.SelectedEnumReportType.Count == 0 || body.SelectedEnumReportType.Contains(r.AccountReportedReason.NameId))).Select(r => r.AccountId), body.Filter, body.OrderBy, body.Skip, body.Top));

        app.MapGet("/character/get-manual-audit-info", (DateTime from) => audit.Where(a => a.DateCreated >= from));

        app.MapGet("/game/{version}/Auth/CloneUserCP", (string accountIdFrom, string email, string accountIdTo) =>
        {
            var from = accounts.FirstOrDefault(a => a.AccountId == accountIdFrom);
            if (from == null)
            {
                return new CloneUserResponse { Error = $"Account {accountIdFrom} not found" };
            }

            if (string.IsNullOrEmpty(accountIdTo))
            {
                accountIdTo = $"acc-{Guid.NewGuid():N}"[..12];
                accounts.Insert(0, new AccountRecord { AccountId = accountIdTo, Nickname = email, AvatarUrl = from.AvatarUrl, UtcCreated = DateTime.UtcNow });
            }

            weapons.RemoveAll(w => w.AccountId == accountIdTo);
            weapons.AddRange(weapons.Where(w => w.AccountId == accountIdFrom).ToList()
                .Select(w => new WeaponRecord { AccountId = accountIdTo, Id = w.Id, UniqueId = w.UniqueId, NftId = w.NftId, ImageUrl = w.ImageUrl }));
            items.RemoveAll(i => i.AccountId == accountIdTo);
            items.AddRange(items.Where(i => i.AccountId == accountIdFrom).ToList().Select(i => Copy(i, accountIdTo)));
            return new CloneUserResponse { AccountId = accountIdTo };
        });
    }
}
