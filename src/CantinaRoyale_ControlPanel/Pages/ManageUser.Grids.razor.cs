/*
 * Loads the data grids and runs the account actions of the user management page for one account,
 * identified by AccountId. Most grid loaders follow the same path. Each one reads a service base
 * URL from the "Domains" configuration section and sends the token from TokenService as a bearer
 * header on a fresh HttpClient. It pins the grid's filters to the current account, builds an OData
 * query with a default newest-first order, and stores the returned page and total count. The
 * loaders share IsDataLoading and Messages: messages are cleared when a load starts and
 * NegativeMessage is set when it fails. Each loader hides its grid through the grid's Style when
 * the total is zero or the request fails.
 */
#nullable disable
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using DalveNia.Helpers;
using Common;
using Common.Data.Entities;
using Common.Data.Entities.GameContext;
using Common.Dto.ControPanel;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using System.Net.Http.Headers;
using CantinaRoyale.Data.Entities;
using CantinaRoyale_ControlPanel_Backend.Services;
using VerkoSdk.ApiModels.GameEconomy;
using System.Text.Json;
using Common.Dto.GameData;
namespace CantinaRoyale_ControlPanel.Pages;

partial class ManageUser
{
    [Inject] private DialogService DialogService { get; set; }
    [Inject] private ILogger<ManageUser> logger { get; set; }
    [Inject] private IConfiguration Configuration { get; set; }
    [Inject] private NavigationManager nav { get; set; }
    [Inject] private PermissionService PermissionService { get; set; }
    /// <summary>
    /// Each request in this file gets its bearer token from ReadIdToken just before the request is
    /// sent, rather than caching a token on the page.
    /// </summary>
    [Inject] private TokenService TokenService { get; set; }
    /// <summary>
    /// Holds the positive and negative result texts. Every action clears them first, so only the
    /// outcome of the latest action is shown.
    /// </summary>
    private ActionMessageResultStrings Messages = new ActionMessageResultStrings();

    private PlayerAccount CurrentAccount { get; set; } = new PlayerAccount();
    private List<VerkoSdk.VerkoClient.NFTCharacterShortData> AccountShortNftsInfo { get; set; } = new List<VerkoSdk.VerkoClient.NFTCharacterShortData>();
    private List<Localization> Localizations = new List<Localization>();
    /// <summary>
    /// The reward form starts at level 1 and amount 1, with zero wear and zero XP.
    /// </summary>
    private RewardDismantleWeaponDto WeaponToReward { get; set; } = new RewardDismantleWeaponDto() { Level = 1, Amount = 1, Wear = 0, XP = 0 };
    private IEnumerable<WeaponDatasCPDto> WeaponRewardDatas { get; set; } = new List<WeaponDatasCPDto>();
    private List<WeaponShortData> AccountShortWeaponsInfo { get; set; } = new List<WeaponShortData>();
    private string NicknameToChange = "";
    private List<AccountBanReason> BanReasons { get; set; } = new List<AccountBanReason>();
    /// <summary>
    /// HistoricBattlePasses starts as an empty list, so it can be enumerated before any battle pass
    /// data arrives.
    /// </summary>
    private BattlePassCPData AccountBattlePasses { get; set; } = new BattlePassCPData() { HistoricBattlePasses = new List<BattlePassCPCloudData>() };
    private string CloneToEmail { get; set; } = "";
    private string CloneFromAccountId { get; set; } = "";
    private IEnumerable<string> WeaponsCollections { get; set; } = Enumerable.Empty<string>();
    private CantinaRoyale_ControlPanel_Backend.Services.ScriptsService.WeaponsScriptData weaponsScriptData { get; set; } = new CantinaRoyale_ControlPanel_Backend.Services.ScriptsService.WeaponsScriptData();

    #region Side Menu - Account Actions
    /// <summary>
    /// Replaced only when GetUserItemsByCategory succeeds, so after a failed load it still holds
    /// the previous category's items.
    /// </summary>
    private List<PlayerItem> UserItems { get; set; } = new();
    /// <summary>
    /// Filled by GetAllCategories and left unchanged when that call fails.
    /// </summary>
    private List<string> Categories { get; set; } = new();
    #endregion


