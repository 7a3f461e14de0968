/*
 * Backs the user management page by loading paged, filtered player accounts from the control-panel
 * backend over OData, and by listing, banning and unbanning Web3 users through other backend
 * endpoints. Each backend call reads the base URL from the "Domains" configuration section, gets
 * an ID token from TokenService and sends it as a Bearer header on a new HttpClient. Failures are
 * logged and their message is shown through Messages.NegativeMessage, while IsDataLoading is
 * raised during a call and cleared in a finally block. After a ban or unban, the banned list is
 * updated in memory from the response rather than fetched again.
 */
using Microsoft.AspNetCore.Components;
using CantinaRoyale_ControlPanel.Sevices;
using System.Collections;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CantinaRoyale_ControlPanel.Helpers;
using DalveNia.Helpers;
using System.Net.Http.Headers;
using Radzen;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;
using System.Net.Http.Json;
using CantinaRoyale.Data.Entities;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.IdentityModel.Tokens;
using Common.Dto.ControPanel;
using Common;
using Newtonsoft.Json;

namespace CantinaRoyale_ControlPanel.Pages
{
    [Route("/manageUsers")]    
    public partial class ManageUsers : ComponentBase
    {
        [Inject]
        private ILogger<ManageUsers> logger { get; set; }

        [Inject]
        private NavigationManager nav { get; set; }

        [Inject]
        private PermissionService PermissionService { get; set; }

        [Inject]
        private TokenService TokenService { get; set; }

        [Inject]
        private IConfiguration Configuration { get; set; }

        /// <summary>
        /// Each operation calls ClearResultMsgs first, so an error from an earlier action does not
        /// stay on screen next to a new result.
        /// </summary>
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();

        ControlPanelPermission PermissionsToView;

        private bool IsDataLoading { get; set; }

        /// <summary>
        /// LoadData passes this grid to ToODataFilterString and Reset calls it, so it must be
        /// assigned before either runs.
        /// </summary>
        RadzenDataGrid<PlayerAccount> DataGrid;

        IEnumerable<PlayerAccount> PlayerAccounts;

        /// <summary>
        /// Holds the total from the OData count, not the size of the current page.
        /// </summary>
        int PlayerAccountsCount;

        /// <summary>
        /// Comma-separated text that BanUsers splits into the list it posts.
        /// </summary>
        string Web3UsersToBan { get; set; } = string.Empty;

        RadzenDataGrid<Web3BannedUserDto> DataGridBanned;

        /// <summary>
        /// GetWeb3BannedUsers replaces this whole collection with one page, and UnbanUser and
        /// BanUsers then edit it in memory.
        /// </summary>
        IEnumerable<Web3BannedUserDto> Web3BannedUsers;

        int Web3BannedUsersCount;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                PermissionsToView = await PermissionService.GetPermissions();

                // No data is fetched here; both grids' data comes from the methods that take
                // LoadDataArgs.
                if (PermissionsToView.HasFlag(ControlPanelPermission.UserManagementControl))
                {
                    Messages.ClearResultMsgs();
                }

