/*
 * Loads a paged, filtered list of internal transactions from the control-panel backend for a
 * Radzen data grid. On initialization it fetches the user's permissions. LoadData, which takes
 * Radzen paging arguments, turns the filter lists and paging state into a query string, sends an
 * authenticated GET and stores the returned rows and total count. FilterTransactions reuses
 * LoadData with empty arguments, and failures are logged.
 */
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using Common.Dto.Transactions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using System.Web;
using Common;



namespace CantinaRoyale_ControlPanel.Pages
{
    [Route("/internalTransactions")]
    public partial class InternalTransactions : ComponentBase
    {
        /// <summary>
        /// Filled once in OnInitializedAsync and tested for the GetInternalTransactions flag.
        /// </summary>
        private ControlPanelPermission PermissionsToView;
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();
        [Inject]
        private ILogger<InternalTransactions> logger { set; get; } = null!;
        [Inject]
        private TokenService TokenService { get; set; }

        [Inject]
        private PermissionService PermissionService { get; set; }
        [Inject]
        private IConfiguration Configuration { get; set; }
        [Parameter]
        public List<string> userIds { get; set; } = new List<string>();
        /// <summary>
        /// Each filter list is sent as one comma-joined query value, so an empty list sends an
        /// empty parameter.
        /// </summary>
        public List<string> tokenIds { get; set; } = new List<string>();
        public List<string> txHashes { get; set; } = new List<string>();
        public List<string> nonces { get; set; } = new List<string>();
        /// <summary>
        /// Zero-based offset of the first row; together with size it also sets the grid's current
        /// page.
        /// </summary>
        public int from { get; set; }
        public int size { get; set; } = 25;
        public int page { get; set; } = 1;
        private bool IsDataLoading { get; set; }

        private RadzenDataGrid<InternalTransactionsDto> DataGrid { get; set; }
        private IEnumerable<InternalTransactionsDto> InternalTransactionsDtos { get; set; }
        private int InternalTransactionsCount { get; set; }
        protected override async Task OnInitializedAsync()
        {
            try
            {
                PermissionsToView = await PermissionService.GetPermissions();
                // Result messages are cleared only when the user holds the view permission.
                if (PermissionsToView.HasFlag(ControlPanelPermission.GetInternalTransactions))
                {
                    Messages.ClearResultMsgs();
                }
                StateHasChanged();
                IsDataLoading = false;
            }
            catch (Exception e)
            {
                logger.LogError("[ERROR] /internalTransactions err: " + e.Message);
            }
        }
        #region FilterMethods
        private async Task FilterTransactions()
        {
            // Empty arguments carry null Top and Skip, so the current from and size are kept and
            // only the filters change.
            await LoadData(new LoadDataArgs());
        }
        #endregion

        private async Task LoadData(LoadDataArgs args)
        {
            try
            {
                Messages.ClearResultMsgs();
                IsDataLoading = true;
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();

                // Paging from the grid overrides the stored values. For example, Skip 50 with Top
                // 25 gives from 50, size 25 and current page 50 / 25 = 2, counted from zero.
                if (args.Top != null)
                    size = (int)args.Top;
                if (args.Skip != null)
                    from = (int)args.Skip;
                DataGrid.CurrentPage = from / size;

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var query = HttpUtility.ParseQueryString(string.Empty);
                query["userIds"] = string.Join(",", userIds);
                query["tokenIds"] = string.Join(",", tokenIds);
                query["txHashes"] = string.Join(",", txHashes);
                query["nonces"] = string.Join(",", nonces);
                query["from"] = from.ToString();
                query["size"] = size.ToString();
                // Because the relative path starts with a slash, any path in the configured base
                // URL is replaced and only its scheme, host and port are kept.
                var fullUri = new Uri(new Uri(serverUrl!), "/TransactionsAndOperationsView/get-transactions?" + query.ToString());
                var request = new HttpRequestMessage(HttpMethod.Get, fullUri);
                var response = await client.SendAsync(request);
                var result = await response.ReadAsync<InternalTransactionsListDto>();
                InternalTransactionsDtos = result.Transactions;
                InternalTransactionsCount = result.Count;
            }
            catch (Exception e)
            {
                // The exception text is shown to the user through Messages as well as logged.
                Messages.NegativeMessage = e.Message;
                logger.LogError("[ERROR] /internalTransactions err: " + e.Message);
            }
            finally
            {
                // Runs after success or failure, so the loading flag is always reset and the page
                // re-renders.
                IsDataLoading = false;
                StateHasChanged();
            }
        }
    }
}