    /// <summary>
    /// Unlike the OData loaders, this one passes the grid's raw filter, orderBy, skip and top
    /// through GetDataFromBackend along with the accountId. It also leaves the loading flag and
    /// messages alone.
    /// </summary>
    private async Task AfkPlayerSessionLoadData(LoadDataArgs args)
    {
        var result = await GetDataFromBackend("playersession/get-acc-afk-stat", new Dictionary<string, object>()
        {
            { "accountId", this.AccountId },
            { "filter", args.Filter },
            { "orderBy", args.OrderBy },
            { "skip", args.Skip },
            { "top", args.Top }
        });
        // On an error result nothing is updated, so the grid keeps its previous rows and count.
        if (!result.IsError)
        {
            // Data is a JSON string. DataToShow is the current page of rows, and CountOfAllData is
            // the total used by the pager.
            var afkStat = JsonConvert.DeserializeObject<GetAccountAfkStatResponse>(result.Data);
            AfkPlayerSessionDataLt = afkStat.DataToShow;
            AfkPlayerSessionDataLtCount = afkStat.CountOfAllData;
            // A zero total hides the grid. Unlike the report grid, it is never shown again by this
            // method.
            if (AfkPlayerSessionDataLtCount == 0)
            {
                AfkPlayerSessionDataGrid.Style = "display: none;";
            }
            StateHasChanged();
        }
    }
    private async Task AccountReportedLoadData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            // A missing Control_Panel_Backend_Url makes the Uri constructor throw, and that lands
            // in the catch below.
            var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var GetAccountReportedUri = new Uri(new Uri(serverUrl), "/v10/accountreported");
            // AddOrReplaceFilter replaces any existing filter on AccountId, so this account
            // restriction always wins over a value typed into the grid.
            args.AddOrReplaceFilter(new FilterDescriptor() { FilterOperator = FilterOperator.Equals, FilterValue = this.AccountId, Property = "AccountId" });
            var filterstrings = args.Filters.ToODataFilterString<AccountReported>(AccountReportedDataGrid);
            // Only the FilterWithoutDate string is sent as the OData $filter.
            args.Filter = filterstrings.FilterWithoutDate;
            // Without a user-chosen sort, reports are listed newest first.
            if (String.IsNullOrEmpty(args.OrderBy))
            {
                args.OrderBy = "ReportTime desc";
            }

            // count: true asks for the total match count along with the page. For example, skip 20
            // and top 10 return rows 21 to 30, while Count could report 57 for the pager.
            GetAccountReportedUri = GetAccountReportedUri.GetODataUri(filter: args.Filter, top: args.Top, skip: args.Skip, orderby: args.OrderBy, expand: null, select: null, count: true);

            var GetAccountReportedRequest = new HttpRequestMessage(HttpMethod.Get, GetAccountReportedUri);
            var response = await cli.SendAsync(GetAccountReportedRequest);
            // Value holds only the requested page. Count is the total that sets the grid's
            // visibility below.
            var result = await response.ReadAsync<ODataServiceResult<AccountReported>>();
            AccountReportedDataLt = result.Value.AsODataEnumerable();

            AccountReportedDataLtCount = result.Count;
            // An empty result hides the grid entirely, and a later load with rows shows it again.
            if (AccountReportedDataLtCount == 0)
            {
                AccountReportedDataGrid.Style = "display: none;";
            }
            else
            {
                AccountReportedDataGrid.Style = null;
            }

            IsDataLoading = false;