                StateHasChanged();                
                IsDataLoading = false;
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /manageUsers err: " + ex.Message);
            }
        }

        async Task Reset()
        {
            // Reset(true) clears the grid's column state such as sorting and filters, then
            // FirstPage(true) returns to the first page and forces a reload.
            DataGrid.Reset(true);
            await DataGrid.FirstPage(true);
        }

        async Task GetWeb3BannedUsers(LoadDataArgs args)
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The backend takes a page number, so it is derived from the skip: Skip 50
                    // with Top 25 gives page=2&size=25. When Top is null the page is computed with
                    // 25, but size is left empty.
                    var url = $"{serverUrl}/playeraccount/get-web3-banned-users?page={args.Skip / (args.Top ?? 25)}&size={args.Top}";
                    var response = await cli.GetAsync(url);

                    // The body is read before the status check so a failure can carry the
                    // backend's own text; an empty body falls back to a fixed message.
                    var stringContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(stringContent))
                            throw new Exception(stringContent);
                        throw new Exception("Internal error from gameserver on GetWeb3BannedUsers");
                    }
                    // Only the requested page is kept; the earlier contents are dropped.
                    Web3BannedUsers = JsonConvert.DeserializeObject<List<Web3BannedUserDto>>(stringContent);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] playeraccount/get-web3-banned-users err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        async Task UnbanUser(Web3BannedUserDto user)
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The unban is sent as a GET with the user id in the query string.
                    var url = $"{serverUrl}/playeraccount/unban-web3-user?userId={user.UserId}";
                    var response = await cli.GetAsync(url);

                    var stringContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(stringContent))
                            throw new Exception(stringContent);
                        throw new Exception("Internal error from gameserver on UnbanUser");
                    }
                    // Removes the user locally instead of reloading, so the list stays on the same
                    // page.
                    Web3BannedUsers = Web3BannedUsers.Where(x => x.UserId != user.UserId);
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] playeraccount/unban-web3-user err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        async Task BanUsers()
        {
            try
            {
                // Only an empty box is rejected. A value like "a, b," is split on commas, each part
                // trimmed and empty parts dropped, so ["a","b"] is posted.
                if (string.IsNullOrEmpty(Web3UsersToBan))
                {
                    // Returns before IsDataLoading is set, but the finally block still runs and
                    // sets it to false.
                    Messages.NegativeMessage = "No users to ban";
                    return;
                }
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var url = $"{serverUrl}/playeraccount/ban-web3-users";
                    var usersList = Web3UsersToBan.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    // The ids are posted as a JSON array of strings.
                    var response = await cli.PostAsJsonAsync(url, usersList);

                    var stringContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(stringContent))
                            throw new Exception(stringContent);
                        throw new Exception("Internal error from gameserver on BanUsers");
                    }
                    // The response body is read as the bans that were created, and they are merged
                    // into the list shown.
                    var newBans = JsonConvert.DeserializeObject<IEnumerable<Web3BannedUserDto>>(stringContent);
                    // Union and Distinct both use Web3BannedUserDto's default equality, so whether
                    // a user already listed appears twice depends on how that type defines
                    // equality.
                    Web3BannedUsers = Web3BannedUsers.Union(newBans).Distinct();
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] playeraccount/unban-web3-user err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        async Task LoadData(LoadDataArgs args)
        {
            try
            {
                IsDataLoading = true;

                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                var token = await TokenService.ReadIdToken();

                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var url = new Uri(new Uri(serverUrl), "/v4/playeraccount");
                    // Only the FilterWithoutDate part of the built filter is written back into
                    // args and sent.
                    var filters = args.Filters.ToODataFilterString(this.DataGrid);

                    args.Filter = filters.FilterWithoutDate;

                    var orderBy = args.OrderBy;

                    // Without a sort chosen in the grid, the newest accounts come first.
                    if (string.IsNullOrEmpty(orderBy))
                        orderBy = "UtcCreated desc";

                    // count: true asks the backend for the total match count, which the grid needs
                    // for paging beyond the skip/top window.
                    url = url.GetODataUri(filter: args.Filter, top: args.Top, skip: args.Skip, orderby: orderBy, count: true);
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    var response = await (await cli.SendAsync(request)).ReadAsync<ODataServiceResult<PlayerAccount>>();

                    PlayerAccounts = response.Value.AsODataEnumerable();
                    // The total count drives the pager, while PlayerAccounts holds only the
                    // current page.
                    PlayerAccountsCount = response.Count;

                    StateHasChanged();

                }

            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /manageUsers err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
            finally
            {
                IsDataLoading = false;
                // Re-renders again here so the loading state is cleared on screen even after a
                // failure.
                StateHasChanged();
            }
        }

        public async Task GoToManageUser(PlayerAccount account)
        {
            // A null or empty AccountId would produce a route without an id, so the error is shown
            // instead.
            if (! string.IsNullOrEmpty(account.AccountId))
            {
                // Passing false for forceLoad keeps this a client-side navigation with no full
                // page reload.
                nav.NavigateTo("/manageUsers/" + account.AccountId, false);
            }
            else
            {
                Messages.NegativeMessage = "Cannot go to edit account. Account Id is missing";
            }
        }
    }
}
