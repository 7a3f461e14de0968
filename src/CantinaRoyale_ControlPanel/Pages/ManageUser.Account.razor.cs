/*
 * Backs a control panel page for one player account: it loads the account's data when the page
 * opens and carries the admin actions on it (ban, unban, clone, battle pass changes, weapon
 * rewards, a weapons script). On init, a permission check gates a parallel batch of fetches. Each
 * fetch goes through GetDataFromBackend and stores its deserialized result in a page field.
 * Actions that post bodies or target the game server build their own HttpClient with the bearer
 * token from TokenService. All calls share IsDataLoading and the Messages alert state: each clears
 * the messages as it starts and sets a negative or positive message when it ends.
 */
using Common.Dto.ControPanel;
using Common;
using Common.Dto;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using Common.Data.Entities.GameContext;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Radzen.Blazor;
using Radzen;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using VerkoSdk;
using VerkoSdk.VerkoClient;
using Common.Data.Entities;
using Common.Dto.GameData;
using Microsoft.JSInterop;
using CantinaRoyale.Data.Entities;
using Microsoft.AspNetCore.Components.Rendering;

namespace CantinaRoyale_ControlPanel.Pages
{
    public partial class ManageUser
    {
        /// <summary>
        /// Read once in OnInitializedAsync. Without the CanManageUsers flag nothing is fetched.
        /// </summary>
        private ControlPanelPermission PermissionsToView;

        /// <summary>
        /// Route value naming the account. Every request on this page is scoped to it.
        /// </summary>
        [Parameter]
        public string AccountId { get; set; }
        /// <summary>
        /// Shared by every request here. Each one sets it true as it starts and false when it ends,
        /// so with several requests in flight it goes false as soon as the first of them finishes.
        /// </summary>
        private bool IsDataLoading { get; set; }
        /// <summary>
        /// Set only when the initial batch finished with no error message left in Messages.
        /// </summary>
        private bool IsInitDownloaded { get; set; }
        private string WeaponToRewardType { get; set; }
        private string WeaponToRewardCollection { get; set; }
        private int WeaponToRewardStarLevel { get; set; }
        private RadzenDataGrid<UserProfileHistory> UserProfileHistoryGrid { get; set; }
        private IEnumerable<UserProfileHistory> UserProfileHistoryData { get; set; }
        private int UserProfileHistoryDataCount { get; set; }
        /// <summary>
        /// Free text sent with a new ban as its FreeText.
        /// </summary>
        private string CurrentBanReasonComments { get; set; }
        /// <summary>
        /// Optional ban end. Null yields a ban whose EndAt is null; a value must lie after the
        /// current UTC time or BanAccount refuses it.
        /// </summary>
        private DateTime? CurrentBanReasonEndTimeUtc { get; set; }
        private int AccountBansCount { get; set; }
        private RadzenDataGrid<AccountBan> DataGridBans { get; set; }
        private IEnumerable<AccountBan> AccountBans { get; set; }
        /// <summary>
        /// Required by BanAccount, which sends only its Id as the ban's ReasonId.
        /// </summary>
        private AccountBanReason CurrentBanReason { get; set; }
        private RadzenDataGrid<AccountReported> AccountReportedDataGrid { get; set; }
        private IEnumerable<AccountReported> AccountReportedDataLt { get; set; }
        private int AccountReportedDataLtCount { get; set; }

        private RadzenDataGrid<HomeScreenImpression> HomeScreenImpressionDataGrid { get; set; }
        private IEnumerable<HomeScreenImpression> HomeScreenImpressionDataLt { get; set; }
        private int HomeScreenImpressionDataLtCount { get; set; }

        private RadzenDataGrid<PlayerSessionAfkModel> AfkPlayerSessionDataGrid { get; set; }
        private IEnumerable<PlayerSessionAfkModel> AfkPlayerSessionDataLt { get; set; }
        private int AfkPlayerSessionDataLtCount { get; set; }
        /// <summary>
        /// Chooses how GetCloneAccount picks source and target. 0 clones this account to an email,
        /// 2 clones a chosen source account to an email, and any other value needs only a source;
        /// with no email, the target becomes this account.
        /// </summary>
        private int CloningType { get; set; }
        private string SelectedCategory { get; set; }

