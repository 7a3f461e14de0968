/*
 * A Blazor page, built by hand through RenderTreeBuilder, for browsing event setups that a backend
 * reads out of Redis. OnInitializedAsync loads the user's permissions and then the list of game
 * data versions. Clicking "Show" on a version row runs SelectEventsVersion, which fills the events
 * grid through GetEventsData and its per-version cache. Clicking "Show" on an event row sets
 * SelectedEvent, whose IDs and stat setups appear on the right. The shared IsDataLoading flag
 * drives the grids' spinners and the heading, and Messages carries any fetch error to the result
 * banner.
 */
#nullable disable
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Common;
using Common.Dto.GameData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;

using VerkoSdk;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Newtonsoft.Json;

namespace CantinaRoyale_ControlPanel.Pages
{
    /// <summary>
    /// All markup comes from BuildRenderTree below, so every sequence number is assigned by hand
    /// and must stay unique within its builder.
    /// </summary>
    [Route("/redisEventSetups")]
    public class RedisEventSetups : ComponentBase
    {
        /// <summary>
        /// Filled by OnInitializedAsync; RenderAuthorizedContent reads it only after
        /// IsInitialDataLoading has been cleared, which happens after the permissions arrive.
        /// </summary>
        private ControlPanelPermission permissionsToView;

        [Inject]
        private ILogger<RedisEventSetups> logger { get; set; }

        [Inject]
        private PermissionService PermissionService { get; set; }

        [Inject]
        private TokenService TokenService { get; set; }

        [Inject]
        private IConfiguration Configuration { get; set; }

        /// <summary>
        /// Each backend fetch clears the old messages first, and the catch blocks write
        /// NegativeMessage here; the same instance is handed to ResultMessageComponent.
        /// </summary>
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();

        /// <summary>
        /// Starts true so the first render, made before the permissions are known, shows
        /// "Loading..." instead of the grids.
        /// </summary>
        private bool IsInitialDataLoading { get; set; } = true;

        /// <summary>
        /// True only while a backend request is in flight; it feeds both grids' IsLoading and the
        /// "Loading..." suffix in the heading.
        /// </summary>
        private bool IsDataLoading { get; set; }

        /// <summary>
        /// Maps a version name to its enabled flag as returned by get-event-versions-data;
        /// SelectEventsVersion looks versions up here.
        /// </summary>
        Dictionary<string, bool> EventVersions { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Cache keyed by version, so each version is fetched at most once per page instance;
        /// failed fetches are not stored and are tried again.
        /// </summary>
        Dictionary<string, List<KeyValuePair<string, RedisEventSetupValue>>> Events { get; set; } = new Dictionary<string, List<KeyValuePair<string, RedisEventSetupValue>>>();

        /// <summary>
        /// Null means the "No events selected" card is shown; it is reset to null on every version
        /// switch.
        /// </summary>
        RedisEventSetupValue SelectedEvent { get; set; }

        /// <summary>
        /// The list bound to the events grid; after a successful fetch it is the same list object
        /// held in the Events cache.
        /// </summary>
        List<KeyValuePair<string, RedisEventSetupValue>> SelectedEvents { get; set; } = new List<KeyValuePair<string, RedisEventSetupValue>>();

        /// <summary>
        /// Toggled by the versions grid header button; it only shows or hides the "Is Enabled"
        /// column and does not filter out disabled rows.
        /// </summary>
        bool showDisabledGameDatas { get; set; }

        /// <summary>
        /// The default pair has a null Key, so the heading shows no version until one is picked.
        /// </summary>
        KeyValuePair<string, bool> SelectedEventsVersionData { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Event Setups")));
            builder.CloseComponent();

            builder.OpenElement(4, "h3");
            // The loading suffix wins over the version: while fetching the heading reads "Event
            // Setups Loading...", and once version "v1" is picked it reads "Event Setups,
            // GameVersion - v1".
            builder.AddContent(5, "Event Setups" + (IsDataLoading ? " Loading..." : string.IsNullOrEmpty(SelectedEventsVersionData.Key) ? "" : ", GameVersion - " + SelectedEventsVersionData.Key));
            builder.CloseElement();

            builder.OpenComponent<AuthorizeView>(7);
            // Everything below the heading renders only for an authorized user; the authentication
            // state passed in is not used.
            builder.AddAttribute(8, "ChildContent", (RenderFragment<AuthenticationState>)(context => content => RenderAuthorizedContent(content)));
            builder.CloseComponent();
        }

        void RenderAuthorizedContent(RenderTreeBuilder builder)
        {
            if (IsInitialDataLoading)
            {
                builder.AddMarkupContent(9, "<div>Loading...</div>");
                return;
            }

            // A user without ReadClubs sees nothing beyond the heading.
            if (!permissionsToView.HasFlag(ControlPanelPermission.ReadClubs))
            {
                return;
            }

            builder.OpenComponent<ResultMessageComponent>(10);
            builder.AddAttribute(11, "Messages", Messages);
            builder.CloseComponent();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "d-flex flex-row");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "d-flex flex-column col col-sm-7 me-2");
            RenderVersionsGrid(builder);
            RenderEventsGrid(builder);
            builder.CloseElement();

