/*
 * Blazor page that lists accounts in three server-paged Radzen grids (AFK sessions, reported
 * players and cheat-flagged players) for one shared date range. On start it checks the caller's
 * permission flags and sends them home if the view flag is missing. Otherwise it builds two
 * multiselect option lists: cheat flags from the enum, and report types from a backend call. Each
 * grid's loader takes Radzen's LoadDataArgs, reads the shared dates and its own selection, and
 * calls the backend with a bearer token and the base URL from the configuration key
 * Domains:Control_Panel_Backend_Url. It then stores one page of rows plus the total count.
 * Failures are logged and shown through Messages.NegativeMessage, and IsDataLoading is one flag
 * shared by every loader.
 */
using DalveNia.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Radzen.Blazor;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Common.Dto.GameData;
using Common;
using Radzen;
using Common.Dto.ControPanel;

namespace DalveNia.Pages;

[Route("/evilusers")]
public partial class EvilUsers : ComponentBase
{
    #region DI
    
    [Inject] 
    private NavigationManager nav { get; set; } = null!;

    /// <summary>
    /// Supplies the permission flags that OnInitializedAsync tests before anything else is loaded.
    /// </summary>
    [Inject]
    private PermissionService PermissionService { get; set; }
    
    [Inject] 
    private ILogger<EvilUsers> logger { get; set; } = null!;

    [Inject]
    private TokenService TokenService { get; set; } = null!;

    [Inject] 
    private IConfiguration Configuration { get; set; } = null!;

    #endregion
    
    /// <summary>
    /// Each loader and the localization fetch sets this true on entry and false on exit, whatever
    /// else is still running, so it reflects the last one to change it.
    /// </summary>
    private bool IsDataLoading { get; set; }
    /// <summary>
    /// Becomes true only after the permission check passes and both option lists are built; it
    /// stays false after a redirect or an exception in OnInitializedAsync.
    /// </summary>
    private bool IsInitDownloaded { get; set; }

    /// <summary>
    /// Bit flags, tested with HasFlag, so a permission set that includes ViewEvilUsers among others
    /// still passes.
    /// </summary>
    private ControlPanelPermission PermissionsToView;
    
    private ActionMessageResultStrings Messages = new ActionMessageResultStrings();
    
    /// <summary>
    /// The default range runs from yesterday at midnight to today at midnight, the same range
    /// ReloadDataYesterday sets. Null values are rejected by ReloadData and by each loader.
    /// </summary>
    DateTime? CurrentDateFrom { get; set; } = DateTime.Today.AddDays(-1);
    DateTime? CurrentDateTo { get; set; } = DateTime.Today;

    #region AfkPlayerSessionInfo

    /// <summary>
    /// The grid, its current page of rows and the server's total row count form one triple; the
    /// count lets the grid page through data it never holds in full.
    /// </summary>
    RadzenDataGrid<EvilUserPagePlayerModel> AfkPlayerSessionDataGrid;
    IEnumerable<EvilUserPagePlayerModel> AfkPlayerSessionDataLt;
    int AfkPlayerSessionDataLtCount;
    
    #endregion

    #region ReportedPlayer

    List<Localization> ReportReasonLocalizations = new List<Localization>();
    RadzenDataGrid<EvilUserPagePlayerModel> ReportedPlayerDataGrid;
    IEnumerable<EvilUserPagePlayerModel> ReportedPlayerDataLt;
    int ReportedPlayerDataLtCount;
    /// <summary>
    /// Options for the report-type filter. The selected values below are the options' positional
    /// Ids, not the backend reason IDs; ReportedPlayerLoadData translates one into the other.
    /// </summary>
    IEnumerable<ReportTypeMultiselectData>? ReportMultiselectData;
    IEnumerable<int> SelectedReportMultiselectData = Enumerable.Empty<int>();
    