        /// <summary>
        /// Without CanManageUsers the method returns with IsDataLoading still true, so the page
        /// stays in its loading state.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                IsDataLoading = true;
                // Must finish before anything else, since the flag check below decides whether any
                // data is fetched.
                PermissionsToView = await PermissionService.GetPermissions();
                if (PermissionsToView.HasFlag(ControlPanelPermission.CanManageUsers))
                {
                    Messages.ClearResultMsgs();
                    if (string.IsNullOrEmpty(AccountId))
                    {
                        // This is caught by the handler below, which logs it and shows its
                        // message. The page is left loading.
                        throw new Exception("Account Id is missing");
                    }

                    // The nine fetches run at once and each writes its own field. A failed HTTP
                    // call doesn't throw here, because GetDataFromBackend catches it and reports
                    // it through Messages. An exception thrown while deserializing a response in
                    // one of the callers does propagate through Task.WhenAll to the handler below.
                    await Task.WhenAll(new List<Task> { GetLocalizations(), GetBanReasons(), GetAccountInfoById(), GetAccountShortNftsInfo(), GetAccountShortWeaponsInfo(), GetAccountBattlePasses(), GetTemplatedAccounts(), GetAllCategories(), GetWeaponDatas() });
                    // should no grid search data errors
                    if (!Messages.CheckAreThereAnyErrors())
                    {
                        // Reached only when no fetch left an error message, so after a failed
                        // fetch IsInitDownloaded stays false.
                        IsDataLoading = false;
                        IsInitDownloaded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace. The message is shown to the
                // user too.
                logger.LogError($"[ERROR] /manageUsers/{AccountId} err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
            }
        }

        /// <summary>
        /// Closes the dialog with true before the nickname change runs, so the dialog is gone while
        /// the request is in flight.
        /// </summary>
        private async Task ChangeNicknameConfirmationOnSubmit()
        {
            DialogService.Close(true);
            await ForceNicknameChange();
        }

        /// <summary>
        /// Builds the dialog content by hand with a render tree: a card holding an "Are you sure?"
        /// label and two buttons. "No" closes the dialog with false; "Yes" runs
        /// ChangeNicknameConfirmationOnSubmit.
        /// </summary>
        private async Task ShowChangeNicknameConfirmationDialog()
        {
            await this.DialogService.OpenAsync("Change nickname confirmation", ds => builder =>
            {
                // The numbers passed to the builder are render tree sequence numbers. Within one
                // fragment each call needs its own number, in the order the calls are made.
                builder.OpenComponent<RadzenCard>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)(cardBuilder =>
                {
                    cardBuilder.OpenElement(0, "div");
                    cardBuilder.AddAttribute(1, "class", "row mb-4");
                    cardBuilder.OpenComponent<RadzenLabel>(2);
                    cardBuilder.AddAttribute(3, "Text", "Are you sure?");
                    cardBuilder.AddAttribute(4, "style", "text-align:center; font-weight: bold; color: black");
                    cardBuilder.CloseComponent();
                    cardBuilder.CloseElement();

                    cardBuilder.OpenElement(5, "div");
                    cardBuilder.AddAttribute(6, "class", "row");

                    cardBuilder.OpenElement(7, "div");
                    cardBuilder.AddAttribute(8, "class", "col");
                    cardBuilder.OpenComponent<RadzenButton>(9);
                    cardBuilder.AddAttribute(10, "Text", "No");
                    cardBuilder.AddAttribute(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ds.Close(false)));
                    cardBuilder.AddAttribute(12, "ButtonStyle", ButtonStyle.Secondary);
                    cardBuilder.AddAttribute(13, "Style", "display: inline-block; margin-left: 10px; margin-right: 50%;");
                    cardBuilder.CloseComponent();
                    cardBuilder.CloseElement();

                    cardBuilder.OpenElement(14, "div");
                    cardBuilder.AddAttribute(15, "class", "col");
                    cardBuilder.OpenComponent<RadzenButton>(16);
                    cardBuilder.AddAttribute(17, "Text", "Yes");
                    cardBuilder.AddAttribute(18, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeNicknameConfirmationOnSubmit));
                    cardBuilder.AddAttribute(19, "Style", "display: inline-block; margin-left: 50%; margin-right: 10px;");
                    cardBuilder.CloseComponent();
                    cardBuilder.CloseElement();

                    cardBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }, new DialogOptions { Style = "margin-right: 25%; max-width: 450px" });
        }

