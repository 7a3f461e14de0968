// Stand-in for the backend's wallet, whitelist and game-server routes: balances, internal
// transactions and the wallet's tokens answer from the seed (the blockchain is not reached; a
// send moves the tokens and makes up a transaction hash), the email whitelist lives in memory, and
// the standby servers come from a seeded list of the hosting provider's sessions.
using System.Security.Cryptography;
using Common.Dto.ControPanel;
using Common.Dto.Transactions;
using Common.Orchestration.Models;
using VerkoSdk.ApiModels;
using VerkoSdk.ApiModels.SendTokensDto;
using static Common.Dto.Tokens.TokensDto;

namespace ControlPanelBackend;

public record WhitelistEntry(string Email);

public record SendTokensRequest(List<TokenDto> SendTokens, string DestinationAddress);

public static class Web3ServersRoutes
{
    public static void MapWeb3Servers(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var balances = store.List<BalanceDto>("balances");
        var transactions = store.List<InternalTransactionsDto>("internalTransactions");
        var nfts = store.List<NFT>("walletNfts");
        var fungibles = store.List<FTokens>("walletFungibles");
        var whitelist = store.List<string>("whitelist");
        var standbyConfig = store.Get<Dictionary<string, Dictionary<string, int>>>("standbyConfig");
        var standbySessions = store.Get<Dictionary<string, List<GameyeSessionInfo>>>("standbySessions");
        var activeSessions = store.Get<Dictionary<string, List<GameyeSessionInfo>>>("activeSessions");

        // An empty list filters nothing.
        static bool In(string list, string value) =>
            string.IsNullOrEmpty(list) || list.Split(',', StringSplitOptions.TrimEntries).Contains(value);

        app.MapGet("/Balances/get-all-balances", (string users, string collections, string nonces, int from, int size) =>
        {
            var found = balances.Where(b => In(users, b.UserId) && In(collections, b.Token_Id) && In(nonces, b.Nonce)).ToList();
            return new BalancesResponseDto { Balances = found.Skip(from).Take(size).ToList(), Count = found.Count };
        });
        app.MapGet("/TransactionsAndOperationsView/get-transactions", (string userIds, string tokenIds, string txHashes, string nonces, int from, int size) =>
        {
            var found = transactions.Where(t => In(userIds, t.User_Id) && In(tokenIds, t.TokenId) && In(txHashes, t.ChainTxHash) && In(nonces, t.Nonce)).ToList();
            return new InternalTransactionsListDto { Transactions = found.Skip(from).Take(size).ToList(), Count = found.Count };
        });

        app.MapGet("/Tokens/get-nfts", (int from, int size) => nfts.Skip(from).Take(size));
        app.MapGet("/Tokens/get-fungibles", (int from, int size) => fungibles.Skip(from).Take(size));
        app.MapPost("/Tokens/send-tokens", (SendTokensRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.DestinationAddress) || request.SendTokens.Count == 0)
            {
                return Results.Json(new SendTokenResultDto());
            }

            foreach (var token in request.SendTokens)
            {
                if (token.Type == "nft")
                {
                    nfts.RemoveAll(n => n.Collection == token.Token && n.Nonce == token.Nonce);
                }
                else if (fungibles.FirstOrDefault(f => f.Identifier == token.Token) is { } fungible)
                {
                    fungible.Balance -= token.Amount;
                }
            }

            return Results.Json(new SendTokenResultDto { hash = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant() });
        });

        app.MapGet("/gameadmin/get-whitelist-count", () => whitelist.Count.ToString());
        app.MapPost("/gameadmin/add-to-whitelist", (WhitelistEntry entry) =>
        {
            if (!whitelist.Contains(entry.Email.Trim()))
            {
                whitelist.Add(entry.Email.Trim());
            }

            return whitelist.Count.ToString();
        });
        app.MapPost("/gameadmin/remove-from-whitelist", (WhitelistEntry entry) =>
        {
            whitelist.Remove(entry.Email.Trim());
            return whitelist.Count.ToString();
        });
        app.MapPost("/gameadmin/add-emails-to-whitelist", (List<WhitelistEntry> entries) =>
        {
            whitelist.AddRange(entries.Select(e => e.Email).Distinct().Where(e => !whitelist.Contains(e)).ToList());
            return whitelist.Count.ToString();
        });
        app.MapPost("/gameadmin/get-not-whitelisted-emails", (List<WhitelistEntry> entries) =>
            string.Join(", ", entries.Select(e => e.Email).Where(e => !whitelist.Contains(e))));

        Dictionary<string, int> Config(string buildId) =>
            standbyConfig.TryGetValue(buildId, out var locations) ? locations : standbyConfig[buildId] = new();

        app.MapGet("/standbyserversconfiguration/get-standby-sessions-config", (string buildId) => Config(buildId));
        app.MapGet("/standbyserversconfiguration/get-gameye-current-standby-sessions", (string buildId) =>
            standbySessions.GetValueOrDefault(buildId) ?? new());
        app.MapGet("/standbyserversconfiguration/get-gameye-current-active-sessions", (string buildId) =>
            activeSessions.GetValueOrDefault(buildId) ?? new());
        app.MapPost("/standbyserversconfiguration/insert", (ServerConfigurationToInsertModel model) =>
            Config(model.BuildId)[model.LocationConfiguration.Location] = model.LocationConfiguration.TargetStandbyCount);
        app.MapPost("/standbyserversconfiguration/update", (ServerConfigurationToUpdateModel model) =>
            standbyConfig[model.BuildId] = model.LocationsConfiguration.ToDictionary(l => l.Location, l => l.TargetStandbyCount));
        app.MapPost("/standbyserversconfiguration/delete", (ServerConfigurationToDeleteModel model) =>
            Config(model.BuildId).Remove(model.LocationToRemove));
    }
}