    /// <summary>
    /// Id is the position in the fetched localization list, TextName is its EN text, and
    /// GameDataReasonId is the localization ID sent to the backend as a filter value.
    /// </summary>
    private class ReportTypeMultiselectData
    {
        public int Id { get; set; }
        public string TextName { get; set; }
        public string GameDataReasonId { get; set; }
    }

    #endregion

    #region CheaterPlayer
    
    RadzenDataGrid<EvilUserPagePlayerModel> CheatPlayerDataGrid;
    IEnumerable<EvilUserPagePlayerModel> CheatPlayerDataLt;
    int CheatPlayerDataLtCount;
    /// <summary>
    /// Options for the cheat-flag filter. The selections hold positional Ids, which
    /// CheatPlayerLoadData maps back to enum values.
    /// </summary>
    IEnumerable<CheatFlagsMultiselectData>? FlagMultiselectData;
    IEnumerable<int> SelectedFlagMultiselectData = Enumerable.Empty<int>();
    
    /// <summary>
    /// Id is the index in Enum.GetValues order and FlagValue the enum member it stands for; the two
    /// stay in step because the list is built in one pass.
    /// </summary>
    private class CheatFlagsMultiselectData
    {
        public int Id { get; set; }
        public string TextName { get; set; }
        public CheatFlagsEnum FlagValue { get; set; }
    }

    #endregion
    
    /// <summary>
    /// The permission check must come first: when the view flag is missing, the method returns
    /// before any option list is built or any data request is made.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            IsDataLoading = true;
            
            PermissionsToView = await PermissionService.GetPermissions();
            
            if (!PermissionsToView.HasFlag(ControlPanelPermission.ViewEvilUsers))
            {
                nav.NavigateTo("/", false);
                return;
            }

            // Clears old messages so a later negative message comes only from this initialisation.
            Messages.ClearResultMsgs();

            // Both lists are built at the same time. The cheat-flag one contains no await and
            // finishes at once. A failed report-type fetch gives an empty list rather than an
            // exception, so the page still opens with no report options.
            await Task.WhenAll(ConvertCheatFlagsEnumToMultiselectData(), ConvertReportedTypeEnumToMultiselectData());
            
            StateHasChanged();
            
