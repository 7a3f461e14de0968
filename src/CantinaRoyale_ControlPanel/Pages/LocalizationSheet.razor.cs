/*
 * Shows one game-data version's localization table in a grid and moves it between a spreadsheet,
 * the grid and the backend's stored CSV. OnInitializedAsync reads the user's permissions. When
 * they include Warehouse, it loads the stored CSV into columns and data and, at the same time,
 * fetches the map from version to spreadsheet id. The buttons fill the same two fields from a
 * spreadsheet, delete the stored copy, or serialize the fields back to CSV and post them to a
 * chosen version. Each backend call builds its URL from the Domains:Control_Panel_Backend_Url
 * setting and sends the id token from TokenService as a bearer header. Errors inside these calls
 * are caught and shown through Messages.
 */
using Common;
using Common.Data.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using System.Linq.Expressions;
using System.Text;

namespace CantinaRoyale_ControlPanel.Pages
{
#pragma warning disable CS4014
    /// <summary>
    /// Only the GameDev role reaches the page at all; the Warehouse permission flag then decides,
    /// in BuildRenderTree, whether the content or a notice is drawn.
    /// </summary>
    [Authorize(Roles = "GameDev")]
    [Route("/localization/{version}")]
    public class LocalizationSheet : ComponentBase
    {
        /// <summary>
        /// Backing field that stays null until the router first sets the parameter, which is how
        /// the setter tells the first assignment from later ones.
        /// </summary>
        private string _version;
        [Parameter]
        public string version { get
            {
                return _version;
            }
            set
            {
                var previousVersion = _version;
                _version = value;
                if(previousVersion != null)
                {
                    data = new List<Dictionary<string, string>>();
                    columns = new List<string>();
                    OnInitializedAsync();
                }
            }
        }
        [Inject]
        NavigationUpdaterService UpdaterService { get; set; }
        [Inject]
        DialogService DialogService { get; set; }
        [Inject]
        NavigationManager NavigationManager { get; set; }
        [Inject]
        IConfiguration Configuration { get; set; }
        [Inject]
        IJSRuntime JSRuntime { get; set; }
        [Inject]
        TokenService TokenService { get; set; }
        [Inject]
        ILogger<LocalizationSheet> logger { get; set; }
        [Inject]
        PermissionService PermissionService { get; set; }
        /// <summary>
        /// Drives the grid's spinner and the "(loading...)" heading suffix; each loader sets it on
        /// entry and clears it in its finally block.
        /// </summary>
        private bool IsDataLoading { get; set; } = false;
        /// <summary>
        /// Grid rows, one dictionary per row keyed by column name; LoadIntoDB writes them back by
        /// joining each dictionary's values.
        /// </summary>
        private IEnumerable<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
        /// <summary>
        /// Header names in sheet order; they key every row dictionary and give the field count that
        /// LoadIntoDB checks each output line against.
        /// </summary>
        private List<string> columns = new List<string>();
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();
        /// <summary>
        /// Separator of the last CSV loaded from the backend, taken from a leading sep= line or ","
        /// otherwise. LoadIntoDB writes with it too, and loading from a spreadsheet does not change
        /// it, so sheet data is saved with whatever delimiter the last DB load set.
        /// </summary>
        private string Delimeter = ",";
        /// <summary>
        /// Id of the spreadsheet the grid's contents came from; it is sent as the source when
        /// saving and compared with the target version's spreadsheet in LoadIntoDB's warning.
        /// </summary>
        private string SpreadsheetSourceId { get; set; } = "";
        /// <summary>
        /// Last stored record fetched by LoadLocalizationsFromGameData; its metadata fills the
        /// headings and its CurrentSpreadsheetId prefills the sheet dialog.
        /// </summary>
        private Common.Data.Entities.GameData gameData = new Common.Data.Entities.GameData();
        /// <summary>
        /// Version to spreadsheet id, localization entries only, filled by GetCurrentSpreadsheets;
        /// a hit for the target version triggers the overwrite warning in LoadIntoDB.
        /// </summary>
        private Dictionary<string, string> currentSpreadsheets = new Dictionary<string, string> { };
        /// <summary>
        /// Holds what the last input dialog's OpenAsync returned; the submit handlers pass it to
        /// DialogService.Close when they close that dialog.
        /// </summary>
        private dynamic LocalizationDialogClosable { get; set; }
        /// <summary>
        /// BuildRenderTree tests its Warehouse flag on every render, including renders before
        /// OnInitializedAsync has assigned it.
        /// </summary>
        ControlPanelPermission PermissionsToView;