        /// <summary>
        /// Casts the stored number to the flags enum and gathers the display description of every
        /// defined member whose bits are all set. For example, with members worth 1 and 4, an input
        /// of 5 yields both descriptions joined by ", ", and an input of 2 yields an empty string.
        /// Bits that match no member are dropped. If the enum defines a member with value 0,
        /// HasFlag reports it for every input.
        /// </summary>
        private string CheatFlagsNumberToReadableString(long cheatFlagsNumber)
        {
            var cheatFlags = (CheatFlagsEnum)cheatFlagsNumber;
            var flagsDescriptions = new List<string>();

            foreach (Enum e in Enum.GetValues(typeof(CheatFlagsEnum)))
            {
                if (cheatFlags.HasFlag(e))
                {
                    var description = e.GetDisplayDescription();

                    flagsDescriptions.Add(description);
                }
            }

            return string.Join(", ", flagsDescriptions);
        }

        /// <summary>
        /// Looks the reason up as a localization ID and returns its English text. If no entry
        /// matches or its EN text is empty, the raw reason string is returned unchanged. Relies on
        /// Localizations having been loaded at init.
        /// </summary>
        private string SetReadableAccountReportedReason(string reportedReason)
        {
            var result = reportedReason;
            var localization = Localizations.Where(x => x.ID == reportedReason).FirstOrDefault();
            if (localization != null && !string.IsNullOrEmpty(localization.EN))
            {
                result = localization.EN;
            }

            return result;
        }

        /// <summary>
        /// Resets the bans grid and then reloads it from its first page, so a new or removed ban
        /// shows up at the top of the list.
        /// </summary>
        private async Task ResetBans()
        {
            this.DataGridBans.Reset(true, false);
            await this.DataGridBans.FirstPage(true);
        }

        private async Task ResetProfileHistory()
        {
            this.UserProfileHistoryGrid.Reset(true, false);
            await this.UserProfileHistoryGrid.FirstPage(true);
        }

        /// <summary>
        /// Returns a relative route, resolved against the app's base address when used as a link.
        /// </summary>
        private string GetManageNftUrl(string nftId)
        {
            return $"manageNfts/{nftId}";
        }

        private string GetManageWeaponUrl(long nftId)
        {
            return $"manageWeapon/{nftId}";
        }

        /// <summary>
        /// Generic method for GET method/endpoint in gameserver for manage user data.
        /// </summary>
        /// <param name="endpoint">Name of method, e.g. GetCurrentUserInfo</param>
        /// <param name="queryParams">Dictionary(paramName: value) for query parameters</param>
        /// <returns>Data as json string</returns>
        private async Task<OperationResult<string>> GetDataFromBackend(string endpoint, Dictionary<string, object>? queryParams = null)
        {
            try
            {
                // Set here for every backend GET, including each of the parallel init fetches.
                IsDataLoading = true;
                // clean all alert msgs
                Messages.ClearResultMsgs();
                // The control panel backend, taken from the Domains section of configuration.
                // Clone requests go to the game server URL instead.
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                // Read on each call, so every request carries the current ID token as a bearer
                // token.
                var idToken = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    var url = serverUrl + "/" + endpoint;
                    if (queryParams != null && queryParams.Count > 0)
                    {
                        // Pairs are joined as given, using each value's string form. For example
                        // {playerAccountId: "A1"} on "playeraccount/get-by-id" gives
                        // "<backend>/playeraccount/get-by-id?playerAccountId=A1".
                        url += "?" + String.Join('&', queryParams.Select(x => $"{x.Key}={x.Value}"));
                    }
                    var response = await cli.GetAsync(url);
                    var result = await response.Content.ReadAsStringAsync();
                    // When the status isn't a success, the response body becomes the error message
                    // if there is one; otherwise a generic message naming the endpoint is used.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver on " + endpoint);
                        }
                    }