            IsDataLoading = false;
            IsInitDownloaded = true;
        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /evilusers err: " + e.Message);
            Messages.NegativeMessage = e.Message;
        }
    }

    /// <summary>
    /// Builds the link to one account's management page, for example "42" gives "/manageUsers/42".
    /// A null or empty id falls back to the home route.
    /// </summary>
    public string GoToManageUser(string userId)
    {
        if (!string.IsNullOrEmpty(userId))
        {
            return $"/manageUsers/{userId}";
        }
        return "/";
    }

    #region Reload

    /// <summary>
    /// Validates the shared range, then reloads the three grids one after another; each Reload
    /// makes Radzen call that grid's LoadData handler. Equal from and to values pass, and the grid
    /// fields are used without null checks.
    /// </summary>
    async Task ReloadData()
    {
        if (CurrentDateFrom == null || CurrentDateTo == null)
        {
            Messages.NegativeMessage = "Incorrect date";
            IsDataLoading = false;
            StateHasChanged();
            return;
        }
        if (CurrentDateFrom > CurrentDateTo)
        {
            Messages.NegativeMessage = "Incorrect date 'from'";
            IsDataLoading = false;
            StateHasChanged();
            return;
        }
        
        await AfkPlayerSessionDataGrid.Reload();
        await ReportedPlayerDataGrid.Reload();
        await CheatPlayerDataGrid.Reload();
    }
        
    /// <summary>
    /// Sets yesterday at midnight to today at midnight, the whole previous day.
    /// </summary>
    async Task ReloadDataYesterday()
    {
        CurrentDateFrom = DateTime.Today.AddDays(-1);
        CurrentDateTo = DateTime.Today;

        await ReloadData();
    }

    /// <summary>
    /// Sets today at midnight to the current time, so the range ends at the moment of the click.
    /// </summary>
    async Task ReloadDataToday()
    {
        CurrentDateFrom = DateTime.Today;
        CurrentDateTo = DateTime.Now;

        await ReloadData();
    }
        
    /// <summary>
    /// Subtracting six days from today's midnight and ending at now covers today plus the six days
    /// before it, seven calendar days in all.
    /// </summary>
    async Task ReloadData7Days()
    {
        CurrentDateFrom = DateTime.Today.AddDays(-6);
        CurrentDateTo = DateTime.Now;

        await ReloadData();
    }
        
    /// <summary>
    /// Uses the widest DateTime range, so every grid is asked for all rows whatever their dates.
    /// </summary>
    async Task ReloadDataAllTime()
    {
        CurrentDateFrom = DateTime.MinValue;
        CurrentDateTo = DateTime.MaxValue;

        await ReloadData();
    }
    
    #endregion

    #region ConvertEnumToMultiselectData

    /// <summary>
    /// Declared async but it never awaits, so it runs to completion on the calling thread and
    /// returns a finished task.
    /// </summary>
    private async Task ConvertCheatFlagsEnumToMultiselectData()
    {
        var data = new List<CheatFlagsMultiselectData>();
        var i = 0;
        
        foreach (CheatFlagsEnum cheatFlag in Enum.GetValues(typeof(CheatFlagsEnum)))
        {
            var itemToAdd = new CheatFlagsMultiselectData()
            {
                Id = i,
                TextName = cheatFlag.GetDisplayDescription(),
                FlagValue = cheatFlag
            };
            
            data.Add(itemToAdd);
            i = i + 1;
        }
        
        FlagMultiselectData = data;
    }

    /// <summary>
    /// Option order follows the order of the backend's list, and each Id is its position in that
    /// list. An empty list from the fetch leaves ReportMultiselectData empty, not null.
    /// </summary>
    private async Task ConvertReportedTypeEnumToMultiselectData()
    {
        var result = new List<ReportTypeMultiselectData>();
        var i = 0;
        
        foreach (Localization report in await GetReportTypesLocalizations())
        {
            var itemToAdd = new ReportTypeMultiselectData()
            {
                Id = i,
                TextName = report.EN,
                GameDataReasonId = report.ID
            };
            
            result.Add(itemToAdd);
            i = i + 1;
        }
        
        ReportMultiselectData = result;
    }


    #endregion

    #region AfkLoadData

    /// <summary>
    /// Sends the paging, filter and sort values as a GET query string, unlike the other two grids,
    /// which POST a JSON body. A non-success response throws its body text, or a fixed message if
    /// the body is empty, and the catch shows it on the page.
    /// </summary>
    async Task AfkPlayerSessionLoadData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            if(CurrentDateFrom is null || CurrentDateTo is null)
            {
                throw new Exception("Incorrect date");
            }

            string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
            string token = await TokenService.ReadIdToken();

            using var httpCLient = new HttpClient();
            httpCLient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            // The Z in the format string is written as a literal character; the local DateTime
            // values are not converted to UTC. Filter and OrderBy are URL-escaped, with null sent
            // as empty, and a null Skip or Top comes out as an empty value.
            var url = $"{serverUrl}/playersession/get-accounts-grouped-afk-stat?dateFrom={CurrentDateFrom:yyyy-MM-ddTHH:mm:ssZ}&dateTo={CurrentDateTo:yyyy-MM-ddTHH:mm:ssZ}&filter={Uri.EscapeDataString(args.Filter ?? string.Empty)}&orderBy={Uri.EscapeDataString(args.OrderBy ?? string.Empty)}&skip={args.Skip}&top={args.Top}";

            var response = await httpCLient.GetAsync(url);
            
            var result = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                if (!String.IsNullOrEmpty(result))
                {
                    throw new Exception(result);
                }
                else
                {
                    throw new Exception("Internal error from gameserver while getting account afk info");
                }
            }
            // DataToShow becomes the visible page and CountOfAllData the total that the grid uses
            // for its pager.
            EvilUserPageStatResponse afkForEvilUserPage = JsonConvert.DeserializeObject<EvilUserPageStatResponse>(result);
            AfkPlayerSessionDataLt = afkForEvilUserPage.DataToShow;
            AfkPlayerSessionDataLtCount = afkForEvilUserPage.CountOfAllData;
            
            IsDataLoading = false;
            StateHasChanged();
        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /evilusers err: " + e.Message);
            Messages.NegativeMessage = e.Message;
        }
        finally
        {
            IsDataLoading = false;
            StateHasChanged();
        }
        
    }

    #endregion

    #region CheaterLoadData

    /// <summary>
    /// Re-runs CheatPlayerLoadData so that a changed flag selection takes effect at once.
    /// </summary>
    async Task ApplySelectedCheatFlagsFilter()
    {
        await CheatPlayerDataGrid.Reload();
    }
    
    /// <summary>
    /// Combines the selected flags into one value with bitwise OR and POSTs it with the range and
    /// the paging values. For example, picking the options with Ids 0 and 2 sends the FlagValue of
    /// those two entries ORed together.
    /// </summary>
    async Task CheatPlayerLoadData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            if(CurrentDateFrom is null || CurrentDateTo is null)
            {
                throw new Exception("Incorrect date");
            }

            #region check select data

            // Stays null when nothing is selected or no selected Id matches an option, so the
            // request body carries null rather than a combined flag value.
            CheatFlagsEnum? selectedIncludingCheatFlags = null;

            if (SelectedFlagMultiselectData is not null && SelectedFlagMultiselectData.Count() > 0)
            {
                foreach (var i in SelectedFlagMultiselectData)
                {
                    // Any selected Id with no matching option is skipped silently.
                    var cheatFlag = FlagMultiselectData.Where(x => x.Id == i).FirstOrDefault();

                    if (cheatFlag is not null)
                    {
                        if (selectedIncludingCheatFlags is null)
                        {
                            selectedIncludingCheatFlags = cheatFlag.FlagValue;
                        }
                        else
                        {
                            selectedIncludingCheatFlags = selectedIncludingCheatFlags | cheatFlag.FlagValue;
                        }
                    }
                }
            }

            #endregion

            string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
            string token = await TokenService.ReadIdToken();

            using var httpCLient = new HttpClient();
            httpCLient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var bodyJsonDto = new GetAccountsGroupedCheatStatBodyDto()
            {
                DateFrom = CurrentDateFrom.Value,
                DateTo = CurrentDateTo.Value,
                Filter = args.Filter,
                OrderBy = args.OrderBy,
                Skip = args.Skip,
                Top = args.Top,
                SelectedIncludingCheatFlags = selectedIncludingCheatFlags
            };
            // The StringContent constructor sets a text/plain content type. The next line replaces
            // it with application/json, which drops the charset parameter.
            var content = new StringContent(JsonConvert.SerializeObject(bodyJsonDto), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var response = await httpCLient.PostAsync($"{serverUrl}/homescreenimpression/get-accounts-grouped-cheat-stat", content);
            
            var result = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                if (!String.IsNullOrEmpty(result))
                {
                    throw new Exception(result);
                }
                else
                {
                    throw new Exception("Internal error from gameserver while getting account cheat info");
                }
            }
            EvilUserPageStatResponse cheatForEvilUserPage = JsonConvert.DeserializeObject<EvilUserPageStatResponse>(result);
            CheatPlayerDataLt = cheatForEvilUserPage.DataToShow;
            CheatPlayerDataLtCount = cheatForEvilUserPage.CountOfAllData;
            
            IsDataLoading = false;
            StateHasChanged();
        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /evilusers err: " + e.Message);
            Messages.NegativeMessage = e.Message;
        }
        finally
        {
            IsDataLoading = false;
            StateHasChanged();
        }
    }

    #endregion

    #region ReportedLoadData

    /// <summary>
    /// Re-runs ReportedPlayerLoadData so that a changed report-type selection takes effect at once.
    /// </summary>
    async Task ApplySelectedReportTypeFilter()
    {
        await ReportedPlayerDataGrid.Reload();
    }
    
    /// <summary>
    /// Translates the selected positional Ids into backend reason IDs and POSTs them with the range
    /// and the paging values. With nothing selected it sends an empty list, not null.
    /// </summary>
    async Task ReportedPlayerLoadData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            if(CurrentDateFrom is null || CurrentDateTo is null)
            {
                throw new Exception("Incorrect date");
            }

            #region check select data

            List<string> selectedIncludingReportType = new List<string>();

            if (SelectedReportMultiselectData is not null && SelectedReportMultiselectData.Count() > 0)
            {
                foreach (var i in SelectedReportMultiselectData)
                {
                    var reportType = ReportMultiselectData.Where(x => x.Id == i).FirstOrDefault();
                    
                    if (reportType is not null)
                    {
                        // The GameDataReasonId strings are added in selection order; the
                        // positional Id is used only for the lookup.
                        selectedIncludingReportType.Add(reportType.GameDataReasonId);
                    }
                }
            }

            #endregion

            string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
            string token = await TokenService.ReadIdToken();

            using var httpCLient = new HttpClient();
            httpCLient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var bodyJsonDto = new GetAccountsGroupedReportedStatBodyDto()
            {
                DateFrom = CurrentDateFrom.Value,
                DateTo = CurrentDateTo.Value,
                Filter = args.Filter,
                OrderBy = args.OrderBy,
                Skip = args.Skip,
                Top = args.Top,
                SelectedEnumReportType = selectedIncludingReportType
            };
            var content = new StringContent(JsonConvert.SerializeObject(bodyJsonDto), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            
            var response = await httpCLient.PostAsync($"{serverUrl}/accountreported/get-accounts-grouped-reported-stat", content);
            
            var result = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                if (!String.IsNullOrEmpty(result))
                {
                    throw new Exception(result);
                }
                else
                {
                    throw new Exception("Internal error from gameserver while getting account reported info");
                }
            }
            EvilUserPageStatResponse reportedForEvilUserPage = JsonConvert.DeserializeObject<EvilUserPageStatResponse>(result);
            ReportedPlayerDataLt = reportedForEvilUserPage.DataToShow;
            ReportedPlayerDataLtCount = reportedForEvilUserPage.CountOfAllData;
            
            IsDataLoading = false;
            StateHasChanged();
        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /evilusers err: " + e.Message);
            Messages.NegativeMessage = e.Message;
        }
        finally
        {
            IsDataLoading = false;
            StateHasChanged();
        }
    }

    #endregion

    #region GetLocalizations

    /// <summary>
    /// Never throws to its caller. Any failure, whether in the request, a non-success status or the
    /// JSON parsing, is logged and shown, and the method returns an empty list. A response body of
    /// JSON null deserializes to null, and that null is returned as is.
    /// </summary>
    private async Task<List<Localization>> GetReportTypesLocalizations()
    {
        try
        {
            IsDataLoading = true;

            // Clears the page's result messages, so a message set before this call is lost.
            Messages.ClearResultMsgs();
            
            string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
            string token = await TokenService.ReadIdToken();
            
            using var httpCLient = new HttpClient();
            httpCLient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var url = $"{serverUrl}/utils/get-reports-type-localization";

            var response = await httpCLient.GetAsync(url);
            
            var result = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                if (!String.IsNullOrEmpty(result))
                {
                    throw new Exception(result);
                }
                else
                {
                    throw new Exception("Internal error from gameserver while getting report types localization");
                }
            }
            var localizations = JsonConvert.DeserializeObject<List<Localization>>(result);

            IsDataLoading = false;
            return localizations;
        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /evilUsers err: " + e.Message);
            Messages.NegativeMessage = e.Message;

            IsDataLoading = false;
            return new List<Localization>();
        }
    }
    #endregion
}