        /// <summary>
        /// Builds the markup by hand: a page title, a dialog host, and an AuthorizeView whose
        /// content shows the headings, buttons and grid, or a red permission notice when the
        /// Warehouse flag is missing. Sequence numbers are fixed per call site, which Blazor's diff
        /// uses to match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Localization")));
            builder.CloseComponent();
            // Host element in which DialogService renders the dialogs that the handlers below
            // open.
            builder.OpenComponent<RadzenDialog>(3);
            builder.CloseComponent();
            builder.OpenComponent<AuthorizeView>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => content =>
            {
                if (PermissionsToView.HasFlag(ControlPanelPermission.Warehouse))
                {
                    content.OpenComponent<ResultMessageComponent>(6);
                    content.AddAttribute(7, "Messages", Messages);
                    content.CloseComponent();

                    content.OpenElement(8, "h4");
                    content.AddAttribute(9, "style", "text-align:center;");
                    content.AddContent(10, "Localization v" + version + (IsDataLoading ? " (loading...)" : ""));
                    content.CloseElement();

                    content.OpenElement(11, "h4");
                    content.AddAttribute(12, "style", "text-align:center;");
                    content.AddContent(13, string.IsNullOrEmpty(gameData.CurrentSpreadsheetId)
                        ? "No source information about this version"
                        : $"SpreadsheetId of source: {gameData.CurrentSpreadsheetId}, was uploaded at {gameData.UtcUpdatedBySource}");
                    content.CloseElement();

                    content.OpenElement(14, "h4");
                    content.AddAttribute(15, "style", "text-align:center;");
                    content.AddContent(16, gameData.IsModified ? "This localization has differences to source" : "Data is the same as the source of it");
                    content.CloseElement();

                    content.OpenElement(17, "h4");
                    content.AddAttribute(18, "class", "mb-4 ");
                    content.AddAttribute(19, "style", "text-align:center;");
                    // DateTime.MinValue is read as no recorded modification time.
                    content.AddContent(20, gameData.UtcModified == DateTime.MinValue ? "Modification date is unknown" : $"Data was modified at {gameData.UtcModified}");
                    content.CloseElement();

                    content.OpenElement(21, "div");
                    content.AddAttribute(22, "class", "container");

                    content.OpenElement(23, "div");
                    content.AddAttribute(24, "class", "d-flex flex-row mb-2");

                    content.OpenElement(25, "div");
                    content.AddAttribute(26, "class", "d-flex flex-column");
                    content.OpenComponent<RadzenButton>(27);
                    content.AddAttribute(28, "ButtonStyle", ButtonStyle.Info);
                    content.AddAttribute(29, "Text", "Load from sheet");
                    // Handlers are wired through EventCallback with this component as receiver, so
                    // the page re-renders after each async handler finishes.
                    content.AddAttribute(30, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLocalizationsFromSheetDialog));
                    content.AddAttribute(31, "class", "mb-2");
                    content.CloseComponent();
                    content.OpenComponent<RadzenButton>(32);
                    content.AddAttribute(33, "ButtonStyle", ButtonStyle.Secondary);
                    content.AddAttribute(34, "Text", "Load from DB v" + version);
                    content.AddAttribute(35, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLocalizationsFromGameData));
                    content.CloseComponent();
                    content.CloseElement();