                    return new OperationResult<string> { Data = result };
                }
            }
            catch (Exception ex)
            {
                // Every failure is turned into an IsError result and is also shown through
                // Messages. That is why the fetch methods below only check IsError and leave their
                // field untouched on failure.
                logger.LogError($"[ERROR] /{endpoint}/{AccountId} err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                return new OperationResult<string> { IsError = true, Message = ex.Message };
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// On failure BanReasons keeps its previous value, which is null on first load.
        /// </summary>
        private async Task GetBanReasons()
        {
            var response = await GetDataFromBackend("accountbanreason/get-all");
            if (!response.IsError)
            {
                this.BanReasons = JsonConvert.DeserializeObject<List<AccountBanReason>>(response.Data);
            }
        }

        private async Task GetLocalizations()
        {
            var response = await GetDataFromBackend("utils/get-localization");
            if (!response.IsError)
            {
                // Read later by SetReadableAccountReportedReason to translate report reason IDs.
                this.Localizations = JsonConvert.DeserializeObject<List<Localization>>(response.Data);
            }
        }

        private async Task GetAccountInfoById()
        {
            var response = await GetDataFromBackend("playeraccount/get-by-id", new Dictionary<string, object> { { "playerAccountId", this.AccountId } });
            if (!response.IsError)
            {
                // Holds the account the page shows. On failure it stays as it was.
                this.CurrentAccount = JsonConvert.DeserializeObject<PlayerAccount>(response.Data);
            }
        }

        /// <summary>
        /// Checks the inputs that CloningType requires, then calls the game server's clone endpoint
        /// directly rather than through GetDataFromBackend. On success it reloads the page for the
        /// account that was produced.
        /// </summary>
        private async Task GetCloneAccount()
        {
            // Types 0 and 2 both clone to an email, so the email is required. Any other type may
            // leave it empty.
            if (this.CloningType == 0 || this.CloningType == 2)
            {
                if (string.IsNullOrEmpty(CloneToEmail))
                {
                    Messages.NegativeMessage = "Cloning to account data is missing";
                    return;
                }
            }
            // The email is URL-encoded for the query only. The bound field keeps what was typed,
            // so a retry encodes it once again, not twice.
            var cloneToEmail = HttpUtility.UrlEncode(CloneToEmail);
            if (this.CloningType == 0)
            {
                // Type 0 always clones from the account on this page, overwriting any source
                // picked in the form.
                this.CloneFromAccountId = this.AccountId;
            }
            if (string.IsNullOrEmpty(CloneFromAccountId))
            {
                Messages.NegativeMessage = "Cloning from account data is missing";
                return;
            }
            // The API version forms the first path segment on the game server.
            var version = Configuration.GetValue<string>("API_VERSION");
            try
            {
                IsDataLoading = true;
                // clean all alert msgs
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Game_Server_Url");
                var idToken = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    // accountIdTo carries this account's Id only when no email was given. For
                    // example, with CloningType 1, source "B" and an empty email, the query is
                    // accountIdFrom=B&email=&accountIdTo=<AccountId>.
                    var url = $"{serverUrl}/{version}/Auth/CloneUserCP?accountIdFrom={CloneFromAccountId}&email={cloneToEmail}&accountIdTo={(string.IsNullOrEmpty(CloneToEmail) ? AccountId : "")}";
                    var response = await cli.GetAsync(url);
                    var result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver on /Auth/CloneUser");
                        }
                    }

                    // A success status can still carry an error inside the CloneUserResponse,
                    // which is shown and stops navigation.
                    var cloneUserResponse = JsonConvert.DeserializeObject<CloneUserResponse>(result);
                    if (cloneUserResponse.IsError())
                    {
                        Messages.NegativeMessage = cloneUserResponse.GetErrorMessage();
                        return;
                    }
                    // Forces a full reload onto the page of the account the server returned, so
                    // every field is fetched again for it.
                    nav.NavigateTo($"/manageUsers/{cloneUserResponse.AccountId}", true);
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[ERROR] /Auth/CloneUser err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Checks run in order: account Id, then ban reason, then end time. The first one that
        /// fails throws, and its message is shown.
        /// </summary>
        private async Task BanAccount()
        {
            try
            {
                IsDataLoading = true;
                // clean all alert msgs
                Messages.ClearResultMsgs();
                if (string.IsNullOrEmpty(this.AccountId))
                {
                    throw new Exception("Account Id is missing");
                }
                if (CurrentBanReason == null)
                {
                    throw new Exception("Current Ban Reason is missing");
                }
                // The picked value is a UTC time, as the check against UtcNow here and its marking
                // as UTC below both take it.
                if (CurrentBanReasonEndTimeUtc != null && CurrentBanReasonEndTimeUtc <= DateTime.UtcNow)
                {
                    throw new Exception("Time picked for ban is incorrect");
                }
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var idToken = await TokenService.ReadIdToken();

                // CreatedAt is the current UTC time. EndAt is the picked value marked as UTC, or
                // null for a ban with no end.
                var accountBan = new AccountBan
                {
                    AccountId = this.AccountId,
                    ReasonId = this.CurrentBanReason.Id,
                    CreatedAt = DateTime.UtcNow,
                    FreeText = this.CurrentBanReasonComments,
                    EndAt = this.CurrentBanReasonEndTimeUtc == null ? null : DateTime.SpecifyKind(this.CurrentBanReasonEndTimeUtc.Value, DateTimeKind.Utc)
                };

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    // The ban goes out as a JSON body, since GetDataFromBackend only sends GET
                    // requests with a query string.
                    var contentForPost = new StringContent(JsonConvert.SerializeObject(accountBan), Encoding.UTF8);
                    contentForPost.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await cli.PostAsync(serverUrl + "/playeraccount/ban", contentForPost);
                    var result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver while ban");
                        }
                    }
                    // The grid is reloaded, the page is re-rendered so bound values update, and
                    // the grid is then reset to its first page. This happens only after the server
                    // accepted the ban.
                    await this.DataGridBans.Reload();
                    // update result of binding!
                    StateHasChanged();
                    await ResetBans();
                    Messages.PositiveMessage = "Successfully add ban to user";
                    // There is no finally block, so the loading flag is cleared on the success
                    // path here and again in the handler.
                    IsDataLoading = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[ERROR] /manageUsers/{this.AccountId} err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Runs the "Weapons" script on the server for this account. weaponsScriptData is
        /// serialized to JSON and escaped into the query string.
        /// </summary>
        private async Task SendWeaponsScript()
        {
            try
            {
                IsDataLoading = true;
                // clean all alert msgs
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var idToken = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                    // The script name is fixed to "Weapons". The serialized script data is escaped
                    // with EscapeDataString so its JSON characters survive in the query string.
                    var response = await cli.GetAsync($"{serverUrl}/playeraccount/scriptexecute?accountId={this.AccountId}&scriptName=Weapons&scriptData={Uri.EscapeDataString(JsonConvert.SerializeObject(weaponsScriptData))}");
                    var result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver while ban");
                        }
                    }
                    // The body is an OperationResult. A success status can still report IsError,
                    // which is shown instead of the success message.
                    var resultDeserialized = JsonConvert.DeserializeObject<OperationResult>(result);
                    if (resultDeserialized.IsError)
                    {
                        Messages.NegativeMessage = resultDeserialized.Message;

                        return;
                    }
                    Messages.PositiveMessage = "Successfully executed message";
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[ERROR] /manageUsers/{this.AccountId} err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        private async Task GetAccountShortNftsInfo()
        {
            var response = await GetDataFromBackend("playeraccount/get-short-nfts-info", new Dictionary<string, object> { { "playerAccountId", this.AccountId } });
            if (!response.IsError)
            {
                // Short NFT entries for the account. The page links each entry with
                // GetManageNftUrl.
                this.AccountShortNftsInfo = JsonConvert.DeserializeObject<List<NFTCharacterShortData>>(response.Data);
            }
        }

        private async Task GetAccountShortWeaponsInfo()
        {
            var response = await GetDataFromBackend("playeraccount/get-short-weapons-info", new Dictionary<string, object> { { "playerAccountId", this.AccountId } });
            if (!response.IsError)
            {
                // Sorted by ImageUrl in descending order. The default string comparer treats null
                // as smallest, so weapons with no image URL come last.
                this.AccountShortWeaponsInfo = JsonConvert.DeserializeObject<List<WeaponShortData>>(response.Data).OrderByDescending(x => x.ImageUrl).ToList();
            }
        }

        private async Task GetAccountBattlePasses()
        {
            var response = await GetDataFromBackend("playeraccount/get-battle-passes", new Dictionary<string, object> { { "playerAccountId", this.AccountId } });
            if (!response.IsError)
            {
                // Holds both the account's battle passes and the current one, which the create and
                // update methods below work on.
                this.AccountBattlePasses = JsonConvert.DeserializeObject<BattlePassCPData>(response.Data);
            }
        }

        /// <summary>
        /// Uses a GET through GetDataFromBackend. Only CurrentBattlePass is replaced, so
        /// AccountBattlePasses must already have been loaded at init.
        /// </summary>
        private async Task CreateAccountBattlePass()
        {
            var response = await GetDataFromBackend("playeraccount/create-battle-pass", new Dictionary<string, object> { { "playerAccountId", this.AccountId } });
            if (!response.IsError)
            {
                this.AccountBattlePasses.CurrentBattlePass = JsonConvert.DeserializeObject<BattlePassCPCloudData>(response.Data);
            }
        }

        private async Task GetWeaponDatas()
        {
            var response = await GetDataFromBackend("playeraccount/get-weapons-datas");
            if (!response.IsError)
            {
                // The response body is itself an OperationResult wrapping the list, so there are
                // two error checks: the HTTP call first, then the inner result.
                var deserialized = JsonConvert.DeserializeObject<OperationResult<IEnumerable<WeaponDatasCPDto>>>(response.Data);
                if (!deserialized.IsError)
                {
                    WeaponRewardDatas = deserialized.Data;
                    // Distinct collection names taken from the weapon list, one entry for each
                    // name.
                    WeaponsCollections = deserialized.Data.Select(x => x.Collection).Distinct();
                }
            }
        }

        /// <summary>
        /// With no weapon chosen, or one without a UniqueId, it returns without a request or a
        /// message.
        /// </summary>
        private async Task CreateWeapon()
        {
            if (string.IsNullOrEmpty(WeaponToReward?.UniqueId))
            {
                return;
            }
            // The weapon and its level, wear and XP are all sent as query values on a GET. The
            // success message depends only on the HTTP call succeeding.
            var response = await GetDataFromBackend("playeraccount/reward-weapon", new Dictionary<string, object> {
                { "accountId", this.AccountId },
                { "weaponRewardId", WeaponToReward.UniqueId },
                { "level", WeaponToReward.Level },
                { "wear", WeaponToReward.Wear },
                { "xp", WeaponToReward.XP }
            });

            if (!response.IsError)
            {
                Messages.PositiveMessage = "Successfully created";
            }
        }

        private async Task UpdateAccountBattlePass()
        {
            try
            {
                IsDataLoading = true;
                // clean all alert msgs
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var idToken = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    // Sends the whole current battle pass, as edited on the page, as a JSON body.
                    // The account Id goes in the query string.
                    var contentForPost = new StringContent(JsonConvert.SerializeObject(AccountBattlePasses.CurrentBattlePass), Encoding.UTF8);
                    contentForPost.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await cli.PostAsync(serverUrl + "/playeraccount/update-battle-pass?playerAccountId=" + this.AccountId, contentForPost);
                    var result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            throw new Exception($"Error from server to update Battle pass");
                        }
                    }

                    Messages.PositiveMessage = "Updated Battle pass";
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[ERROR] /manageUsers/{this.AccountId} err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Sends the given ban back to the server to lift it. Like BanAccount, it refreshes the
        /// bans grid only after the server accepts the request.
        /// </summary>
        private async Task UnBanAccount(AccountBan accountBan)
        {
            try
            {
                IsDataLoading = true;
                // clean all alert msgs
                Messages.ClearResultMsgs();
                // A ban whose EndAt is already past is treated as over, and the request is refused
                // before any call is made. A ban with a null EndAt has no end and can always be
                // lifted.
                if (accountBan.EndAt != null && accountBan.EndAt <= DateTime.UtcNow)
                {
                    throw new Exception($"Account already unbanned for ban - {accountBan?.AccountBanReason?.Message}. EndTime - {accountBan?.EndAt}");
                }
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var idToken = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    // The whole ban object is posted back as JSON, including its Id and reason as
                    // loaded into the grid.
                    var contentForPost = new StringContent(JsonConvert.SerializeObject(accountBan), Encoding.UTF8);
                    contentForPost.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await cli.PostAsync(serverUrl + "/playeraccount/unban", contentForPost);
                    var result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver while unban");
                        }
                    }
                    await this.DataGridBans.Reload();
                    // update result of binding!
                    StateHasChanged();
                    await ResetBans();
                    Messages.PositiveMessage = "Successfully remove ban for user";
                    // There is no finally block, so the loading flag is cleared here on success
                    // and again in the handler on failure.
                    IsDataLoading = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[ERROR] /manageUsers/{this.AccountId} err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }
    }
}