            StateHasChanged();

        }
        catch (Exception e)
        {
            // A failed load hides the grid. The finally block still clears IsDataLoading and
            // re-renders even though the catch returns.
            AccountReportedDataGrid.Style = "display: none;";
            logger.LogError("[ERROR] /accountreported err: " + e.Message);
            Messages.NegativeMessage = e.Message;
            return;
        }
        finally
        {
            IsDataLoading = false;
            StateHasChanged();
        }
    }
    private async Task HomeScreenImpressionLoadData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var GetCheatingResultUri = new Uri(new Uri(serverUrl), "/v9/homescreenimpression");

            // Keeps only rows whose CheatFlags is greater than 1 and also not equal to 17. For
            // example, 5 passes, while 1 and 17 are both dropped.
            args.AddOrReplaceFilter(new FilterDescriptor() { FilterOperator = FilterOperator.GreaterThan, FilterValue = 1, SecondFilterOperator = FilterOperator.NotEquals, SecondFilterValue = 17, LogicalFilterOperator = LogicalFilterOperator.And, Property = "CheatFlags" });

            // Restricts the rows to those whose Platform equals "android".
            args.AddOrReplaceFilter(new FilterDescriptor() { FilterOperator = FilterOperator.Equals, FilterValue = "android", Property = "Platform" });

            // This restriction is added last, so it applies together with the two fixed filters
            // above.
            args.AddOrReplaceFilter(new FilterDescriptor() { FilterOperator = FilterOperator.Equals, FilterValue = this.AccountId, Property = "AccountId" });
            var filterstrings = args.Filters.ToODataFilterString<HomeScreenImpression>(HomeScreenImpressionDataGrid);
            args.Filter = filterstrings.FilterWithoutDate;
            if (String.IsNullOrEmpty(args.OrderBy))
            {
                // By default, impressions are ordered by UtcDate with the newest first.
                args.OrderBy = "UtcDate desc";
            }

            GetCheatingResultUri = GetCheatingResultUri.GetODataUri(filter: args.Filter, top: args.Top, skip: args.Skip, orderby: args.OrderBy, expand: null, select: null, count: true);

            var GetCheatingResultRequest = new HttpRequestMessage(HttpMethod.Get, GetCheatingResultUri);
            var response = await cli.SendAsync(GetCheatingResultRequest);
            var result = await response.ReadAsync<ODataServiceResult<HomeScreenImpression>>();
            HomeScreenImpressionDataLt = result.Value.AsODataEnumerable();

            HomeScreenImpressionDataLtCount = result.Count;
            if (HomeScreenImpressionDataLtCount == 0)
            {
                HomeScreenImpressionDataGrid.Style = "display: none;";
            }
            else
            {
                HomeScreenImpressionDataGrid.Style = null;
            }
            IsDataLoading = false;

            StateHasChanged();

        }
        catch (Exception e)
        {
            HomeScreenImpressionDataGrid.Style = "display: none;";
            logger.LogError("[ERROR] /cheating err: " + e.Message);
            Messages.NegativeMessage = e.Message;
            return;
        }
        finally
        {
            IsDataLoading = false;
            StateHasChanged();
        }
    }
    /// <summary>
    /// Loads the account's bans. Like the report, cheat and history loaders, it sets Style in both
    /// directions, so the grid reappears when bans exist again.
    /// </summary>
    private async Task GetAccountBansById(LoadDataArgs args)
    {
        // There is no finally block here, so the success path and the catch path each reset
        // IsDataLoading themselves.
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var GetAccountBanUri = new Uri(new Uri(serverUrl), "/v12/accountban");
            args.AddOrReplaceFilter(new FilterDescriptor() { FilterOperator = FilterOperator.Equals, FilterValue = this.AccountId, Property = "AccountId" });
            var filterstrings = args.Filters.ToODataFilterString<AccountBan>(DataGridBans);
            args.Filter = filterstrings.FilterWithoutDate;
            if (String.IsNullOrEmpty(args.OrderBy))
            {
                // By default, bans are ordered by CreatedAt with the newest first.
                args.OrderBy = "CreatedAt desc";
            }

            GetAccountBanUri = GetAccountBanUri.GetODataUri(filter: args.Filter, top: args.Top, skip: args.Skip, orderby: args.OrderBy, expand: null, select: null, count: true);
            var GetAccountBanRequest = new HttpRequestMessage(HttpMethod.Get, GetAccountBanUri);
            var response = await cli.SendAsync(GetAccountBanRequest);
            var result = await response.ReadAsync<ODataServiceResult<AccountBan>>();
            AccountBans = result.Value.AsODataEnumerable();

            AccountBansCount = result.Count;
            if (AccountBansCount > 0)
            {
                // An empty string clears the hiding style, just as null does in the other loaders.
                DataGridBans.Style = "";
            }
            else
            {
                DataGridBans.Style = "display: none;";
            }

            IsDataLoading = false;

            StateHasChanged();

        }
        catch (Exception e)
        {
            // Unlike the loaders that have a finally block, the failure path here does not call
            // StateHasChanged.
            DataGridBans.Style = "display: none;";
            logger.LogError("[ERROR] /manageUsers/" + this.AccountId + " err: " + e.Message);
            Messages.NegativeMessage = e.Message;
            IsDataLoading = false;
            return;
        }

    }
    /// <summary>
    /// The selection arrives as a dynamic value and is matched to a ban reason through its string
    /// form.
    /// </summary>
    private async Task OnChangeCurrentBanReason(dynamic newBanReason)
    {

        if (newBanReason != null)
        {
            // Matches on Name. If no reason has that name, FirstOrDefault leaves CurrentBanReason
            // null, just as a cleared selection does.
            CurrentBanReason = BanReasons.FirstOrDefault(x => x.Name == newBanReason.ToString());
        }
        else
        {
            CurrentBanReason = null;
        }

    }
    private async Task GetUserProfileHistoryData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            // Profile history comes from the Identity service rather than the control panel
            // backend.
            var identityUrl = Configuration.GetSection("Domains").GetValue<string>("Identity");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var GetUserProfileHistoryUri = new Uri(new Uri(identityUrl), "/v2/userprofilehistory");
            // History rows are keyed by UserId, so the account id is compared against that
            // property instead.
            args.AddOrReplaceFilter(new FilterDescriptor() { FilterOperator = FilterOperator.Equals, FilterValue = this.AccountId, Property = "UserId" });
            var filterstrings = args.Filters.ToODataFilterString<UserProfileHistory>(UserProfileHistoryGrid);
            args.Filter = filterstrings.FilterWithoutDate;
            if (String.IsNullOrEmpty(args.OrderBy))
            {
                // By default, history is ordered by UtcModified with the newest change first.
                args.OrderBy = "UtcModified desc";
            }

            GetUserProfileHistoryUri = GetUserProfileHistoryUri.GetODataUri(filter: args.Filter, top: args.Top, skip: args.Skip, orderby: args.OrderBy, expand: null, select: null, count: true);

            var GetUserProfileHistoryRequest = new HttpRequestMessage(HttpMethod.Get, GetUserProfileHistoryUri);
            var response = await cli.SendAsync(GetUserProfileHistoryRequest);
            var result = await response.ReadAsync<ODataServiceResult<UserProfileHistory>>();
            UserProfileHistoryData = result.Value.AsODataEnumerable();

            UserProfileHistoryDataCount = result.Count;
            if (UserProfileHistoryDataCount > 0)
            {
                UserProfileHistoryGrid.Style = "";
            }
            else
            {
                UserProfileHistoryGrid.Style = "display: none;";
            }

            IsDataLoading = false;

            StateHasChanged();

        }
        catch (Exception e)
        {
            // The failure path hides the history grid and clears the loading flag itself, since
            // there is no finally block.
            UserProfileHistoryGrid.Style = "display: none;";
            logger.LogError("[ERROR] /manageUsers/" + this.AccountId + " err: " + e.Message);
            Messages.NegativeMessage = e.Message;
            IsDataLoading = false;
           
            return;
        }

    }
    private async Task ForceNicknameChange()
    {

        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();


            var identityUrl = Configuration.GetSection("Domains").GetValue<string>("Identity");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The new nickname and the account id are sent as query parameters of a GET request to
            // the Identity service.
            var result = await cli.GetAsync($"{identityUrl}/account/force-update-username?username={NicknameToChange}&userId={AccountId}");
            var resultStr = await result.Content.ReadAsStringAsync();
            // A failed status turns into an exception. The message is the response body when it
            // has one, or a fixed text when it is empty, and either way it is handled by the catch
            // below.
            if (!result.IsSuccessStatusCode)
            {
                if (!String.IsNullOrEmpty(resultStr))
                {
                    throw new Exception(resultStr);
                }
                throw new Exception("Internal error from identity on account/force-update-username");

            }
            var updateResult = JsonConvert.DeserializeObject<UpdateUsernameResult>(resultStr);
            // A successful status can still carry success == false. In that case the identity
            // error is shown and the local nickname is not changed.
            if (updateResult.success == false)
            {
                Messages.NegativeMessage = updateResult.error;
                return;
            }
            else
            {
                // The history grid is reloaded so the new username entry appears, and then
                // ResetProfileHistory runs.
                await UserProfileHistoryGrid.Reload();
              
                StateHasChanged();
                await ResetProfileHistory();

                // Updates the nickname held on the page so it shows the new name without fetching
                // the account again.
                CurrentAccount.Nickname = NicknameToChange;


                Messages.PositiveMessage = "Successfully changed nickname";
            }

        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /account/force-update-username err: " + e.Message);
            Messages.NegativeMessage = e.Message;
            return;
        }
        finally
        {
            // The finally block clears the loading flag on every path but does not call
            // StateHasChanged.
            IsDataLoading = false;
        }



    }

    private async Task GetUserItemsByCategory(string category)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            var gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);


            // The account id is sent as accIdOrName, and the category is trimmed, so " Weapons "
            // is sent as "Weapons".
            var response = await cli.GetAsync($"{gameServerUrl}/useritemmanagement/getuseritemsbycategory?accIdOrName={AccountId}&category={category.Trim()}");
            var content = await response.Content.ReadAsStringAsync();
            var datas = JsonConvert.DeserializeObject<VerkoSdk.OperationResult<List<PlayerItem>>>(content);
            if (!datas.IsError)
            {
                UserItems = datas.Data;
                // SelectedCategory changes only together with a successful item load, so it always
                // matches the items in UserItems.
                SelectedCategory = category;
            }
            else
            {
                // An IsError result becomes an exception, so its Message reaches the log and
                // NegativeMessage through the catch.
                throw new Exception(datas.Message);
            }
        }
        catch (Exception e)
        {
            logger.LogError($"[ERROR] /getuseritemsbycategory {category}. Err: {e.Message}");
            Messages.NegativeMessage = e.Message;
            return;
        }
        finally
        {
            IsDataLoading = false;
            StateHasChanged();
        }
    }

    private async Task GetAllCategories()
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            var gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            var token = await TokenService.ReadIdToken();
            using var cli = new HttpClient();
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await cli.GetAsync($"{gameServerUrl + "/useritemmanagement/getallcategories"}");
            var content = await response.Content.ReadAsStringAsync();
            // The response is an OperationResult wrapping the list of category names.
            var datas = JsonConvert.DeserializeObject<VerkoSdk.OperationResult<List<string>>>(content);
            if (!datas.IsError)
            {
                Categories = datas.Data;
                IsDataLoading = false;
            }
            else
            {
                throw new Exception(datas.Message);
            }
        }
        catch (Exception e)
        {
            logger.LogError($"[ERROR] /getallcategories. Err: {e.Message}");
            Messages.NegativeMessage = e.Message;
            return;
        }
        finally
        {
            IsDataLoading = false;
        }
    }

    /// <summary>
    /// Builds a link path for an account. A null or empty id gives "/", and "abc" gives
    /// "/manageUsers/abc".
    /// </summary>
    public string GoToManageUser(string userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return "/";
        }
        return $"/manageUsers/{userId}";
    }

    public async Task GetTemplatedAccounts()
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            // Each child of the TemplatedAccounts section becomes a key/value pair. Select is
            // lazy, so the section is read each time the sequence is enumerated.
            CloneAccountTemplates = Configuration.GetSection("TemplatedAccounts").GetChildren().Select(x => new KeyValuePair<string, string>(x.Key, x.Value));
        }
        catch (Exception e)
        {
            // Errors are logged under the current AccountId and shown through NegativeMessage.
            logger.LogError("[ERROR] /GetTemplatedAccounts/" + this.AccountId + " err: " + e.Message);
            Messages.NegativeMessage = e.Message;
            IsDataLoading = false;

        }
    }

}
