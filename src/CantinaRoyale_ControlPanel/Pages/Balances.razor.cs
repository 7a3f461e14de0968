/*
 * Backs the /balances page, which lists balances in a paged grid filtered by user ids, collections
 * and nonces. On initialization it loads the caller's permissions and then clears the loading
 * flag. LoadData is called by the grid or by FilterBalances. It builds a query from the filter
 * lists and paging values and sends a GET to the backend's get-all-balances endpoint, with the ID
 * token as a bearer credential. It stores the returned rows and total count for the grid. Failures
 * are logged and their message is surfaced through Messages.
 */
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using Common;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Web;
using VerkoSdk.ApiModels;

namespace CantinaRoyale_ControlPanel.Pages
{
    [Route("/balances")]
    public partial class Balances
    {
        /// <summary>
        /// Filled once in OnInitializedAsync and tested for the Api flag there.
        /// </summary>
        private ControlPanelPermission PermissionsToView;

        #region IOC
        [Inject]
        private ILogger<Balances> logger { get; set; } = default!;
        [Inject]
        private PermissionService PermissionService { get; set; } = null!;
        [Inject]
        private TokenService TokenService { get; set; } = null!;
        [Inject]
        private IConfiguration Configuration { get; set; } = null!;
        #endregion

        #region Parameters
        ActionMessageResultStrings Messages = new ActionMessageResultStrings();
        [Parameter]
        public List<string> userIds { get; set; } = new List<string>();
        public List<string> collections { get; set; } = new List<string>();
        public List<string> nonces{ get; set; } = new List<string>();
        public int size { get; set; } = 25;
        public int page { get; set; } = 1;
        #endregion
        #region Parameters
        private bool IsDataLoading { get; set; } = true;
        private RadzenDataGrid<BalanceDto> DataGrid { get; set; } = null!;
        private IEnumerable<BalanceDto> BalanceDtos { get; set; } = null!;
        private int BalancesCount { get; set; } = 0;
        /// <summary>
        /// Zero-based row offset of the first balance requested; together with size it fixes the
        /// grid's current page.
        /// </summary>
        public int from { get; set; } = 0;
        
        #endregion

        #region Event Handler Methods
        protected override async Task OnInitializedAsync()
        {
            try
            {
                PermissionsToView = await PermissionService.GetPermissions();

                // Messages need to be cleared each time the page is loaded.
                // If you don't do this, if you have a succesful deployment it will show the results every time
                // you access the page.
                if (PermissionsToView.HasFlag(ControlPanelPermission.Api))
                    Messages.ClearResultMsgs();

                StateHasChanged();

                IsDataLoading = false;
            }
            catch (Exception e)
            {
                logger.LogError("[ERROR] /balances err: " + e.Message);
            }
        }
        /// <summary>
        /// Passes empty arguments, so Top and Skip are null and the current size and offset are
        /// reused with the updated filters.
        /// </summary>
        private async Task FilterBalances()
        {
            await LoadData(new LoadDataArgs());
        }
        private async Task LoadData(LoadDataArgs args)
        {
            try
            {
                Messages.ClearResultMsgs();


                IsDataLoading = true;
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                

                //the id_token written to the index.html is the ID token, this is a JWT token - has roles and what-not
                var idToken = await TokenService.ReadIdToken();
                // Paging values from the grid replace the stored ones only when present, so a call
                // without them keeps the last page.
                size = args.Top ?? size;
                from = args.Skip ?? from;
                
                // Integer division turns the offset into a page index: Skip 50 with Top 25 gives
                // page 2.
                DataGrid.CurrentPage = from / size;

                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var query = HttpUtility.ParseQueryString(string.Empty);

                // Each filter list becomes one comma-separated value; an empty list still sends
                // the key with an empty value.
                query["users"] = string.Join(",", userIds);
                query["collections"] = string.Join(",", collections);
                query["nonces"] = string.Join(",", nonces);
                query["from"] = from.ToString();
                query["size"] = size.ToString();

                // Because the path starts with a slash, it resolves from the host root of the
                // configured URL, dropping any path that URL carries.
                var uri = new Uri(new Uri(serverUrl), $"/Balances/get-all-balances?{query.ToString()}");

                var request = new HttpRequestMessage(HttpMethod.Get, uri);

                var res = await (await httpClient.SendAsync(request)).ReadAsync<BalancesResponseDto>();

                BalanceDtos = res.Balances;
                BalancesCount = res.Count;
            }
            catch (Exception e)
            {

                logger.LogError("[ERROR] /balances err: " + e.Message);

                Messages.NegativeMessage = e.Message;
            }
            finally
            {
                // Runs after success or failure, so the loading indicator is always cleared and
                // the page re-renders with the new rows or the error message.
                IsDataLoading = false;
                StateHasChanged();
            }
        }
        #endregion
    }
}