                    content.OpenElement(36, "div");
                    content.AddAttribute(37, "class", "d-flex flex-column ms-auto");
                    content.OpenComponent<RadzenButton>(38);
                    content.AddAttribute(39, "ButtonStyle", ButtonStyle.Info);
                    content.AddAttribute(40, "Text", "Load to DB");
                    content.AddAttribute(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLocalizationsToDBVersionDialog));
                    content.AddAttribute(42, "class", "mb-2");
                    content.CloseComponent();
                    content.OpenComponent<RadzenButton>(43);
                    content.AddAttribute(44, "ButtonStyle", ButtonStyle.Danger);
                    content.AddAttribute(45, "Text", "Delete from DB v" + version);
                    content.AddAttribute(46, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
                    content.CloseComponent();
                    content.CloseElement();

                    content.CloseElement();

                    // The grid binds straight to data and columns; replacing those fields and
                    // re-rendering is how every loader refreshes it.
                    content.OpenComponent<RadzenDataGrid<Dictionary<string, string>>>(47);
                    content.AddAttribute(48, "Data", data);
                    content.AddAttribute(49, "IsLoading", IsDataLoading);
                    content.AddAttribute(50, "ColumnWidth", "200px");
                    content.AddAttribute(51, "PageSize", 100);
                    content.AddAttribute(52, "FilterPopupRenderMode", PopupRenderMode.Initial);
                    content.AddAttribute(53, "FilterMode", FilterMode.SimpleWithMenu);
                    content.AddAttribute(54, "Style", "max-height:80vh");
                    content.AddAttribute(55, "AllowColumnResize", true);
                    content.AddAttribute(56, "AllowFiltering", true);
                    content.AddAttribute(57, "AllowPaging", true);
                    content.AddAttribute(58, "AllowSorting", true);
                    content.AddAttribute(59, "Columns", (RenderFragment)(grid =>
                    {
                        // One grid column per header name. The foreach variable is fresh on each
                        // pass, so each Template lambda reads its own key; a row lacking that key
                        // would throw KeyNotFoundException, which the loaders avoid by padding
                        // every row to all columns.
                        foreach (var column in columns)
                        {
                            grid.OpenComponent<RadzenDataGridColumn<Dictionary<string, string>>>(60);
                            grid.AddAttribute(61, "Title", column);
                            grid.AddAttribute(62, "Type", typeof(string));
                            // Property is an indexer expression string, for example it["en"] for a
                            // column named en, so sorting and filtering can address dictionary
                            // rows that have no real properties.
                            grid.AddAttribute(63, "Property", "it[\"" + column + "\"]");
                            grid.AddAttribute(64, "Template", (RenderFragment<Dictionary<string, string>>)(row => cell => cell.AddContent(65, row[column])));
                            grid.CloseComponent();
                        }
                    }));
                    content.CloseComponent();

                    content.CloseElement();
                    return;
                }
                // Fallback for users whose permissions lack Warehouse.
                content.OpenElement(66, "div");
                content.AddAttribute(67, "class", "row mb-4");
                content.OpenComponent<RadzenLabel>(68);
                content.AddAttribute(69, "Text", "You don't have permission to see this page.");
                content.AddAttribute(70, "style", "text-align:center; font-weight: bold; color: #db1212");
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Also called from the version setter and from Delete to reload, and permissions are
        /// fetched again on each call. The two loads run concurrently and both write Messages, so
        /// the last error written is the one shown. The finally block resets the spinner and forces
        /// a render, which the unawaited call from the setter needs because no event callback
        /// re-renders after it.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                IsDataLoading = true;
                PermissionsToView = await PermissionService.GetPermissions();
                if (PermissionsToView.HasFlag(ControlPanelPermission.Warehouse))
                {
                    // Cleared before the loads start; each load also clears synchronously before
                    // its first await, so neither wipes an error the other writes later.
                    Messages.ClearResultMsgs();
                    await Task.WhenAll(new List<Task>
                    {
                        LoadLocalizationsFromGameData(),
                        GetCurrentSpreadsheets()
                    });

                }
            }
            catch (Exception e)
            {
                // Both loaders catch their own exceptions, so errors reaching here come from the
                // permission lookup or the steps around it.
                logger.LogError($"[ERROR] /localization/{version} err: {e.Message}");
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
        /// Fetches the backend's list of current spreadsheets and keeps only localization entries
        /// as a version-to-id map for LoadIntoDB's overwrite check. A non-OK status or any
        /// exception leaves the previous map in place. ToDictionary throws on two localization
        /// entries with the same version, and a JSON null body makes Where throw; both end in the
        /// catch.
        /// </summary>
        private async Task GetCurrentSpreadsheets()
        {
            try
            {
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                string bearer = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
                    var response = await cli.GetAsync(serverUrl + "/gamedata/getcurrentspreadsheets");
                    var responseBody = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        Messages.NegativeMessage = "Error while trying to get current spreadsheets";
                        logger.LogWarning("[WARNING] /gamedata/" + version + ". " + Messages.NegativeMessage);
                        return;
                    }
                    else
                    {
                        currentSpreadsheets = JsonConvert.DeserializeObject<List<Common.Dto.ControPanel.GameData.CurrentSpreadsheetsDto>>(responseBody)
                            .Where(x => x.IsLocalization)
                            .ToDictionary(x => x.Version, x => x.SpreadsheetId);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError("[ERROR] /gamedata/" + version + ". " + e.Message);
                Messages.NegativeMessage = e.Message;
                return;
            }
        }
        /// <summary>
        /// Opens a form prefilled with the stored record's spreadsheet id, or a placeholder text
        /// when there is none, and submits it to LoadLocalizationsFromSheet. The Min 1 length
        /// validator blocks an empty id, though the placeholder text itself passes it. OpenAsync's
        /// task completes only when the dialog closes, so LocalizationDialogClosable is assigned
        /// after that.
        /// </summary>
        private async Task LoadLocalizationsFromSheetDialog()
        {
            DialogInput spreadsheetId = new DialogInput() { Value = string.IsNullOrEmpty(gameData.CurrentSpreadsheetId) ? "YOUR_SPREADSHEET_ID" : gameData.CurrentSpreadsheetId };
            LocalizationDialogClosable = await DialogService.OpenAsync(
                "Enter spreadsheet id to load localization from",
                ds => dialog =>
                {
                    dialog.OpenElement(0, "div");
                    dialog.OpenComponent<RadzenTemplateForm<DialogInput>>(1);
                    dialog.AddAttribute(2, "Data", spreadsheetId);
                    dialog.AddAttribute(3, "Submit", EventCallback.Factory.Create<DialogInput>(this, LoadLocalizationsFromSheet));
                    dialog.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                    {
                        form.AddMarkupContent(5, "<b>Enter Spreadsheet Id:</b>");
                        form.OpenComponent<RadzenTextBox>(6);
                        form.AddAttribute(7, "Name", "SpreadsheetId");
                        form.AddAttribute(8, "Placeholder", "spreadsheet Id...");
                        form.AddAttribute(9, "Class", "w-100");
                        form.AddAttribute(10, "Value", spreadsheetId.Value);
                        // DialogInput is a reference object, so ValueChanged writes into the same
                        // instance that the form's Data holds and the Submit callback receives.
                        form.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => spreadsheetId.Value = value));
                        // ValueExpression lets the form's EditContext identify the bound field for
                        // validation.
                        form.AddAttribute(12, "ValueExpression", (Expression<Func<string>>)(() => spreadsheetId.Value));
                        form.CloseComponent();
                        form.OpenComponent<RadzenLengthValidator>(13);
                        form.AddAttribute(14, "Min", 1);
                        form.AddAttribute(15, "Component", "SpreadsheetId");
                        form.AddAttribute(16, "Text", "Spreadsheet Id is required");
                        form.AddAttribute(17, "Popup", true);
                        form.AddAttribute(18, "Style", "position: absolute");
                        form.CloseComponent();
                        form.OpenComponent<RadzenButton>(19);
                        form.AddAttribute(20, "class", "mt-2");
                        form.AddAttribute(21, "Text", "Load");
                        form.AddAttribute(22, "ButtonType", Radzen.ButtonType.Submit);
                        form.CloseComponent();
                    }));
                    dialog.CloseComponent();
                    dialog.CloseElement();
                }, new DialogOptions() { CloseDialogOnOverlayClick = true });
        }

        /// <summary>
        /// Same form pattern as the sheet dialog, prefilled with the page's version; the submitted
        /// text is passed to LoadIntoDB as the target version, so the grid can be saved under a
        /// version other than the one shown.
        /// </summary>
        private async Task LoadLocalizationsToDBVersionDialog()
        {
            DialogInput vers = new DialogInput() { Value = version };
            LocalizationDialogClosable = await DialogService.OpenAsync(
                "Enter GameData version to load localization to",
                ds => dialog =>
                {
                    dialog.OpenElement(0, "div");
                    dialog.OpenComponent<RadzenTemplateForm<DialogInput>>(1);
                    dialog.AddAttribute(2, "Data", vers);
                    dialog.AddAttribute(3, "Submit", EventCallback.Factory.Create<DialogInput>(this, LoadIntoDB));
                    dialog.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                    {
                        form.AddMarkupContent(5, "<b>Enter version:</b>");
                        form.OpenComponent<RadzenTextBox>(6);
                        form.AddAttribute(7, "Name", "Version");
                        form.AddAttribute(8, "Placeholder", "version...");
                        form.AddAttribute(9, "Class", "w-100");
                        form.AddAttribute(10, "Value", vers.Value);
                        form.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => vers.Value = value));
                        form.AddAttribute(12, "ValueExpression", (Expression<Func<string>>)(() => vers.Value));
                        form.CloseComponent();
                        form.OpenComponent<RadzenLengthValidator>(13);
                        form.AddAttribute(14, "Min", 1);
                        form.AddAttribute(15, "Component", "Version");
                        form.AddAttribute(16, "Text", "Version is required");
                        form.AddAttribute(17, "Popup", true);
                        form.AddAttribute(18, "Style", "position: absolute");
                        form.CloseComponent();
                        form.OpenComponent<RadzenButton>(19);
                        form.AddAttribute(20, "class", "mt-2");
                        form.AddAttribute(21, "Text", "Load");
                        form.AddAttribute(22, "ButtonType", Radzen.ButtonType.Submit);
                        form.CloseComponent();
                    }));
                    dialog.CloseComponent();
                    dialog.CloseElement();
                }, new DialogOptions() { CloseDialogOnOverlayClick = true });
        }


        private async Task Delete()
        {
            // Both null, from a dismissed dialog, and false abort before any request is made.
            var res = await DialogService.Confirm("Are you sure?", "Delete localization from this version", new ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });
            if (res == null || res == false)
            {
                return;
            }
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                string bearer = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
                    // Deletion is a GET carrying the page's version and the fixed key
                    // Localization.
                    var response = await cli.GetAsync($"{serverUrl}/gamedata/deletecsv?version={version}&key=Localization");
                    var responseBody = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        logger.LogWarning("[WARNING] /gamedata/" + version + ". Error while trying to delete Localization");
                        Messages.NegativeMessage = "Error while trying to delete Localization";
                        return;
                    }
                    else
                    {
                        // On success the grid is cleared and the page reloaded for the same
                        // version. The positive message is set only after the awaited reload,
                        // because the reload starts by clearing Messages.
                        data = new List<Dictionary<string, string>>();
                        columns = new List<string>();
                        await OnInitializedAsync();
                        UpdaterService.UpdateVersions();
                        Messages.PositiveMessage = "Successfully deleted";
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError("[ERROR] /gamedata/" + version + ". " + e.Message);
                Messages.NegativeMessage = e.Message;
                // IsDataLoading is reset again in finally; the re-render comes from the click's
                // EventCallback once Delete returns.
                IsDataLoading = false;
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }
        /// <summary>
        /// Closes the id dialog, asks the backend for the spreadsheet's rows as a JSON list of
        /// string lists, and turns them into grid rows. Row 0 is the header, and every later row
        /// becomes a dictionary from header name to cell; unlike the stored CSV there is no type
        /// row to skip. Rows shorter than the header are padded with empty strings. A longer row
        /// indexes past the header and throws, and so does a repeated header name in Add.
        /// </summary>
        private async Task LoadLocalizationsFromSheet(DialogInput spreadsheetId)
        {
            try
            {
                DialogService.Close(LocalizationDialogClosable);
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                string bearer = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);

                    var response = await cli.GetAsync($"{serverUrl}/gameData/getLocalizations?spreadsheetId={spreadsheetId.Value}");
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // Any non-success status becomes an exception whose message is the response
                    // body when there is one, so the backend's text reaches the message area.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!String.IsNullOrEmpty(responseBody))
                        {
                            throw new Exception(responseBody);
                        }
                        else
                        {
                            throw new Exception("Internal error from gameserver while getting localization");
                        }
                    }

                    List<List<string>> sheetRows = JsonConvert.DeserializeObject<List<List<string>>>(responseBody);
                    // The rows are built here with ToList, inside the try, and the columns are set
                    // only after them, so a row that does not fit the header leaves the grid as
                    // it was and shows the error.
                    data = sheetRows
                        .Skip(1)
                        .Select(x =>
                        {
                            var row = new Dictionary<string, string>();
                            for (int i = 0; i < x.Count; i++)
                            {
                                // With header ID, en, fr and row hello, Hello, this loop adds
                                // ID=hello and en=Hello, and the loop below adds fr as an empty
                                // string.
                                row.Add(sheetRows[0][i], x[i]);
                            }
                            for (int i = x.Count; i < sheetRows[0].Count; i++)
                            {
                                row.Add(sheetRows[0][i], "");
                            }
                            return row;
                        }).ToList();
                    columns = sheetRows.First();

                    // Set only after the rows have parsed, so a failed load keeps the earlier
                    // source id for the next save.
                    SpreadsheetSourceId = spreadsheetId.Value;
                }
            }
            catch (Exception e)
            {
                logger.LogError("[ERROR] /localization/" + version + " err: " + e.Message);
                Messages.NegativeMessage = e.Message;
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }
        /// <summary>
        /// Fetches the stored Localization record for the page's version and parses its CSV Value
        /// into columns and data. The text is an optional sep= line, then the header, a type row
        /// and the data rows. An OK response is parsed, NotFound empties the grid with a notice,
        /// and any other status throws before the fields are touched.
        /// </summary>
        private async Task LoadLocalizationsFromGameData()
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();

                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                string bearer = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
                    var response = await cli.GetAsync($"{serverUrl}/gamedata/getcsv?version={version}&key=Localization");
                    var responseBody = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        gameData = JsonConvert.DeserializeObject<Common.Data.Entities.GameData>(responseBody);
                        if (gameData == null)
                        {
                            throw new Exception($"Error while trying to get localization csv. Empty result returned");
                        }
                        // Lines are split on \r\n, then \n\r, then bare \n, so "a\r\nb\nc" gives
                        // a, b and c, while a lone \r stays inside its line.
                        var rows = gameData.Value.Split("\r\n")
                            .SelectMany(x => x.Split("\n\r"))
                            .SelectMany(x => x.Split("\n"))
                            .ToArray();
                        // Reset on each load so a delimiter from an earlier CSV does not carry
                        // over. For a first line sep=; the delimiter becomes ; and that line is
                        // dropped.
                        Delimeter = ",";
                        if (rows[0].StartsWith("sep="))
                        {
                            Delimeter = rows[0].Substring(4);
                            rows = rows.Skip(1).ToArray();
                        }

                        // Fields are split on the bare delimiter with no quote handling, so each
                        // header field becomes a column name as it stands.
                        columns = rows[0].Split(Delimeter).ToList();

                        // rows[2..] skips the header and the type row that LoadIntoDB writes. A
                        // Value with only one line makes this range throw, and a trailing newline
                        // in Value yields one extra row of empty cells.
                        data = rows[2..].Select(x =>
                        {
                            var row = new Dictionary<string, string>();
                            var cells = x.Split(Delimeter).ToArray();
                            for (int i = 0; i < cells.Length; i++)
                            {
                                // A line with more cells than header names runs past columns and
                                // throws, as does a repeated header name; the catch reports
                                // either.
                                row.Add(columns[i], cells[i]);
                            }
                            for (int i = cells.Length; i < columns.Count; i++)
                            {
                                row.Add(columns[i], "");
                            }
                            return row;
                        }).ToList();

                        // The stored record's own spreadsheet id becomes the source for a later
                        // save, with null turned into an empty string.
                        SpreadsheetSourceId = gameData.CurrentSpreadsheetId ?? "";
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A missing record is not treated as an error: the grid is emptied and a
                        // notice is set.
                        data = new List<Dictionary<string, string>>();
                        columns = new List<string>();
                        StateHasChanged();
                        Messages.NegativeMessage = "Localization does not exist yet";
                    }
                    else
                    {
                        throw new Exception($"Error while trying to get localization csv");
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError("[ERROR] /localization/" + version + ". " + e.Message);
                Messages.NegativeMessage = e.Message;
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Serializes columns and data back to the stored CSV layout and posts them under the
        /// version typed into the dialog. If currentSpreadsheets already has that version, a
        /// warning is shown and awaited until closed, with an extra line when its spreadsheet
        /// differs from SpreadsheetSourceId. The Confirm that follows is what actually stops the
        /// save. Before sending, it rejects duplicate ID values and any line whose field count
        /// differs from the header.
        /// </summary>
        async Task LoadIntoDB(DialogInput vers)
        {
            try
            {
                string spreadsheetId;
                if (currentSpreadsheets.TryGetValue(vers.Value, out spreadsheetId))
                {
                    await DialogService.OpenAsync(
                        "Beware!",
                        ds => warning =>
                        {
                            warning.OpenElement(0, "div");
                            warning.AddMarkupContent(1, "<div><span style=\"color:red\">This localization version already exists, proceeding will rewrite existing data</span></div>");
                            if (spreadsheetId != SpreadsheetSourceId)
                            {
                                warning.OpenElement(2, "div");
                                warning.OpenElement(3, "span");
                                warning.AddAttribute(4, "style", "color:red;font-size:larger;font-weight:bold");
                                warning.AddContent(5, "This localization version has different spreadsheet base, proceeding will rewrite this spreadsheet base - ");
                                warning.AddContent(6, spreadsheetId ?? "");
                                warning.CloseElement();
                                warning.CloseElement();
                            }
                            warning.CloseElement();
                        }, new DialogOptions() { CloseDialogOnOverlayClick = true, CloseDialogOnEsc = true });

                }
                var res = await DialogService.Confirm("Are you sure?", "(Re)write the localization", new ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });
                if (res == null || res == false)
                {
                    return;
                }
                // The version dialog is closed only after confirmation, so answering No leaves it
                // open to edit the version.
                DialogService.Close(LocalizationDialogClosable);
                IsDataLoading = true;
                Messages.ClearResultMsgs();

                // Groups rows by their ID cell; a grid without an ID column throws
                // KeyNotFoundException here, and the save aborts through the catch.
                var duplicate = data.GroupBy(x => x["ID"]).FirstOrDefault(x => x.Count() > 1);
                if (duplicate != null)
                {
                    throw new Exception("Found a dublicate: " + duplicate.First()["ID"]);
                }
                // The output mirrors what LoadLocalizationsFromGameData reads: optional sep= line,
                // header, type row, then the data rows.
                var sb = new StringBuilder();
                if (Delimeter != ",")
                {
                    sb.AppendLine($"sep={Delimeter}");
                }
                var rowLength = columns.Count;
                sb.AppendLine(string.Join(Delimeter, columns));

                // Type row declaring every column as string; with three columns and delimiter ; it
                // reads string;string;string. With no columns, Repeat gets a count of -1 and
                // throws.
                sb.AppendLine($"string{string.Concat(Enumerable.Repeat($"{Delimeter}string", rowLength - 1))}");

                foreach (var row in data)
                {
                    // Values are joined in the dictionary's enumeration order; both loaders add
                    // keys in column order, so cells line up with the header.
                    var line = string.Join(Delimeter, row.Values);
                    if (row.Count < rowLength)
                    {
                        // Pads short rows: a row with 2 of 4 cells joins to one delimiter, and two
                        // more are appended to make four fields.
                        line += string.Concat(Enumerable.Repeat(Delimeter, rowLength - row.Count));
                    }
                    sb.AppendLine(line);
                }

                // AppendLine's line ends become '\n' whatever the host's newline is, double quotes
                // become single quotes, and the final newline is trimmed, so the split below sees
                // no empty last line.
                var pair = new KeyValuePair<string, string>("Localization", sb.ToString().Replace(Environment.NewLine, "\n").Replace('"', '\'').TrimEnd('\n'));

                // Each line after the first must split into exactly rowLength fields; a cell
                // holding the delimiter adds a field, so the save aborts and reports that line.
                // Skip(1) passes over the sep= line when present, otherwise over the header.
                if (pair.Value.Split('\n').Skip(1).Any(x => !(x.Split(Delimeter).Length == rowLength)))
                {
                    throw new Exception("Bad data (endline instead of '\\n'): " + pair.Value.Split('\n').Skip(1).Where(x => !(x.Split(Delimeter).Length == rowLength)).First());
                }

                // A lone carriage return left after the newline replacement is also rejected, and
                // the message shows the first such line after the first line.
                if (pair.Value.ToString().Contains('\r'))
                {
                    throw new Exception("Bad data (contains symbol '\\r'): " + pair.Value.Split('\n').Skip(1).Where(x => x.Contains('\r')).First());
                }

                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                string bearer = await TokenService.ReadIdToken();
                using (HttpClient cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
                    // Newtonsoft serializes the KeyValuePair as an object with Key and Value
                    // properties, sent as UTF-8 JSON.
                    HttpContent content = new StringContent(JsonConvert.SerializeObject(pair), Encoding.UTF8);
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    // The request names the target version from the dialog and SpreadsheetSourceId
                    // as the source, which may be empty.
                    var response = await cli.PostAsync($"{serverUrl}/gamedata/setcsvwithsource?version={vers.Value}&source={SpreadsheetSourceId}", content);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    // The body is parsed before the status check so that a failure status can
                    // report the backend's NegativeMessage; a body that is not this JSON makes the
                    // parse throw into the catch instead.
                    var result = JsonConvert.DeserializeObject<Common.Dto.ControPanel.GameData.GameDataSaveResult>(responseBody);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception($"Status: {response.StatusCode}, msg: {result.NegativeMessage}");
                    }
                    else
                    {
                        // A successful save can still carry a NegativeMessage; both messages are
                        // shown and the negative one is logged as a warning.
                        logger.LogWarning("[WARNING] /gamedata/" + vers.Value + ". " + result.NegativeMessage);
                        Messages.PositiveMessage = result.PositiveMessage;
                        Messages.NegativeMessage = result.NegativeMessage;
                        UpdaterService.UpdateVersions();
                    }
                }
            }
            catch (Exception e)
            {
                // Each failure, from the duplicate check to the request, is reported with this
                // prefix; the log line names the page's version, not the target version.
                Messages.NegativeMessage = $"Error while trying to set Localization - {e.Message}";
                logger.LogError("[ERROR] /gamedata/" + version + ". " + Messages.NegativeMessage);
                return;
            }
            finally
            {
                IsDataLoading = false;
            }
        }
        /// <summary>
        /// Mutable holder for one text field, shared by reference between a dialog form, its text
        /// box callbacks and the submit handler.
        /// </summary>
        public class DialogInput
        {
            public string Value { get; set; }
        }
    }
}