            // Numbering jumps to 104 because 16 through 103 are used by the two grid methods
            // called above on the same builder.
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "d-flex flex-column");
            RenderSelectedEvent(builder);
            builder.CloseElement();

            builder.CloseElement();
        }

        void RenderVersionsGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenDataGrid<KeyValuePair<string, bool>>>(16);
            builder.AddAttribute(17, "class", "mb-2");
            builder.AddAttribute(18, "IsLoading", IsDataLoading);
            // Count is the full dictionary size, so the grid pages and filters the in-memory pairs
            // itself.
            builder.AddAttribute(19, "Count", EventVersions.Count);
            builder.AddAttribute(20, "Data", EventVersions);
            builder.AddAttribute(21, "PageSize", 10);
            builder.AddAttribute(22, "FilterMode", FilterMode.SimpleWithMenu);
            builder.AddAttribute(23, "AllowColumnResize", true);
            builder.AddAttribute(24, "AllowFiltering", true);
            builder.AddAttribute(25, "AllowPaging", true);
            builder.AddAttribute(26, "AllowSorting", true);
            builder.AddAttribute(27, "HeaderTemplate", (RenderFragment)(header =>
            {
                header.OpenComponent<RadzenButton>(28);
                header.AddAttribute(29, "Text", (showDisabledGameDatas ? "hide " : "show ") + "disabled GameData versions");
                // The callback targets this component, so the toggle triggers a re-render that
                // updates both the button text and the column visibility.
                header.AddAttribute(30, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    showDisabledGameDatas = !showDisabledGameDatas;
                }));
                header.CloseComponent();
            }));
            builder.AddAttribute(31, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<RadzenDataGridColumn<KeyValuePair<string, bool>>>(32);
                columns.AddAttribute(33, "Property", "Key");
                columns.AddAttribute(34, "Title", "Game Data");
                columns.AddAttribute(35, "Width", "120px");
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<KeyValuePair<string, bool>>>(37);
                columns.AddAttribute(38, "Property", "Value");
                columns.AddAttribute(39, "Title", "Is Enabled");
                columns.AddAttribute(40, "Width", "120px");
                columns.AddAttribute(41, "Visible", showDisabledGameDatas);
                columns.AddAttribute(42, "FilterProperty", "Value");
                columns.AddAttribute(43, "Template", (RenderFragment<KeyValuePair<string, bool>>)(version => cell =>
                {
                    // A disabled version leaves the cell empty rather than showing a different
                    // icon.
                    if (version.Value)
                    {
                        cell.OpenComponent<RadzenIcon>(44);
                        cell.AddAttribute(45, "Icon", "done");
                        cell.AddAttribute(46, "IconStyle", IconStyle.Success);
                        cell.AddAttribute(47, "Class", "m-1");
                        cell.CloseComponent();
                    }
                }));
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<KeyValuePair<string, bool>>>(49);
                columns.AddAttribute(50, "Width", "100px");
                columns.AddAttribute(51, "Template", (RenderFragment<KeyValuePair<string, bool>>)(version => cell =>
                {
                    cell.OpenComponent<RadzenButton>(52);
                    cell.AddAttribute(53, "Text", "Show");
                    // Each row's lambda captures its own version key, so the button loads that
                    // row's events.
                    cell.AddAttribute(54, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectEventsVersion(version.Key)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        void RenderEventsGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenDataGrid<KeyValuePair<string, RedisEventSetupValue>>>(56);
            builder.AddAttribute(57, "IsLoading", IsDataLoading);
            builder.AddAttribute(58, "Count", SelectedEvents.Count);
            builder.AddAttribute(59, "Data", SelectedEvents);
            // Pages start only after 1000 rows.
            builder.AddAttribute(60, "PageSize", 1000);
            builder.AddAttribute(61, "AllowColumnResize", true);
            builder.AddAttribute(62, "FilterMode", FilterMode.SimpleWithMenu);
            builder.AddAttribute(63, "AllowFiltering", true);
            builder.AddAttribute(64, "AllowPaging", true);
            builder.AddAttribute(65, "AllowSorting", true);
            builder.AddAttribute(66, "Columns", (RenderFragment)(columns =>
            {
                // Each call uses four sequence numbers from its start value, so 67 takes 67 to 70;
                // the starts step by five to keep ranges apart.
                AddEventColumn(columns, 67, "Key", "Name");
                AddEventColumn(columns, 72, "Value.EventID", "EventID");
                AddEventColumn(columns, 77, "Value.IsEnabled", "IsEnabled");
                AddEventColumn(columns, 82, "Value.StartTime", "StartTime");
                AddEventColumn(columns, 87, "Value.EndTime", "EndTime");
                AddEventColumn(columns, 92, "Value.LastUpdated", "LastUpdated");

                columns.OpenComponent<RadzenDataGridColumn<KeyValuePair<string, RedisEventSetupValue>>>(97);
                columns.AddAttribute(98, "Width", "100px");
                columns.AddAttribute(99, "Template", (RenderFragment<KeyValuePair<string, RedisEventSetupValue>>)(Event => cell =>
                {
                    cell.OpenComponent<RadzenButton>(100);
                    cell.AddAttribute(101, "Text", "Show");
                    // Passes the row's RedisEventSetupValue straight through; the grid row and the
                    // selection share the same object.
                    cell.AddAttribute(102, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectEventId(Event.Value)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one plain bound column: sequence for the column itself, then sequence+1 to
        /// sequence+3 for Property, Title and Width.
        /// </summary>
        static void AddEventColumn(RenderTreeBuilder columns, int sequence, string property, string title)
        {
            columns.OpenComponent<RadzenDataGridColumn<KeyValuePair<string, RedisEventSetupValue>>>(sequence);
            columns.AddAttribute(sequence + 1, "Property", property);
            columns.AddAttribute(sequence + 2, "Title", title);
            columns.AddAttribute(sequence + 3, "Width", "100px");
            columns.CloseComponent();
        }

        void RenderSelectedEvent(RenderTreeBuilder builder)
        {
            if (SelectedEvent != null)
            {
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "d-flex flex-row mb-2");

                builder.OpenComponent<RadzenCard>(108);
                builder.AddAttribute(109, "class", "d-flex flex-column justify-content-center align-items-center me-2 w-50");
                builder.AddAttribute(110, "ChildContent", (RenderFragment)(card =>
                {
                    card.AddMarkupContent(111, "<h5 class=\"fw-bold\" style=\"color:mediumpurple\">Event Id</h5>");
                    card.OpenElement(112, "div");
                    card.AddContent(113, SelectedEvent.EventID);
                    card.CloseElement();
                }));
                builder.CloseComponent();

                builder.OpenComponent<RadzenCard>(115);
                builder.AddAttribute(116, "class", "d-flex flex-column justify-content-center align-items-center w-50");
                builder.AddAttribute(117, "ChildContent", (RenderFragment)(card =>
                {
                    card.AddMarkupContent(118, "<h5 class=\"fw-bold\" style=\"color:mediumpurple\">Setup Id</h5>");
                    card.OpenElement(119, "div");
                    card.AddContent(120, SelectedEvent.EventSetupID);
                    card.CloseElement();
                }));
                builder.CloseComponent();

                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<RadzenCard>(121);
                builder.AddAttribute(122, "class", "d-flex justify-content-center align-items-center mb-2");
                builder.AddAttribute(123, "ChildContent", (RenderFragment)(card => card.AddMarkupContent(124, "<div>No events selected</div>")));
                builder.CloseComponent();
            }

            // The setups grid renders in both branches above; with no event selected, Data is null
            // through the null-conditional below.
            builder.OpenComponent<RadzenDataGrid<Common.Dto.GameData.EventCalendar.Setup>>(125);
            builder.AddAttribute(126, "AllowFiltering", true);
            builder.AddAttribute(127, "AllowPaging", true);
            builder.AddAttribute(128, "AllowSorting", true);
            builder.AddAttribute(129, "AllowColumnResize", true);
            builder.AddAttribute(130, "PageSize", 1000);
            builder.AddAttribute(131, "Data", SelectedEvent?.EventSetups);
            builder.AddAttribute(132, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<RadzenDataGridColumn<Common.Dto.GameData.EventCalendar.Setup>>(133);
                columns.AddAttribute(134, "Property", "StatType");
                columns.AddAttribute(135, "Title", "StatType");
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<Common.Dto.GameData.EventCalendar.Setup>>(137);
                columns.AddAttribute(138, "Property", "StatValue");
                columns.AddAttribute(139, "Title", "StatValue");
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            IsInitialDataLoading = true;
            // Permissions must arrive before any data is requested, since the fetch below depends
            // on them.
            permissionsToView = await PermissionService.GetPermissions();

            if (permissionsToView.HasFlag(ControlPanelPermission.ReadClubs))
            {
                Messages.ClearResultMsgs();
                // Versions are fetched only for users with ReadClubs; others never hit the backend
                // from this page.
                await GetEventVersionsData();
            }

            // Cleared with or without the flag, so a user without it sees the heading only.
            IsInitialDataLoading = false;
            
            // Requests a render now that the initial flags and data are set.
            this.StateHasChanged();
        }

        async Task GetEventVersionsData()
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                // The backend base URL comes from the Domains:Control_Panel_Backend_Url
                // configuration value.
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                // The ID token is sent as a Bearer token on the request below.
                var token = await TokenService.ReadIdToken();

                // A new client is created per request and disposed when the try block ends.
                using var cli = new HttpClient();
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resp = await cli.GetAsync($"{serverUrl}/redis/get-event-versions-data");

                var respJson = await resp.Content.ReadAsStringAsync();
                var json_result = JsonConvert.DeserializeObject<OperationResult<Dictionary<string, bool>>>(respJson);
                // Failure is reported through the OperationResult envelope: IsError turns Message
                // into an exception so it ends up in the catch below.
                if (!json_result.IsError)
                {
                    this.EventVersions = json_result.Data;
                }
                else
                {
                    throw new Exception(json_result.Message);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError($"[ERROR] /geteventversionsdata. Err: {ex.Message}");
                // The exception text is shown to the user through the result banner as well as
                // logged.
                this.Messages.NegativeMessage = ex.Message;
            }
            finally
            {
                // Runs on success and on error, so the grids never stay stuck in the loading
                // state.
                IsDataLoading = false;
            }
        }

        async Task<List<KeyValuePair<string, RedisEventSetupValue>>> GetEventsData(string version)
        {
            try
            {
                // A cache hit returns before IsDataLoading is set or messages are cleared, so an
                // earlier message stays visible.
                if(this.Events.TryGetValue(version, out var existingEvents))
                {
                    return existingEvents;
                }

                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();

                using var cli = new HttpClient();
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The version is placed into the query string as given.
                var resp = await cli.GetAsync($"{serverUrl}/redis/get-events-data?version={version}");

                var respJson = await resp.Content.ReadAsStringAsync();
                // Each entry's value is itself a JSON string; it is parsed into
                // RedisEventSetupValue one entry at a time below.
                var json_result = JsonConvert.DeserializeObject<OperationResult<IEnumerable<KeyValuePair<string, string>>>>(respJson);
                if (!json_result.IsError)
                {
                    var evnts = json_result.Data
                        .Select(x => new KeyValuePair<string, RedisEventSetupValue>(x.Key, JsonConvert.DeserializeObject<RedisEventSetupValue>(x.Value)))
                        .ToList();
                    
                    // Only successful results are cached; a parse failure in any entry throws
                    // before this line, so nothing is stored for that version.
                    this.Events[version] = evnts;
                    return evnts;
                }
                else
                {
                    throw new Exception(json_result.Message);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError($"[ERROR] /geteventversionsdata. Err: {ex.Message}");
                this.Messages.NegativeMessage = ex.Message;
                // On error the grid gets an empty list rather than null, and the version stays
                // uncached.
                return new List<KeyValuePair<string, RedisEventSetupValue>>();
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        async Task SelectEventsVersion(string version)
        {
            // An unknown version leaves the current selection and events unchanged apart from the
            // error message.
            if(!this.EventVersions.TryGetValue(version, out var isEnabled))
            {
                Messages.NegativeMessage = $"Cannot find versions data for version {version}";
                this.logger.LogError($"[ERROR] /geteventversionsdata. Err: {Messages.NegativeMessage}");
                return;
            }

            this.SelectedEventsVersionData = new KeyValuePair<string, bool>(version, isEnabled);
            this.SelectedEvents = await GetEventsData(version);
            // Cleared after the new events load, so details of an event from the previous version
            // are not shown under the new one.
            this.SelectedEvent = null;
        }

        async Task SelectEventId(RedisEventSetupValue value)
        {
            // Setting this makes RenderSelectedEvent show the event's IDs and its EventSetups; the
            // re-render comes from the EventCallback that invoked this method.
            this.SelectedEvent = value;
        }
    }
}
