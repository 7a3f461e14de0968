/*
 * Shows, edits and replaces the CSV tables of one game-data version. It talks to the control-panel
 * backend over bearer-authenticated HTTP and draws its UI with hand-built render trees. Each table
 * is held in CsvData as CsvHelper records: the first record carries the column names, the second
 * the column type names, and the grid shows the rest, while HeaderTypes maps each name to a CLR
 * type for grid columns and edit checks. Loading runs OnInitializedAsync, then GetKeys, then
 * GetCsvByKey; row edits go through a cloned copy (subElemToEdit) that SaveRow swaps in, and Save
 * or the table dialog post the text through LoadIntoDB. Text typed into the table dialog or pulled
 * from a spreadsheet page must pass IsTableValid before upload, and importing into a version
 * listed in currentSpreadsheets first shows the backend's per-table comparison.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Common;
using Common.Data.Entities;
using Common.Dto.ControPanel.GameData;
using CsvHelper;
using CsvHelper.Configuration;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using VerkoSdk;
using CantinaRoyale_ControlPanel.Helpers;
using DalveNia.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;

namespace CantinaRoyale_ControlPanel.Pages
{
    /// <summary>
    /// The route binds the {version} segment to the version parameter. The Authorize attribute
    /// requires the GameDev role, and the page also checks the GameData flag from
    /// PermissionService. A user with the role but without the flag sees only a notice, and
    /// OnInitializedAsync fetches no tables for them.
    /// </summary>
    [Route("/gamedata/{version}")]
    [Authorize (Roles = "GameDev") ]
    public class GameData : ComponentBase
    {
        /// <summary>
        /// Spreadsheet id offered in the import form when the loaded table has no
        /// CurrentSpreadsheetId; the user can overwrite it in the form before submitting.
        /// </summary>
        private const string DEFAULT_SPREADSHEET = "your-default-spreadsheet-id";

        /// <summary>
        /// Null until the router first sets the parameter; the setter uses that null to tell the
        /// first assignment apart from a later route change.
        /// </summary>
        private string _version;
        /// <summary>
        /// Flags fetched at the start of OnInitializedAsync; both the render tree and the loading
        /// code test them for ControlPanelPermission.GameData.
        /// </summary>
        private ControlPanelPermission permissionsToView;

        /// <summary>
        /// Version whose tables are shown; it is also put into every backend query string, the page
        /// heading and the delete-version prompt.
        /// </summary>
        [Parameter]
        public string version
        {
            get => _version;
            set
            {
                // This reloads when the route parameter changes to another version on the same
                // component instance. It does not reload on the first assignment, because the
                // lifecycle runs OnInitializedAsync then. The new value is stored first, so the
                // reload reads the new version's tables.
                var previousVersion = _version;
                _version = value;
                if (previousVersion != null)
                {
                    OnInitializedAsync();
                }
            }
        }

        /// <summary>
        /// UpdaterService.UpdateVersions is called after a version is cloned, imported into or
        /// deleted; TokenService supplies the id token sent as bearer token with every backend
        /// request.
        /// </summary>
        [Inject] NavigationUpdaterService UpdaterService { get; set; }
        [Inject] ILogger<GameData> logger { get; set; }
        [Inject] DialogService DialogService { get; set; }
        [Inject] PermissionService PermissionService { get; set; }
        [Inject] TokenService TokenService { get; set; }
        [Inject] NavigationManager NavigationManager { get; set; }
        /// <summary>
        /// Supplies the backend base URL under Domains:Control_Panel_Backend_Url and the
        /// 'environment' value that picks the default spreadsheet page name.
        /// </summary>
        [Inject] IConfiguration Configuration { get; set; }
        [Inject] IJSRuntime JSRuntime { get; set; }
        /// <summary>
        /// Page-level result banner rendered by ResultMessageComponent; ClearResultMsgs empties it
        /// at the start of most backend actions, and failures write NegativeMessage.
        /// </summary>
        ActionMessageResultStrings Messages = new ActionMessageResultStrings();
        /// <summary>
        /// Grid instance captured by the reference capture in BuildRenderTree; row edit, insert,
        /// update, cancel, reload and paging calls all go through it.
        /// </summary>
        RadzenDataGrid<ICSVFile> DataGrid { get; set; }

        /// <summary>
        /// Name of the table on screen; it labels the Save, Delete and Edit buttons and is the key
        /// sent on save and delete.
        /// </summary>
        private string CurrentCsvKey { get; set; } = "";
        /// <summary>
        /// Table names of the route version as returned by getallkeys; they fill the dropdown and
        /// pick the first table to load.
        /// </summary>
        private List<string> DataCsvKeys { get; set; } = new List<string>();
        /// <summary>
        /// Column name to CLR type for the loaded table, rebuilt by GetCsvByKey from the type line;
        /// type names other than bool, int, string, decimal and datetime map to null. The one-entry
        /// starting map pairs with the placeholder record in CsvData so the page can render before
        /// a table loads, and Delete restores both when the last table is gone.
        /// </summary>
        private Dictionary<string, Type> HeaderTypes = new Dictionary<string, Type> { { "", typeof(string) } };
        /// <summary>
        /// Whole table as records: index 0 holds the column names, index 1 the type names, index 2
        /// onward the data rows. The grid binds to CsvData.Skip(2), and the runtime type of the
        /// first record decides which columns exist.
        /// </summary>
        public List<ICSVFile> CsvData { get; set; } = new List<ICSVFile> { new GameDataDtoWithOneParameter() };
        /// <summary>
        /// Field separator of the loaded table, taken from a leading sep= line or ',' otherwise. A
        /// non-comma value is written back as a sep= line when the table is edited or saved, so the
        /// separator survives the round trip.
        /// </summary>
        private string Delimeter = ",";
        /// <summary>
        /// Drives the grid spinner and the '(loading...)' heading suffix; the loading methods set
        /// it on entry and clear it on completion or failure.
        /// </summary>
        private bool isDataLoading { get; set; }
        /// <summary>
        /// Entity from the last getcsv call: Value holds the raw CSV text, and the other fields
        /// feed the source, modified-state and date headings.
        /// </summary>
        private Common.Data.Entities.GameData gameData { get; set; } = new Common.Data.Entities.GameData();
        /// <summary>
        /// Version to spreadsheet id for entries not marked IsLocalization, filled by
        /// GetCurrentSpreadsheets. UpdateVersionFromSpreadsheet treats a version found here as
        /// existing and shows the comparison before rewriting it.
        /// </summary>
        private Dictionary<string, string> currentSpreadsheets = new Dictionary<string, string>();
        /// <summary>
        /// Target version typed into the clone form, updated on each input event by OnChange and
        /// read by AddNewGameDataVersion.
        /// </summary>
        private string newVersion = "";

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. The integer in each call is a fixed
        /// sequence number Blazor uses to match frames between renders, so each call site keeps its
        /// own number and reordering or reusing numbers changes how updates are diffed. The
        /// RadzenDialog component sits outside AuthorizeView so DialogService dialogs have a host
        /// on the page.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Game Data")));
            builder.CloseComponent();
            builder.OpenComponent<RadzenDialog>(3);
            builder.CloseComponent();
            builder.OpenComponent<AuthorizeView>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => view =>
            {
                // Tested on every render against the flags fetched in OnInitializedAsync; without
                // the GameData flag only this notice is built and the method returns before any
                // data widget or the grid.
                if ((permissionsToView & ControlPanelPermission.GameData) != ControlPanelPermission.GameData)
                {
                    view.OpenElement(6, "div");
                    view.AddAttribute(7, "class", "row mb-4");
                    view.OpenComponent<RadzenLabel>(8);
                    view.AddAttribute(9, "Text", "You don't have permission to see this page.");
                    view.AddAttribute(10, "style", "text-align:center; font-weight: bold; color: #db1212");
                    view.CloseComponent();
                    view.CloseElement();
                    return;
                }

                view.OpenElement(20, "div");
                view.AddAttribute(21, "class", "container");
                view.OpenComponent<ResultMessageComponent>(22);
                view.AddAttribute(23, "Messages", Messages);
                view.CloseComponent();

                view.OpenElement(24, "h4");
                view.AddAttribute(25, "style", "text-align:center;");
                // Shows the route version and appends a loading marker while isDataLoading is set.
                view.AddContent(26, "Game Data v" + version + (isDataLoading ? " (loading...)" : ""));
                view.CloseElement();
                view.OpenElement(27, "h4");
                view.AddAttribute(28, "style", "text-align:center;");
                // Reads gameData from the last getcsv call, so it describes the table currently
                // selected rather than the version as a whole.
                view.AddContent(29, string.IsNullOrEmpty(gameData.CurrentSpreadsheetId) ? "No source information about this version" : $"SpreadsheetId of source: {gameData.CurrentSpreadsheetId}, was uploaded at {gameData.UtcUpdatedBySource}");
                view.CloseElement();
                view.OpenElement(30, "h4");
                view.AddAttribute(31, "style", "text-align:center;");
                view.AddContent(32, gameData.IsModified ? "Table  has differences to source" : "Data is the same as the source of it");
                view.CloseElement();
                view.OpenElement(33, "h4");
                view.AddAttribute(34, "class", "mb-4 ");
                view.AddAttribute(35, "style", "text-align:center;");
                // DateTime.MinValue, the default for an unset DateTime, is shown as an unknown
                // modification date.
                view.AddContent(36, gameData.UtcModified == DateTime.MinValue ? "Modification date is unknown" : $"Data was modified at {gameData.UtcModified}");
                view.CloseElement();

                view.OpenElement(37, "div");
                view.AddAttribute(38, "class", "row mb-4");
                view.OpenComponent<RadzenCard>(39);
                view.AddAttribute(40, "class", "col-sm-12 col-md-3");
                view.AddAttribute(41, "ChildContent", (RenderFragment)(card =>
                {
                    card.AddMarkupContent(42, "<div class=\"mb-4\" style=\"text-align: center;\"><b>Version control</b></div>");
                    card.OpenElement(43, "div");
                    card.AddAttribute(44, "class", "mb-4");
                    card.OpenComponent<RadzenButton>(45);
                    card.AddAttribute(46, "Text", "Clone to new version");
                    card.AddAttribute(47, "ButtonStyle", ButtonStyle.Light);
                    // Disabled only when CsvData is empty; the placeholder record counts as data,
                    // so these buttons are enabled before any table is loaded.
                    card.AddAttribute(48, "Disabled", !CsvData.Any());
                    card.AddAttribute(49, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => AddingNewVersionDialog()));
                    card.AddAttribute(50, "class", "w-100");
                    card.CloseComponent();
                    card.CloseElement();
                    card.OpenElement(51, "div");
                    card.AddAttribute(52, "class", "mb-4");
                    card.OpenComponent<RadzenButton>(53);
                    card.AddAttribute(54, "Text", "Delete version");
                    card.AddAttribute(55, "ButtonStyle", ButtonStyle.Light);
                    card.AddAttribute(56, "Disabled", !CsvData.Any());
                    card.AddAttribute(57, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DeleteVersion()));
                    card.AddAttribute(58, "class", "w-100");
                    card.CloseComponent();
                    card.CloseElement();
                    card.OpenElement(59, "div");
                    card.OpenComponent<RadzenButton>(60);
                    card.AddAttribute(61, "Text", "Change version from spreadsheet");
                    card.AddAttribute(62, "ButtonStyle", ButtonStyle.Light);
                    // This button sets no Disabled attribute, so it stays usable in a version that
                    // has no tables at all.
                    card.AddAttribute(63, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => RewriteVersionFromGoogleSpreadsheet()));
                    card.AddAttribute(64, "class", "w-100");
                    card.CloseComponent();
                    card.CloseElement();
                }));
                view.CloseComponent();
                view.OpenComponent<RadzenCard>(65);
                view.AddAttribute(66, "class", "col-sm-12 col-md-9");
                view.AddAttribute(67, "ChildContent", (RenderFragment)(card =>
                {
                    card.AddMarkupContent(68, "<div class=\"mb-4\" style=\"text-align: center;\"><b>Table control</b></div>");
                    card.OpenElement(69, "div");
                    card.AddAttribute(70, "class", "row");
                    card.OpenElement(71, "div");
                    card.AddAttribute(72, "class", "col-sm-12 col-md-6");
                    card.OpenComponent<RadzenButton>(73);
                    card.AddAttribute(74, "Text", "Save changes to " + CurrentCsvKey);
                    card.AddAttribute(75, "ButtonStyle", ButtonStyle.Light);
                    card.AddAttribute(76, "Disabled", !CsvData.Any());
                    card.AddAttribute(77, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => Save()));
                    card.AddAttribute(78, "class", "w-100 mb-4");
                    card.CloseComponent();
                    card.OpenComponent<RadzenButton>(79);
                    card.AddAttribute(80, "Text", "Add New Table");
                    card.AddAttribute(81, "ButtonStyle", ButtonStyle.Light);
                    card.AddAttribute(82, "Class", "w-100");
                    card.AddAttribute(83, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddingNewCsvDialog(null)));
                    card.CloseComponent();
                    card.CloseElement();
                    card.OpenElement(84, "div");
                    card.AddAttribute(85, "class", "col-sm-12 col-md-6");
                    card.OpenComponent<RadzenButton>(86);
                    card.AddAttribute(87, "Text", "Delete " + CurrentCsvKey);
                    card.AddAttribute(88, "ButtonStyle", ButtonStyle.Light);
                    card.AddAttribute(89, "Disabled", !CsvData.Any());
                    card.AddAttribute(90, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => Delete()));
                    card.AddAttribute(91, "class", "w-100 mb-4");
                    card.CloseComponent();
                    card.OpenComponent<RadzenButton>(92);
                    card.AddAttribute(93, "Text", "Edit " + CurrentCsvKey);
                    card.AddAttribute(94, "ButtonStyle", ButtonStyle.Light);
                    card.AddAttribute(95, "Disabled", !CsvData.Any());
                    // Serialises the current CsvData with the active delimiter through the first
                    // record's ConvertToCsv and opens the table form prefilled under the current
                    // name, so submitting unchanged rewrites that same table.
                    card.AddAttribute(96, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddingNewCsvDialog(new KeyValue<string, string>(CurrentCsvKey, CsvData.First().ConvertToCsv(CsvData, Delimeter).ToString()))));
                    card.AddAttribute(97, "class", "w-100");
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();
                }));
                view.CloseComponent();
                view.CloseElement();

                view.OpenElement(98, "div");
                view.AddAttribute(99, "class", "row mx-1");
                view.OpenElement(100, "div");
                view.AddAttribute(101, "class", "d-flex flex-row mb-2");
                view.OpenComponent<RadzenDropDown<string>>(102);
                // Picking a table loads it through GetCsvByKey; ValueChanged below only stores the
                // selection, and GetCsvByKey sets CurrentCsvKey again itself.
                view.AddAttribute(103, "Change", EventCallback.Factory.Create<object>(this, args => GetCsvByKey(args.ToString())));
                view.AddAttribute(104, "Data", DataCsvKeys);
                view.AddAttribute(105, "Value", CurrentCsvKey);
                view.AddAttribute(106, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CurrentCsvKey = value));
                view.AddAttribute(107, "ValueExpression", (Expression<Func<string>>)(() => CurrentCsvKey));
                view.CloseComponent();
                view.OpenComponent<RadzenButton>(108);
                view.AddAttribute(109, "class", "ms-auto");
                view.AddAttribute(110, "ButtonStyle", ButtonStyle.Info);
                view.AddAttribute(111, "Text", "Get Csv Raw String");
                view.AddAttribute(112, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, GetCsvDocAsStringDialog));
                view.CloseComponent();
                view.OpenComponent<RadzenButton>(113);
                view.AddAttribute(114, "class", "ms-auto");
                view.AddAttribute(115, "ButtonStyle", ButtonStyle.Success);
                view.AddAttribute(116, "Icon", "add_circle_outline");
                view.AddAttribute(117, "Text", "Add New Element");
                view.AddAttribute(118, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, InsertRow));
                // Inserting is blocked while an edit is pending, because subElemToEdit holds only
                // one edited copy at a time.
                view.AddAttribute(119, "Disabled", subElemToEdit != null);
                view.CloseComponent();
                view.CloseElement();

                view.OpenComponent<RadzenDataGrid<ICSVFile>>(120);
                view.AddAttribute(121, "IsLoading", isDataLoading);
                // Skip(2) hides the name and type records, so only data rows are listed and can be
                // edited or deleted.
                view.AddAttribute(122, "Data", CsvData.Skip(2));
                view.AddAttribute(123, "PageSize", 1000);
                view.AddAttribute(124, "AllowColumnResize", true);
                // Single mode keeps at most one row in edit state, matching the single
                // subElemToEdit buffer.
                view.AddAttribute(125, "EditMode", DataGridEditMode.Single);
                view.AddAttribute(126, "RowCreate", EventCallback.Factory.Create<ICSVFile>(this, OnCreateRow));
                view.AddAttribute(127, "AllowPaging", true);
                view.AddAttribute(128, "AllowFiltering", false);
                view.AddAttribute(129, "AllowSorting", false);
                view.AddAttribute(130, "Style", "max-height:80vh");
                view.AddAttribute(131, "class", "px-0");
                view.AddAttribute(132, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<RadzenDataGridColumn<ICSVFile>>(133);
                    columns.AddAttribute(134, "Frozen", true);
                    columns.AddAttribute(135, "Filterable", false);
                    columns.AddAttribute(136, "Sortable", false);
                    columns.AddAttribute(137, "TextAlign", TextAlign.Center);
                    columns.AddAttribute(138, "Width", "170px");
                    // Frozen action column with delete and edit buttons. Stopping propagation of
                    // their clicks keeps them from also reaching the row underneath.
                    columns.AddAttribute(139, "Template", (RenderFragment<ICSVFile>)(subElem => cell =>
                    {
                        cell.OpenComponent<RadzenButton>(140);
                        cell.AddAttribute(141, "Icon", "delete");
                        cell.AddAttribute(142, "ButtonStyle", ButtonStyle.Danger);
                        cell.AddAttribute(143, "Class", "m-1");
                        cell.AddAttribute(144, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DeleteRow(subElem)));
                        cell.AddEventStopPropagationAttribute(145, "onclick", true);
                        cell.CloseComponent();
                        cell.OpenComponent<RadzenButton>(146);
                        cell.AddAttribute(147, "Icon", "edit");
                        cell.AddAttribute(148, "ButtonStyle", ButtonStyle.Light);
                        cell.AddAttribute(149, "Class", "m-1");
                        cell.AddAttribute(150, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => EditRow(subElem)));
                        cell.AddEventStopPropagationAttribute(151, "onclick", true);
                        cell.CloseComponent();
                    }));
                    // While a row is in edit mode the action column shows delete, save (SaveRow)
                    // and cancel (CancelEdit) in place of delete and edit.
                    columns.AddAttribute(152, "EditTemplate", (RenderFragment<ICSVFile>)(subElem => cell =>
                    {
                        cell.OpenComponent<RadzenButton>(153);
                        cell.AddAttribute(154, "Icon", "delete");
                        cell.AddAttribute(155, "ButtonStyle", ButtonStyle.Danger);
                        cell.AddAttribute(156, "Class", "m-1");
                        cell.AddAttribute(157, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DeleteRow(subElem)));
                        cell.CloseComponent();
                        cell.OpenComponent<RadzenButton>(158);
                        cell.AddAttribute(159, "Icon", "check");
                        cell.AddAttribute(160, "ButtonStyle", ButtonStyle.Primary);
                        cell.AddAttribute(161, "Class", "m-1");
                        cell.AddAttribute(162, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => SaveRow(subElem)));
                        cell.CloseComponent();
                        cell.OpenComponent<RadzenButton>(163);
                        cell.AddAttribute(164, "Icon", "close");
                        cell.AddAttribute(165, "ButtonStyle", ButtonStyle.Light);
                        cell.AddAttribute(166, "Class", "m-1");
                        cell.AddAttribute(167, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => CancelEdit(subElem)));
                        cell.CloseComponent();
                    }));
                    columns.CloseComponent();

                    // One column per property of the first record's runtime type, found by
                    // reflection. The first record holds the column names, so each property's
                    // value there is the column title and the key into HeaderTypes for the column
                    // type. Example: a table whose name line is 'id,name' and type line
                    // 'int,string' gives columns titled id and name, typed int and string.
                    foreach (var elem in CsvData.First().GetType().GetProperties())
                    {
                        columns.OpenComponent<RadzenDataGridColumn<ICSVFile>>(168);
                        columns.AddAttribute(169, "MinWidth", "200px");
                        columns.AddAttribute(170, "Filterable", false);
                        columns.AddAttribute(171, "Sortable", false);
                        columns.AddAttribute(172, "Property", elem.Name);
                        columns.AddAttribute(173, "Type", HeaderTypes[elem.GetValue(CsvData.First()).ToString()]);
                        columns.AddAttribute(174, "Title", elem.GetValue(CsvData.First()) as string);
                        // Edit cells show and change subElemToEdit, the cloned row, not the grid
                        // item, so typing leaves CsvData alone until SaveRow. The foreach variable
                        // elem is fresh on each pass, so each closure writes its own property.
                        columns.AddAttribute(175, "EditTemplate", (RenderFragment<ICSVFile>)(subElem => cell =>
                        {
                            cell.OpenComponent<RadzenTextBox>(176);
                            cell.AddAttribute(177, "Value", elem.GetValue(subElemToEdit) as string);
                            // Passes the property to write and the column name whose type the
                            // typed text must match.
                            cell.AddAttribute(178, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ChangeSubElem(value, elem.Name, elem.GetValue(CsvData.First()).ToString())));
                            cell.AddAttribute(179, "Class", "w-100");
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();
                    }
                }));
                // Stores the grid once it renders; DataGrid stays unset before that and for as
                // long as the permission notice is shown instead of the grid.
                view.AddComponentReferenceCapture(180, grid => DataGrid = (RadzenDataGrid<ICSVFile>)grid);
                view.CloseComponent();
                view.CloseElement();
                view.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once per component instance and again from the version setter. Permissions are
        /// fetched first; only with the GameData flag does it load the table names, the first table
        /// if there is one, and the version to spreadsheet map, then re-render. An exception is
        /// only logged, leaving whatever state was set before it.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                permissionsToView = await PermissionService.GetPermissions();
                if ((permissionsToView & ControlPanelPermission.GameData) == ControlPanelPermission.GameData)
                {
                    isDataLoading = true;
                    await ClearResultMsgs();
                    await GetKeys();
                    // Only the first table is loaded here; the others load when picked in the
                    // dropdown.
                    if (DataCsvKeys.Count > 0)
                    {
                        await GetCsvByKey(DataCsvKeys.First());
                    }
                    // Loaded last, since the map is read only when the import form is submitted.
                    await GetCurrentSpreadsheets();
                    isDataLoading = false;
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /gamedata/{ver} OnInitializedAsync err: {msg}", version, ex.Message);
            }
        }

        /// <summary>
        /// Clones the row into subElemToEdit before putting the grid row into edit mode, so changes
        /// land on the copy and CancelEdit can drop them. InsertRow calls this too, so a new row is
        /// also edited through a clone.
        /// </summary>
        private async Task EditRow(ICSVFile elem)
        {
            subElemToEdit = elem.Clone() as ICSVFile;
            await DataGrid.EditRow(elem);
        }

        /// <summary>
        /// Copy of the row under edit; non-null means an edit is pending, which disables Add New
        /// Element.
        /// </summary>
        ICSVFile? subElemToEdit;
        /// <summary>
        /// Last row added by InsertRow, kept so CancelEdit can tell a never-saved row from an
        /// existing one.
        /// </summary>
        ICSVFile? insertedRow;
        /// <summary>
        /// Puts the edited copy into CsvData at the position of the original row, found with
        /// IndexOf, then calls UpdateRow with the original object to end the edit. Example: saving
        /// the third data row replaces CsvData[4], since data rows start at index 2.
        /// </summary>
        private async Task SaveRow(ICSVFile elem)
        {
            var index = CsvData.IndexOf(elem);
            CsvData[index] = subElemToEdit;

            subElemToEdit = null;
            await DataGrid.UpdateRow(elem);
        }

        /// <summary>
        /// Drops the edited copy; the original row in CsvData was never changed, so nothing else
        /// has to be undone for an existing row.
        /// </summary>
        private void CancelEdit(ICSVFile elem)
        {
            subElemToEdit = null;
            // A new row that is cancelled before its first save leaves CsvData again.
            if (elem == insertedRow)
            {
                CsvData.Remove(elem);
            }
            DataGrid.CancelEditRow(elem);
        }

        /// <summary>
        /// Asks for confirmation, then removes the row from CsvData in memory only; the backend
        /// table changes only when Save is used. Nothing else happens if the row is not in the
        /// list. A row still in edit mode is cancelled first so the pending copy is cleared before
        /// the grid reloads.
        /// </summary>
        private async Task DeleteRow(ICSVFile elem)
        {
            var result = await DialogService.Confirm("Are you sure?", "Delete Element",
                    new Radzen.ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });

            if (result == true)
            {
                if (CsvData.Remove(elem) == true)
                {
                    if (DataGrid.IsRowInEditMode(elem))
                    {
                        CancelEdit(elem);
                    }
                    await DataGrid.Reload();
                }
            }
        }
        /// <summary>
        /// Checks a typed value against the column type before writing it to the copy.
        /// ConvertFromString throws on text the type cannot read, and the catch then returns, so
        /// the copy keeps its last accepted value. The text is stored as typed, not converted.
        /// Example: in an int column '12' is stored and '12a' is dropped.
        /// </summary>
        private async Task ChangeSubElem(string value, string property, string columnName)
        {
            // With the invariant culture on the current thread, culture-sensitive converters read
            // '.' as the decimal point, the same format the decimal check in IsTableValid accepts.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Type headerType = HeaderTypes[columnName];
            try
            {
                System.ComponentModel.TypeDescriptor.GetConverter(headerType).ConvertFromString(value);
            }
            catch
            {
                return;
            }
            subElemToEdit.GetType().GetProperty(property).SetValue(subElemToEdit, value);
        }

        /// <summary>
        /// Creates an empty record of the table's record class through the first record's
        /// GetCSVInstance, appends it to CsvData, inserts it into the grid and opens it for
        /// editing, then moves to the last page where the new row appears.
        /// </summary>
        private async Task InsertRow()
        {
            Console.WriteLine("insert");
            subElemToEdit = CsvData.First().GetCSVInstance();
            // Remembered so CancelEdit can remove it again; EditRow then replaces subElemToEdit
            // with a clone of this row.
            insertedRow = subElemToEdit;

            CsvData.Add(subElemToEdit);
            await DataGrid.InsertRow(subElemToEdit);

            await EditRow(subElemToEdit);
            await DataGrid.LastPage();
        }

        /// <summary>
        /// Handler for the grid's RowCreate callback; appends the record the grid reports to
        /// CsvData.
        /// </summary>
        private void OnCreateRow(ICSVFile elem)
        {
            CsvData.Add(elem);
        }


        /// <summary>
        /// Maps a column count to the record class with that many properties and returns
        /// CsvHelper's reader for it. GetRecords reads lazily, so the caller must enumerate before
        /// the CsvReader is disposed. Counts outside 1 to 30 fall to the default branch, which
        /// reads ICSVFile. Example: a name line 'id,name,price' gives count 3 and
        /// GameDataDtoWithThreeParameters records.
        /// </summary>
        private IEnumerable<ICSVFile> GetCSVFileType(CsvReader csv, int count)
        {
            switch (count)
            {
                case 1:
                    return csv.GetRecords<GameDataDtoWithOneParameter>();
                case 2:
                    return csv.GetRecords<GameDataDtoWithTwoParameters>();
                case 3:
                    return csv.GetRecords<GameDataDtoWithThreeParameters>();
                case 4:
                    return csv.GetRecords<GameDataDtoWithFourParameters>();
                case 5:
                    return csv.GetRecords<GameDataDtoWithFiveParameters>();
                case 6:
                    return csv.GetRecords<GameDataDtoWithSixParameters>();
                case 7:
                    return csv.GetRecords<GameDataDtoWithSevenParameters>();
                case 8:
                    return csv.GetRecords<GameDataDtoWithEightParameters>();
                case 9:
                    return csv.GetRecords<GameDataDtoWithNineParameters>();
                case 10:
                    return csv.GetRecords<GameDataDtoWithTenParameters>();
                case 11:
                    return csv.GetRecords<GameDataDtoWithElevenParameters>();
                case 12:
                    return csv.GetRecords<GameDataDtoWithTwelveParameters>();
                case 13:
                    return csv.GetRecords<GameDataDtoWithThirteenParameters>();
                case 14:
                    return csv.GetRecords<GameDataDtoWithFourteenParameters>();
                case 15:
                    return csv.GetRecords<GameDataDtoWithFifteenParameters>();
                case 16:
                    return csv.GetRecords<GameDataDtoWithSixteenParameters>();
                case 17:
                    return csv.GetRecords<GameDataDtoWithSeventeenParameters>();
                case 18:
                    return csv.GetRecords<GameDataDtoWithEighteenParameters>();
                case 19:
                    return csv.GetRecords<GameDataDtoWithNineteenParameters>();
                case 20:
                    return csv.GetRecords<GameDataDtoWithTwentyParameters>();
                case 21:
                    return csv.GetRecords<GameDataDtoWithTwentyOneParameters>();
                case 22:
                    return csv.GetRecords<GameDataDtoWithTwentyTwoParameters>();
                case 23:
                    return csv.GetRecords<GameDataDtoWithTwentyThreeParameters>();
                case 24:
                    return csv.GetRecords<GameDataDtoWithTwentyFourParameters>();
                case 25:
                    return csv.GetRecords<GameDataDtoWithTwentyFiveParameters>();
                case 26:
                    return csv.GetRecords<GameDataDtoWithTwentySixParameters>();
                case 27:
                    return csv.GetRecords<GameDataDtoWithTwentySevenParameters>();
                case 28:
                    return csv.GetRecords<GameDataDtoWithTwentyEightParameters>();
                case 29:
                    return csv.GetRecords<GameDataDtoWithTwentyNineParameters>();
                case 30:
                    return csv.GetRecords<GameDataDtoWithThirtyParameters>();
                default:
                    return csv.GetRecords<ICSVFile>();
            }
        }

        /// <summary>
        /// Hold what DialogService.OpenAsync returned for the dialogs. OpenAsync completes only
        /// when its dialog closes, and Close shuts the topmost open dialog, passing its argument on
        /// as that dialog's result.
        /// </summary>
        object ManagingVersionsDialogClosable { get; set; }
        object AddingNewCsvDialogClosable { get; set; }
        /// <summary>
        /// Error line shown at the top of the table and import forms; ClearResultMsgs resets it.
        /// </summary>
        string CsvDialogNegativeResultMsg { get; set; }

        /// <summary>
        /// Opens the name-and-text form: a null model starts empty for a new table, while a model
        /// from Edit arrives prefilled. Submitting with both fields non-empty calls
        /// AddNewCsvKeyValue with the model; clicking the overlay closes it without saving.
        /// </summary>
        private async Task AddingNewCsvDialog(KeyValue<string, string>? model = null)
        {
            // A non-comma separator is prepended as a sep= line so IsTableValid and GetCsvByKey
            // read the text with the same separator. Example: with ';' the text 'id;name' becomes
            // 'sep=;' plus a newline plus 'id;name'.
            if (model != null && Delimeter != ",")
            {
                model.Value = "sep=" + Delimeter + "\n" + model.Value;
            }
            if (model == null)
            {
                model = new KeyValue<string, string>();
            }
            AddingNewCsvDialogClosable = await DialogService.OpenAsync("Enter your values here", ds => builder =>
            {
                builder.OpenElement(0, "div");
                builder.OpenComponent<RadzenTemplateForm<KeyValue<string, string>>>(1);
                // The ValueChanged handlers write into this same model, so Submit receives the
                // object with the typed values.
                builder.AddAttribute(2, "Data", model);
                builder.AddAttribute(3, "Submit", EventCallback.Factory.Create<KeyValue<string, string>>(this, AddNewCsvKeyValue));
                builder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.OpenComponent<RadzenLabel>(5);
                    form.AddAttribute(6, "Text", CsvDialogNegativeResultMsg);
                    form.AddAttribute(7, "style", "text-align:center;font-weight: bold; color:#db1212");
                    form.CloseComponent();
                    form.AddMarkupContent(8, "<b>Enter Table Name:</b>");
                    form.OpenComponent<RadzenTextBox>(9);
                    form.AddAttribute(10, "Name", "TableName");
                    form.AddAttribute(11, "Placeholder", "table name...");
                    form.AddAttribute(12, "Class", "w-100");
                    form.AddAttribute(13, "Value", model.Key);
                    form.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Key = value));
                    form.AddAttribute(15, "ValueExpression", (Expression<Func<string>>)(() => model.Key));
                    form.CloseComponent();
                    form.OpenComponent<RadzenLengthValidator>(16);
                    form.AddAttribute(17, "Min", 1);
                    form.AddAttribute(18, "Component", "TableName");
                    form.AddAttribute(19, "Text", "Table Name is required");
                    form.AddAttribute(20, "Popup", true);
                    form.AddAttribute(21, "Style", "position: absolute");
                    form.CloseComponent();
                    form.AddMarkupContent(22, "<b>Enter Table Value:</b>");
                    form.OpenComponent<RadzenTextArea>(23);
                    form.AddAttribute(24, "Name", "TableValue");
                    form.AddAttribute(25, "Placeholder", "table value...");
                    form.AddAttribute(26, "Class", "w-100");
                    form.AddAttribute(27, "Value", model.Value);
                    form.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Value = value));
                    form.AddAttribute(29, "ValueExpression", (Expression<Func<string>>)(() => model.Value));
                    form.CloseComponent();
                    form.OpenComponent<RadzenLengthValidator>(30);
                    form.AddAttribute(31, "Min", 1);
                    form.AddAttribute(32, "Component", "TableValue");
                    form.AddAttribute(33, "Text", "Table value is required");
                    form.AddAttribute(34, "Popup", true);
                    form.AddAttribute(35, "Style", "position: absolute");
                    form.CloseComponent();
                    form.OpenComponent<RadzenButton>(36);
                    form.AddAttribute(37, "Text", "Save");
                    form.AddAttribute(38, "ButtonType", ButtonType.Submit);
                    form.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            },
            new Radzen.DialogOptions()
            {
                CloseDialogOnOverlayClick = true
            });
        }

        /// <summary>
        /// Opens the import form prefilled with the table's spreadsheet id or the default, the
        /// route version, and a page name from the 'environment' setting: Stage gives
        /// EXPORT_STAGING, Production gives EXPORT_PROD, anything else an empty name the length
        /// validator refuses until one is typed. Submit runs UpdateVersionFromSpreadsheet.
        /// </summary>
        private async Task RewriteVersionFromGoogleSpreadsheet()
        {
            var model = new RewriteVersion { spreadsheetId = string.IsNullOrEmpty(gameData.CurrentSpreadsheetId) ? GameData.DEFAULT_SPREADSHEET : gameData.CurrentSpreadsheetId, version = version, pageName = Configuration.GetValue<string>("environment") switch { "Stage" => "EXPORT_STAGING", "Production" => "EXPORT_PROD", _ => "" } };
            // Local flag captured by the form closure; it stays false until the user asks to
            // target another version.
            bool isDifferentVerToUpdate = false;
            ManagingVersionsDialogClosable = await DialogService.OpenAsync("Update version from spreadsheet", ds => builder =>
            {
                builder.OpenElement(0, "div");
                builder.OpenComponent<RadzenTemplateForm<RewriteVersion>>(1);
                builder.AddAttribute(2, "Data", model);
                builder.AddAttribute(3, "Submit", EventCallback.Factory.Create<RewriteVersion>(this, UpdateVersionFromSpreadsheet));
                builder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.OpenComponent<RadzenLabel>(5);
                    form.AddAttribute(6, "Text", CsvDialogNegativeResultMsg);
                    form.AddAttribute(7, "style", "text-align:center;font-weight: bold; color:#db1212");
                    form.CloseComponent();
                    form.AddMarkupContent(8, "<b>Enter Spreadsheet Id:</b>");
                    form.OpenComponent<RadzenTextBox>(9);
                    form.AddAttribute(10, "Name", "SpreadsheetId");
                    form.AddAttribute(11, "Placeholder", "spreadsheet Id...");
                    form.AddAttribute(12, "Class", "w-100");
                    form.AddAttribute(13, "Value", model.spreadsheetId);
                    form.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.spreadsheetId = value));
                    form.AddAttribute(15, "ValueExpression", (Expression<Func<string>>)(() => model.spreadsheetId));
                    form.CloseComponent();
                    form.OpenComponent<RadzenLengthValidator>(16);
                    form.AddAttribute(17, "Min", 1);
                    form.AddAttribute(18, "Component", "SpreadsheetId");
                    form.AddAttribute(19, "Text", "Spreadsheet Id is required");
                    form.AddAttribute(20, "Popup", true);
                    form.AddAttribute(21, "Style", "position: absolute");
                    form.CloseComponent();
                    form.AddMarkupContent(22, "<b>Enter Page Name:</b>");
                    form.OpenComponent<RadzenTextArea>(23);
                    form.AddAttribute(24, "Name", "PageName");
                    form.AddAttribute(25, "Placeholder", "page name...");
                    form.AddAttribute(26, "Class", "w-100");
                    form.AddAttribute(27, "Value", model.pageName);
                    form.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.pageName = value));
                    form.AddAttribute(29, "ValueExpression", (Expression<Func<string>>)(() => model.pageName));
                    form.CloseComponent();
                    form.OpenComponent<RadzenLengthValidator>(30);
                    form.AddAttribute(31, "Min", 1);
                    form.AddAttribute(32, "Component", "PageName");
                    form.AddAttribute(33, "Text", "Page name is required");
                    form.AddAttribute(34, "Popup", true);
                    form.AddAttribute(35, "Style", "position: absolute");
                    form.CloseComponent();
                    // The version field appears only after 'Change different version' is clicked;
                    // until then model.version stays the route version.
                    if (isDifferentVerToUpdate)
                    {
                        form.AddMarkupContent(36, "<b>Enter Version To Rewrite:</b>");
                        form.OpenComponent<RadzenTextArea>(37);
                        form.AddAttribute(38, "Name", "Version");
                        form.AddAttribute(39, "Placeholder", "version...");
                        form.AddAttribute(40, "Class", "w-100");
                        form.AddAttribute(41, "Value", model.version);
                        form.AddAttribute(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.version = value));
                        form.AddAttribute(43, "ValueExpression", (Expression<Func<string>>)(() => model.version));
                        form.CloseComponent();
                        form.OpenComponent<RadzenLengthValidator>(44);
                        form.AddAttribute(45, "Min", 1);
                        form.AddAttribute(46, "Component", "Version");
                        form.AddAttribute(47, "Text", "Version is required");
                        form.AddAttribute(48, "Popup", true);
                        form.AddAttribute(49, "Style", "position: absolute");
                        form.CloseComponent();
                    }
                    else
                    {
                        form.OpenComponent<RadzenButton>(50);
                        form.AddAttribute(51, "Text", "Change different version");
                        form.AddAttribute(52, "ButtonType", ButtonType.Button);
                        // ds.Refresh re-renders the open dialog so the changed flag shows the
                        // version field.
                        form.AddAttribute(53, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => { isDifferentVerToUpdate = true; ds.Refresh(); }));
                        form.CloseComponent();
                    }
                    form.OpenComponent<RadzenButton>(54);
                    form.AddAttribute(55, "Text", "Save");
                    form.AddAttribute(56, "ButtonType", ButtonType.Submit);
                    form.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            },
            new Radzen.DialogOptions()
            {
                CloseDialogOnOverlayClick = true
            });
        }

        /// <summary>
        /// Opens the clone form. The text box writes into newVersion through its oninput handler
        /// rather than a bound value, and Submit calls AddNewGameDataVersion, which reads
        /// newVersion.
        /// </summary>
        private async Task AddingNewVersionDialog()
        {
            ManagingVersionsDialogClosable = await DialogService.OpenAsync("Enter new version", ds => builder =>
            {
                builder.OpenElement(0, "div");
                builder.OpenComponent<RadzenTemplateForm<string>>(1);
                builder.AddAttribute(2, "Data", version);
                builder.AddAttribute(3, "Submit", EventCallback.Factory.Create<string>(this, AddNewGameDataVersion));
                builder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.OpenComponent<RadzenTextBox>(5);
                    form.AddAttribute(6, "Name", "Version");
                    form.AddAttribute(7, "Placeholder", "version...");
                    form.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
                    form.AddAttribute(9, "Class", "w-100");
                    form.CloseComponent();
                    form.OpenComponent<RadzenLengthValidator>(10);
                    form.AddAttribute(11, "Min", 1);
                    form.AddAttribute(12, "Component", "Version");
                    form.AddAttribute(13, "Text", "Version is required");
                    form.AddAttribute(14, "Popup", true);
                    form.AddAttribute(15, "Style", "position: absolute");
                    form.CloseComponent();
                    form.OpenComponent<RadzenButton>(16);
                    form.AddAttribute(17, "Text", "Save");
                    form.AddAttribute(18, "ButtonType", ButtonType.Submit);
                    form.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            },
            new Radzen.DialogOptions()
            {
                CloseDialogOnOverlayClick = true
            });
        }
        /// <summary>
        /// Keeps newVersion in step with each keystroke, so the last typed text is used on submit.
        /// </summary>
        void OnChange(ChangeEventArgs args)
        {
            newVersion = args.Value.ToString();
        }

        /// <summary>
        /// Serialises CsvData once when the dialog opens; the copy button and the listing both use
        /// that snapshot, so later edits show only after reopening. Copying calls
        /// navigator.clipboard.writeText in the browser through JS interop.
        /// </summary>
        async Task GetCsvDocAsStringDialog()
        {
            string csvDoc = CsvData.First().ConvertToCsv(CsvData, Delimeter).ToString();
            await DialogService.OpenAsync("string form of " + CurrentCsvKey, ds => builder =>
            {
                builder.OpenElement(0, "div");
                builder.OpenComponent<RadzenButton>(1);
                builder.AddAttribute(2, "class", "ms-auto");
                builder.AddAttribute(3, "ButtonStyle", ButtonStyle.Info);
                builder.AddAttribute(4, "Text", "Copy csv to clipboard");
                builder.AddAttribute(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", csvDoc)));
                builder.CloseComponent();
                // Each line is added as text content, which Blazor escapes, after a <br> so the
                // line breaks of the CSV stay visible.
                foreach (var str in csvDoc.Split("\n"))
                {
                    builder.AddMarkupContent(6, "<br>");
                    builder.AddContent(7, str);
                }
                builder.CloseElement();
            },
            new Radzen.DialogOptions()
            {
                CloseDialogOnOverlayClick = true
            });
       }

        /// <summary>
        /// Submit handler of the table form. The confirm text says rewrite or add depending on
        /// whether the name is already in DataCsvKeys. On yes, IsTableValid checks and normalises
        /// the text; an error goes to CsvDialogNegativeResultMsg and the form stays open. Otherwise
        /// the text is posted, the names reloaded, and the table selected and loaded.
        /// </summary>
        private async Task AddNewCsvKeyValue(KeyValue<string,string> keyValue)
        {
            await ClearResultMsgs();

            string msg;
            if(DataCsvKeys.Contains(keyValue.Key))
            {
                msg = "Do you wanna rewrite " + keyValue.Key;
            }
            else
            {
                msg = "Do you wanna add new table " + keyValue.Key;
            }

            var result = await DialogService.Confirm(msg, "Adding csv", new Radzen.ConfirmOptions()
                { OkButtonText = "Yes", CancelButtonText = "No" });
            if (result == true)
            {
                var checkModifiedCsv = IsTableValid(keyValue);
                if (checkModifiedCsv.IsError)
                {
                    CsvDialogNegativeResultMsg = checkModifiedCsv.Message;
                    return;
                }
                // Continues with the normalised text: trailing carriage returns removed, blank
                // lines dropped and any non-comma sep= line restored.
                keyValue = checkModifiedCsv.Data;

                isDataLoading = true;
                await LoadIntoDB(new KeyValuePair<string, string>(keyValue.Key, keyValue.Value));
                await GetKeys();
                CurrentCsvKey = keyValue.Key;
                await GetCsvByKey(CurrentCsvKey);
                isDataLoading = false;
                // Close acts on the topmost dialog; the confirm box has already closed, so that is
                // the table form.
                DialogService.Close(AddingNewCsvDialogClosable);
            }
        }

        /// <summary>
        /// Checks CSV text against the layout this page uses and returns it normalised. The text
        /// may start with 'sep=X' to set the separator; then come a name line, a type line and data
        /// lines. After blank lines are dropped, a name and a type line must remain, names may use
        /// only letters, digits, '_' and the separator, the name and type counts must match, each
        /// type must parse case-insensitively as GameDataTypes, and each data line needs exactly
        /// that many fields.
        /// </summary>
        private OperationResult<KeyValue<string, string>> IsTableValid(KeyValue<string, string> keyValue)
        {
            OperationResult<KeyValue<string, string>> succes = new OperationResult<KeyValue<string, string>>();
            string delimeter = ",";
            var rows = keyValue.Value.Split("\n").ToList();
            if(rows.Any() && rows.First().StartsWith("sep="))
            {
                // TrimEnd('\r') handles CRLF text, where the separator would otherwise come out as
                // 'X' followed by a carriage return.
                delimeter = rows.First().Substring(4).TrimEnd('\r');
                rows = rows.Skip(1).ToList();
            }
            // Replacing the separator with spaces makes a line such as ',,,' count as blank, so it
            // is removed wherever it sits.
            rows = rows.Where(x => !string.IsNullOrWhiteSpace(x.Replace(delimeter, " "))).ToList();
            if (rows == null || !rows.Any())
            {
                succes.Message = "Value is empty string";
                succes.IsError = true;
                return succes;
            }
            if(rows.Count < 2)
            {
                succes.Message = "The data types for columns hasn't been set";
                succes.IsError = true;
                return succes;
            }
            // Trailing carriage returns are trimmed after the blank-line filter, so CRLF input is
            // checked and rejoined without them.
            rows = rows.Select(x => x.TrimEnd('\r')).ToList();
            // The separator goes inside the regex character class, so with ',' the pattern is
            // ^[A-Za-z0-9_,]*$: 'id,item_name' passes and 'id,item name' fails on the space.
            if(!Regex.IsMatch(rows.First(), $"^[A-Za-z0-9_{delimeter}]*$"))
            {
                succes.Message = "Headers contain bad characters";
                succes.IsError = true;
                return succes;
            }
            if (rows[0].Split(delimeter).Length != rows[1].Split(delimeter).Length)
            {
                succes.Message = "Different amount of columns and data types for them";
                succes.IsError = true;
                return succes;
            }
            // Rows are read into record classes of at most 30 columns, so wider tables could not be
            // loaded.
            if (rows[0].Split(delimeter).Length > 30)
            {
                succes.Message = "Tables can have at most 30 columns";
                succes.IsError = true;
                return succes;
            }
            List<GameDataTypes> dataTypes = new List<GameDataTypes>();
            // The second line gives one type name per column; case is ignored, so 'Int,decimal'
            // parses to Int and Decimal.
            var dataTypesResult = rows.ElementAt(1).Split(delimeter);
            for (int i = 0; i < dataTypesResult.Length; i++)
            {
                GameDataTypes dataType;
                var elem = dataTypesResult[i];
                    if(!Enum.TryParse<GameDataTypes>(elem, true, out dataType))
                    {
                        succes.Message = $"Cannot convert {elem} to any type";
                        succes.IsError = true;
                        return succes;
                    }
                    dataTypes.Add(dataType);
            }

            // Each data field is checked against its column type; empty or whitespace fields skip
            // the check, and types without a case in the switch below accept any text.
            foreach (var row in rows.Skip(2))
            {
                var columns = row.Split(delimeter);
                if(columns.Length != dataTypes.Count)
                {
                    succes.Message = "Amount of columns differs from headers in line: " + row;
                    succes.IsError = true;
                    return succes;
                }
                for (int i =0; i < columns.Length; i++)
                {
                    if (!String.IsNullOrWhiteSpace(columns[i]))
                    {
                        bool isParsed = true;
                        var type = dataTypes[i];
                        switch (type)
                        {
                            case GameDataTypes.Int:
                                // Int and DateTime parse with the current culture; only Decimal is
                                // parsed with the invariant culture.
                                isParsed = int.TryParse(columns[i], out int resInt);
                                break;
                            case GameDataTypes.Decimal:
                                // Decimals accept digits, '.' and a leading sign, so "-1.5"
                                // passes.
                                isParsed = decimal.TryParse(columns[i], NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal resDecimal);
                                break;
                            case GameDataTypes.DateTime:
                                isParsed = DateTime.TryParse(columns[i], out DateTime resTime);
                                break;
                            case GameDataTypes.Bool:
                                // bool.TryParse accepts 'true' and 'false' in any letter case;
                                // spellings such as '1' or 'yes' fail.
                                isParsed = bool.TryParse(columns[i].ToLower(), out bool resBool);
                                break;
                        }
                        if(!isParsed)
                        {
                            succes.Message = $"Cannot parse {columns[i]} to type {dataTypes[i].ToString()}";
                            succes.IsError = true;
                            return succes;
                        }
                    }
                }
            }

            // Rejoins the kept lines with '\n'; at least two lines remain here, so Aggregate has
            // input. Example: 'id,name\r\nint,string\r\n\r\n1,Sword\r\n' comes back as
            // 'id,name\nint,string\n1,Sword'.
            keyValue.Value = rows.Aggregate((x, y) => x + '\n' + y);

            // The separator line is written back only when the separator is not a comma.
            if(delimeter != ",")
            {
                keyValue.Value = "sep=" + delimeter + '\n' + keyValue.Value;
            }
            succes.Data = keyValue;
            return succes;
        }

        /// <summary>
        /// Posts one table to setcsv for the route version as the JSON of the key/value pair, which
        /// Newtonsoft writes as an object with Key and Value. The body is read as
        /// GameDataSaveResult before the status check, so a failing reply's NegativeMessage goes
        /// into the thrown exception and from there into the banner. On success both server
        /// messages are copied to the banner.
        /// </summary>
        private async Task LoadIntoDB(KeyValuePair<string, string> pair)
        {
            try
            {
                isDataLoading = true;
                await ClearResultMsgs();
                var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    // Trailing newlines are dropped before posting, so 'a\nb\n' is sent as 'a\nb'.
                    pair = new KeyValuePair<string, string>(pair.Key, pair.Value.TrimEnd('\n'));
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var content = new StringContent(JsonConvert.SerializeObject(pair), Encoding.UTF8);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await cli.PostAsync(serverUrl + "/gamedata/setcsv?version=" + version, content);
                    var saveResult = JsonConvert.DeserializeObject<GameDataSaveResult>(await response.Content.ReadAsStringAsync());
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception(" " + saveResult.NegativeMessage);
                    }
                    logger.LogWarning("[WARNING] /gamedata/{ver}. {msg}", version, saveResult.NegativeMessage);
                    Messages.PositiveMessage = saveResult.PositiveMessage;
                    Messages.NegativeMessage = saveResult.NegativeMessage;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /gamedata/{ver}. Error while trying to set csv by key {key} - {msg}", version, CurrentCsvKey, ex.Message);
                Messages.NegativeMessage = "Error while trying to set csv by key " + CurrentCsvKey + " - " + ex.Message;
            }
            finally
            {
                isDataLoading = false;
            }
        }

        /// <summary>
        /// Form model of the import dialog; UpdateVersionFromSpreadsheet reads all three fields.
        /// </summary>
        class RewriteVersion
        {
            public string pageName { get; set; }
            public string spreadsheetId { get; set; }
            public string version { get; set; }
        }

        /// <summary>
        /// This imports every table from a spreadsheet page into model.version. Each table is checked
        /// first. If the version already exists, a per-table diff is shown, then the user confirms
        /// before anything is written.
        /// </summary>
        private async Task UpdateVersionFromSpreadsheet(RewriteVersion model)
        {
            // Each failure path writes CsvDialogNegativeResultMsg and returns; nothing is posted
            // to CreateOrUpdateVersionTables before the final confirm is answered yes.
            try
            {
                await ClearResultMsgs();
                var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The backend returns the page's tables as a JSON map of table name to CSV
                    // text.
                    var result = await cli.GetAsync($"{serverUrl}/gamedata/GetAllVersionSpreadsheets?pageName={model.pageName}&spreadsheetId={model.spreadsheetId}");
                    var resultContent = await result.Content.ReadAsStringAsync();
                    if (result.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        CsvDialogNegativeResultMsg = "Failed to access the backend: " + resultContent;
                        return;
                    }

                    var tables = JsonConvert.DeserializeObject<Dictionary<string, string>>(resultContent);

                    if (tables == null || tables.Count == 0)
                    {
                        CsvDialogNegativeResultMsg = "Failed to fetch version data from google docs or no tables provided";
                        return;
                    }

                    Dictionary<string,string> tablesToChange = new Dictionary<string, string>();

                    // Every table must pass IsTableValid; the first failure ends the import and
                    // names that table. The normalised texts are collected for upload.
                    foreach (var item in tables)
                    {
                        var check = IsTableValid(new KeyValue<string, string>(item.Key, item.Value));
                        if (check.IsError)
                        {
                            CsvDialogNegativeResultMsg = $"{item.Key} failed: {check.Message}";
                            return;
                        }
                        tablesToChange[check.Data.Key] = check.Data.Value;
                    }

                    // A version listed in currentSpreadsheets counts as existing: the same tables
                    // are posted to GetComparisonListOnVersionTables for a per-table state before
                    // anything is written. Other versions go straight to the final confirm.
                    if (currentSpreadsheets.TryGetValue(model.version, out var spreadsheetId) )
                    {
                        using (var cli2 = new HttpClient())
                        {
                            cli2.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            var dto = new CreateOrUpdateVersionTablesDto { Version = model.version, Source = model.spreadsheetId, Tables = tablesToChange };
                            var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8);
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            var result2 = await cli2.PostAsync(serverUrl + "/gamedata/GetComparisonListOnVersionTables", content);
                            var result2Content = await result2.Content.ReadAsStringAsync();
                            if (result2.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                CsvDialogNegativeResultMsg = "Error: " + result2Content;
                                return;
                            }
                            if (result2.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                CsvDialogNegativeResultMsg = "Failed to access the backend: " + result2Content;
                                return;
                            }
                            var comparisons = JsonConvert.DeserializeObject<List<CompGameDataTables>>(result2Content);

                            // OpenAsync is awaited, so the final confirm appears only after this
                            // warning dialog is closed.
                            await DialogService.OpenAsync("Beware!", ds => builder =>
                            {
                                builder.OpenElement(0, "div");
                                builder.AddMarkupContent(1, "<div><span style=\"color:red\">This version already exists, proceeding will rewrite existing data</span></div>");
                                // Extra warning when the version's recorded source id differs from
                                // the id typed in the form.
                                if (spreadsheetId != model.spreadsheetId)
                                {
                                    builder.OpenElement(2, "div");
                                    builder.OpenElement(3, "span");
                                    builder.AddAttribute(4, "style", "color:red;font-size:larger;font-weight:bold");
                                    builder.AddContent(5, "This version has different spreadsheet base, proceeding will rewrite this spreadsheet base - ");
                                    builder.AddContent(6, spreadsheetId ?? "");
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                                builder.OpenElement(7, "div");
                                builder.AddMarkupContent(8, "<div><span>Tables update statuses:</span></div>");
                                foreach (var data in comparisons)
                                {
                                    // Colour per state; a state outside the four listed gets no
                                    // colour and is shown as plain text.
                                    var color = data.State switch
                                    {
                                        EnumCrudState.Create => "green",
                                        EnumCrudState.Update => "orange",
                                        EnumCrudState.Delete => "red",
                                        EnumCrudState.NoModification => "gray",
                                        _ => null
                                    };
                                    builder.OpenElement(9, "div");
                                    // Only tables in Update state get a Compare button, which
                                    // opens a line diff of their old and new text.
                                    if (data.State == EnumCrudState.Update)
                                    {
                                        builder.OpenComponent<RadzenButton>(10);
                                        builder.AddAttribute(11, "Text", "Compare");
                                        builder.AddAttribute(12, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompareTables(data)));
                                        builder.CloseComponent();
                                        builder.AddContent(13, " ");
                                    }
                                    builder.AddContent(14, data.Key);
                                    builder.AddContent(15, " - ");
                                    if (color != null)
                                    {
                                        builder.OpenElement(16, "span");
                                        builder.AddAttribute(17, "style", "color: " + color);
                                        builder.AddContent(18, data.State.ToString());
                                        builder.CloseElement();
                                    }
                                    else
                                    {
                                        builder.AddContent(19, data.State.ToString());
                                    }
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                builder.CloseElement();
                            },
                            new Radzen.DialogOptions()
                            {
                                CloseDialogOnOverlayClick = true,
                                CloseDialogOnEsc = true
                            });
                        }
                    }


                    var result1 = await DialogService.Confirm("Are you sure?", "(Re)write the version",
                        new Radzen.ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });
                    // On yes, the tables go to CreateOrUpdateVersionTables, whose reply maps each
                    // table to the state applied to it.
                    if (result1 == true)
                    {
                        using (var cli1 = new HttpClient())
                        {
                            cli1.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            var dto = new CreateOrUpdateVersionTablesDto { Version = model.version, Source = model.spreadsheetId, Tables = tablesToChange };
                            var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8);
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            var result2 = await cli1.PostAsync(serverUrl + "/gamedata/CreateOrUpdateVersionTables", content);
                            var result2Content = await result2.Content.ReadAsStringAsync();
                            if (result2.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                CsvDialogNegativeResultMsg = "Error: " + result2Content;
                                return;
                            }
                            if (result2.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                CsvDialogNegativeResultMsg = "Failed to access the backend: " + result2Content;
                                return;
                            }
                            var updatedTables = JsonConvert.DeserializeObject<Dictionary<string, EnumCrudState>>(result2Content);
                            // The banner message is set first; the summary dialog then lists each
                            // table coloured as in the warning dialog.
                            Messages.PositiveMessage = $"Version {model.version} updated";
                            await DialogService.OpenAsync("Version tables updated", ds => builder =>
                            {
                                builder.OpenElement(0, "div");
                                builder.AddMarkupContent(1, "\n                        Updated tables:\n");
                                foreach (var data in updatedTables)
                                {
                                    var color = data.Value switch
                                    {
                                        EnumCrudState.Create => "green",
                                        EnumCrudState.Update => "orange",
                                        EnumCrudState.Delete => "red",
                                        EnumCrudState.NoModification => "gray",
                                        _ => null
                                    };
                                    builder.OpenElement(2, "div");
                                    builder.AddContent(3, data.Key);
                                    builder.AddContent(4, " - ");
                                    if (color != null)
                                    {
                                        builder.OpenElement(5, "span");
                                        builder.AddAttribute(6, "style", "color: " + color);
                                        builder.AddContent(7, data.Value.ToString());
                                        builder.CloseElement();
                                    }
                                    else
                                    {
                                        builder.AddContent(8, data.Value.ToString());
                                    }
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                            },
                            new Radzen.DialogOptions()
                            {
                                CloseDialogOnOverlayClick = true
                            });
                        }
                        // When the imported version is the one on screen, its names and first
                        // table are reloaded; FirstOrDefault gives null when the version now has
                        // no tables.
                        if(version == model.version)
                        {
                            await GetKeys();
                            CurrentCsvKey = DataCsvKeys.FirstOrDefault();
                            await GetCsvByKey(CurrentCsvKey);
                        }
                        // The version list is refreshed for every confirmed import, including one
                        // into a version other than the route version.
                        UpdaterService.UpdateVersions();
                        this.StateHasChanged();
                    }
                }

            }
            catch (Exception ex)
            {
                CsvDialogNegativeResultMsg = "Error thrown: " + ex.Message;
            }
        }

        /// <summary>
        /// Shows an inline line diff of a table's old and new CSV text in a grid.
        /// InlineDiffBuilder.Diff is called with whitespace ignored and case kept, giving DiffPiece
        /// lines typed unchanged, deleted, inserted and so on. The columns are old position, '-'
        /// marker, Old text, new position, '+' marker and New text, coloured by CellRender.
        /// </summary>
        private async Task CompareTables(CompGameDataTables data)
        {
            var diff = InlineDiffBuilder.Diff(data.Old, data.New, true, false);
            await DialogService.OpenAsync(data.Key + " comparison", ds => builder =>
            {
                builder.OpenElement(0, "div");
                builder.OpenComponent<RadzenDataGrid<DiffPiece>>(1);
                // The grid keys its rows by item and DiffPiece compares by value, so each line is
                // copied into a row that only equals itself: equal deleted lines stay distinct.
                builder.AddAttribute(2, "Data", diff.Lines.Select(l => new DiffRow { Type = l.Type, Position = l.Position, Text = l.Text }).ToList());
                builder.AddAttribute(3, "PageSize", 1000);
                builder.AddAttribute(4, "GridLines", DataGridGridLines.Vertical);
                builder.AddAttribute(5, "Density", Density.Compact);
                builder.AddAttribute(6, "CellRender", new Action<DataGridCellRenderEventArgs<DiffPiece>>(CellRender));
                builder.AddAttribute(7, "AllowColumnResize", true);
                builder.AddAttribute(8, "AllowFiltering", true);
                builder.AddAttribute(9, "AllowPaging", true);
                builder.AddAttribute(10, "AllowSorting", true);
                builder.AddAttribute(11, "class", "mb-3");
                builder.AddAttribute(12, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<RadzenDataGridColumn<DiffPiece>>(13);
                    columns.AddAttribute(14, "Filterable", false);
                    columns.AddAttribute(15, "Sortable", false);
                    columns.AddAttribute(16, "Width", "50px");
                    columns.AddAttribute(17, "Resizable", false);
                    columns.AddAttribute(18, "OrderIndex", 1);
                    columns.AddAttribute(19, "Template", (RenderFragment<DiffPiece>)(line => cell =>
                    {
                        // The old-side position is left empty for inserted lines, which exist only
                        // in the new text.
                        if (line.Type != ChangeType.Inserted)
                        {
                            cell.OpenElement(20, "b");
                            cell.AddAttribute(21, "style", "color:darkslateblue");
                            cell.AddContent(22, line.Position);
                            cell.CloseElement();
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DiffPiece>>(23);
                    columns.AddAttribute(24, "Filterable", false);
                    columns.AddAttribute(25, "Sortable", false);
                    columns.AddAttribute(26, "Width", "30px");
                    columns.AddAttribute(27, "Resizable", false);
                    columns.AddAttribute(28, "OrderIndex", 2);
                    columns.AddAttribute(29, "Template", (RenderFragment<DiffPiece>)(line => cell =>
                    {
                        if (line.Type == ChangeType.Deleted)
                        {
                            cell.AddMarkupContent(30, "<b style=\"color:white\">-</b>");
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DiffPiece>>(31);
                    columns.AddAttribute(32, "Title", "Old");
                    columns.AddAttribute(33, "Template", (RenderFragment<DiffPiece>)(line => cell =>
                    {
                        // The Old column shows deleted and unchanged lines and stays blank for
                        // inserted ones.
                        switch (line.Type)
                        {
                            case ChangeType.Deleted:
                                cell.OpenElement(34, "div");
                                cell.AddContent(35, line.Text);
                                cell.CloseElement();
                                break;
                            case ChangeType.Inserted:
                                break;
                            default:
                                cell.OpenElement(36, "span");
                                cell.AddContent(37, line.Text);
                                cell.CloseElement();
                                break;
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DiffPiece>>(38);
                    columns.AddAttribute(39, "Filterable", false);
                    columns.AddAttribute(40, "Sortable", false);
                    columns.AddAttribute(41, "Width", "50px");
                    columns.AddAttribute(42, "Resizable", false);
                    columns.AddAttribute(43, "OrderIndex", 3);
                    columns.AddAttribute(44, "Template", (RenderFragment<DiffPiece>)(line => cell =>
                    {
                        // The new-side position is left empty for deleted lines, which exist only
                        // in the old text.
                        if (line.Type != ChangeType.Deleted)
                        {
                            cell.OpenElement(45, "b");
                            cell.AddAttribute(46, "style", "color:darkslateblue");
                            cell.AddContent(47, line.Position);
                            cell.CloseElement();
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DiffPiece>>(48);
                    columns.AddAttribute(49, "Filterable", false);
                    columns.AddAttribute(50, "Sortable", false);
                    columns.AddAttribute(51, "Width", "30px");
                    columns.AddAttribute(52, "Resizable", false);
                    columns.AddAttribute(53, "OrderIndex", 4);
                    columns.AddAttribute(54, "Template", (RenderFragment<DiffPiece>)(line => cell =>
                    {
                        if (line.Type == ChangeType.Inserted)
                        {
                            cell.AddMarkupContent(55, "<b style=\"color:white\">+</b>");
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DiffPiece>>(56);
                    columns.AddAttribute(57, "Title", "New");
                    columns.AddAttribute(58, "Template", (RenderFragment<DiffPiece>)(line => cell =>
                    {
                        // The New column shows inserted and unchanged lines and stays blank for
                        // deleted ones.
                        switch (line.Type)
                        {
                            case ChangeType.Inserted:
                                cell.OpenElement(59, "div");
                                cell.AddContent(60, line.Text);
                                cell.CloseElement();
                                break;
                            case ChangeType.Deleted:
                                break;
                            default:
                                cell.OpenElement(61, "span");
                                cell.AddContent(62, line.Text);
                                cell.CloseElement();
                                break;
                        }
                    }));
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            },
            new Radzen.DialogOptions()
            {
                CloseDialogOnOverlayClick = true,
                CloseDialogOnEsc = true,
                Width = "70vw",
                Left = "5vw"
            });
        }
        /// <summary>
        /// Equals and GetHashCode are both overridden on reference identity, so hashing agrees with
        /// the equality the grid sees.
        /// </summary>
        private class DiffRow : DiffPiece
        {
            public override bool Equals(object obj) => ReferenceEquals(this, obj);
            public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        /// <summary>
        /// Colours cells by line type. The two text columns are found by Title and the four narrow
        /// columns by OrderIndex, which only they set. Old side: deleted red, inserted grey; new
        /// side: inserted green, deleted grey; other lines use the theme background. The narrow
        /// columns also drop their right border.
        /// </summary>
        void CellRender(DataGridCellRenderEventArgs<DiffPlex.DiffBuilder.Model.DiffPiece> args)
        {
            if(args.Column.Title == "Old")
            {
                args.Attributes["style"] = "background-color: " + args.Data.Type switch
                {
                    ChangeType.Deleted => "red",
                    ChangeType.Inserted => "lightgray",
                    _ => "var(--rz-base-background-color)"
                };
            }else if(args.Column.Title == "New")
            {
                args.Attributes["style"] = "background-color: " + args.Data.Type switch
                {
                    ChangeType.Deleted => "lightgray",
                    ChangeType.Inserted => "green",
                    _ => "var(--rz-base-background-color)"
                };
            }else if(args.Column.OrderIndex == 1 || args.Column.OrderIndex == 2)
            {
                args.Attributes["style"] = "background-color: " + args.Data.Type switch
                {
                    ChangeType.Deleted => "red",
                    ChangeType.Inserted => "lightgray",
                    _ => "var(--rz-base-background-color)"
                } + "; border-right-width: 0" ;

            }else if(args.Column.OrderIndex == 3 || args.Column.OrderIndex == 4)
            {
                args.Attributes["style"] = "background-color: " + args.Data.Type switch
                {
                    ChangeType.Deleted => "lightgray",
                    ChangeType.Inserted => "green",
                    _ => "var(--rz-base-background-color)"
                } + "; border-right-width: 0";
            }

        }
        /// <summary>
        /// Asks the backend through addnewgamedataversion to copy the route version into
        /// newVersion. An empty newVersion returns with the form still open. After yes, the form is
        /// closed before the request; a non-OK reply sets the banner, and the version list is
        /// refreshed either way. The page stays on the current version.
        /// </summary>
        private async Task AddNewGameDataVersion()
        {
            if (string.IsNullOrEmpty(newVersion)) return;

            var result = await DialogService.Confirm("Are you sure?", "Save the data",
                            new Radzen.ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });

            if (result == true)
            {
                try
                {
                    isDataLoading = true;
                    DialogService.Close(ManagingVersionsDialogClosable);
                    await ClearResultMsgs();
                    var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                    var token = await TokenService.ReadIdToken();
                    using (var cli = new HttpClient())
                    {
                        cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        var result1 = await cli.GetAsync($"{serverUrl}/gamedata/addnewgamedataversion?from={version}&to={newVersion}");
                        var resultContent = await result1.Content.ReadAsStringAsync();
                        if (result1.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            Messages.NegativeMessage = $"Error while trying to add version {newVersion}";
                            logger.LogWarning("[WARNING] /gamedata/{ver}. {msg}", version, Messages.NegativeMessage);
                        }
                        UpdaterService.UpdateVersions();
                        isDataLoading = false;
                    }
                    isDataLoading = false;
                }
                catch (Exception ex)
                {
                    logger.LogError("[ERROR] /gamedata/{ver}. {msg}", version, ex.Message);
                    Messages.NegativeMessage = ex.Message;
                    isDataLoading = false;
                }
            }
        }

        /// <summary>
        /// Loads the recorded source spreadsheet of each version, keeps entries not marked
        /// IsLocalization and keys them by Version. ToDictionary throws on a repeated Version; the
        /// catch then sets the banner and the previous map stays in place.
        /// </summary>
        private async Task GetCurrentSpreadsheets()
        {
            try
            {
                await ClearResultMsgs();
                var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var result = await cli.GetAsync(serverUrl + "/gamedata/getcurrentspreadsheets");
                    var resultContent = await result.Content.ReadAsStringAsync();
                    if (result.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        Messages.NegativeMessage = $"Error while trying to get current spreadsheets";
                        logger.LogWarning("[WARNING] /gamedata/{ver}. {msg}", version, Messages.NegativeMessage);
                        return;
                    }
                    currentSpreadsheets = JsonConvert.DeserializeObject<List<CurrentSpreadsheetsDto>>(resultContent).Where(x => !x.IsLocalization).ToDictionary(x => x.Version, x => x.SpreadsheetId);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /gamedata/{ver}. {msg}", version, ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
        }

        /// <summary>
        /// Deletes the selected table on the backend after confirmation. The names are reloaded
        /// even when the delete reply is not OK, so the dropdown follows what the backend returns.
        /// </summary>
        private async Task Delete()
        {
            var result = await DialogService.Confirm("Are you sure?", "Delete the table",
                new Radzen.ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });

            if (result == true)
            {
                try
                {
                    isDataLoading = true;
                    await ClearResultMsgs();
                    var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                    var token = await TokenService.ReadIdToken();
                    using (var cli = new HttpClient())
                    {
                        cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        var result1 = await cli.GetAsync($"{serverUrl}/gamedata/deletecsv?version={version}&key={CurrentCsvKey}");
                        var resultContent = await result1.Content.ReadAsStringAsync();
                        if (result1.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            logger.LogWarning("[WARNING] /gamedata/{ver}. Error while trying to delete {key}", version, CurrentCsvKey);
                            Messages.NegativeMessage = "Error while trying to delete " + CurrentCsvKey;
                        }
                        isDataLoading = false;
                    }
                    await GetKeys();
                    // This loads the first remaining table. With no table left, the page goes back
                    // to its placeholder record.
                    if (DataCsvKeys.Count > 0)
                    {
                        await GetCsvByKey(DataCsvKeys.First());
                    }
                    else
                    {
                        CurrentCsvKey = "";
                        HeaderTypes = new Dictionary<string, Type> { { "", typeof(string) } };
                        CsvData = new List<ICSVFile> { new GameDataDtoWithOneParameter() };
                    }
                    isDataLoading = false;
                }
                catch (Exception ex)
                {
                    logger.LogError("[ERROR] /gamedata/{ver}. {msg}", version, ex.Message);
                    Messages.NegativeMessage = ex.Message;
                    isDataLoading = false;
                }
            }
        }

        /// <summary>
        /// Writes the in-memory table, with its row edits, inserts and deletions, back under
        /// CurrentCsvKey. This path does not run IsTableValid; cell values were checked one at a
        /// time in ChangeSubElem.
        /// </summary>
        private async Task Save()
        {
            var result = await DialogService.Confirm("Are you sure?", "Save the data",
                            new Radzen.ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });
            if (result != true)
            {
                return;
            }
            // Carriage returns are stripped so the stored text uses '\n' line ends only, as
            // IsTableValid output does.
            var csvDoc = CsvData.First().ConvertToCsv(CsvData, Delimeter).ToString().Replace("\r", "");
            isDataLoading = true; 
            if (Delimeter != ",")
            {
                csvDoc = "sep=" + Delimeter + "\n" + csvDoc;
            }
            await LoadIntoDB(new KeyValuePair<string, string>(CurrentCsvKey, csvDoc));
            isDataLoading = false;
        }

        /// <summary>
        /// Deletes the whole route version after confirmation, refreshes the version list and then
        /// leaves the page.
        /// </summary>
        private async Task DeleteVersion()
        {
            var result = await DialogService.Confirm("Are you sure?", "Delete current version " + version,
                new Radzen.ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "No" });

            if (result == true)
            {
                try
                {
                    isDataLoading = true;
                    await ClearResultMsgs();
                    var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                    var token = await TokenService.ReadIdToken();
                    using (var cli = new HttpClient())
                    {
                        cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        var result1 = await cli.GetAsync(serverUrl + "/gamedata/deleteversion?version=" + version);
                        var resultContent = await result1.Content.ReadAsStringAsync();
                        if (result1.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            logger.LogWarning("[WARNING] /gamedata/{ver}. Error while trying to delete version {key}", version, version);
                            Messages.NegativeMessage = "Error while trying to delete version " + version;
                            isDataLoading = false;
                            return;
                        }
                        this.StateHasChanged();
                        isDataLoading = false;
                    }
                    UpdaterService.UpdateVersions();
                    // The page leaves the version only once it is deleted. A failed delete returns
                    // above and keeps its message on this page.
                    NavigationManager.NavigateTo($"/", false);
                    isDataLoading = false;
                }
                catch (Exception ex)
                {
                    logger.LogError("[ERROR] /gamedata/{ver}. {msg}", version, ex.Message);
                    Messages.NegativeMessage = ex.Message;
                    isDataLoading = false;
                }
            }
        }

        /// <summary>
        /// Fetches the table names of the route version into DataCsvKeys. A non-OK reply is thrown
        /// and caught here, so callers see no exception and DataCsvKeys keeps its previous list. On
        /// success isDataLoading stays set for the caller to clear.
        /// </summary>
        private async Task GetKeys()
        {
            try
            {
                isDataLoading = true;
                await ClearResultMsgs();
                var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var result = await cli.GetAsync(serverUrl + "/gamedata/getallkeys?version=" + version);
                    var resultContent = await result.Content.ReadAsStringAsync();
                    if (result.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception("Error while trying to get keys");
                    }
                    DataCsvKeys = JsonConvert.DeserializeObject<List<string>>(resultContent);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /gamedata/{ver}. {msg}", version, ex.Message);
                Messages.NegativeMessage = ex.Message;
                isDataLoading = false;
            }
        }

        /// <summary>
        /// Fetches one table and rebuilds gameData, Delimeter, HeaderTypes and CsvData from it.
        /// CurrentCsvKey is set before the request, so after a failure it names the requested table
        /// while CsvData still holds the previous one. Example:
        /// 'sep=;\nid;name\nint;string\n1;Sword' gives separator ';', id to int and name to string,
        /// and three records of the two-column class, one of which the grid shows.
        /// </summary>
        private async Task GetCsvByKey(string key)
        {
            try
            {
                isDataLoading = true;
                await ClearResultMsgs();
                CurrentCsvKey = key;
                var serverUrl = Configuration.GetValue<string>("Domains:Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var result = await cli.GetAsync($"{serverUrl}/gamedata/getcsv?version={version}&key={key}");
                    var resultContent = await result.Content.ReadAsStringAsync();
                    if (result.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception("Error while trying to get csv by key " + key);
                    }
                    gameData = JsonConvert.DeserializeObject<Common.Data.Entities.GameData>(resultContent);
                    if (gameData == null)
                    {
                        throw new Exception("Error while trying to get csv by key " + key + ". Empty result returned");
                    }
                    HeaderTypes = new Dictionary<string, Type>();
                    var csvRows = gameData.Value.Split("\n");
                    Delimeter = ",";
                    // A leading sep= line sets the separator and is removed before parsing;
                    // without it ',' is used.
                    if (csvRows[0].StartsWith("sep="))
                    {
                        Delimeter = csvRows[0].Substring(4);
                        csvRows = csvRows.Skip(1).ToArray();
                    }
                    using (StreamReader? sr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(csvRows.Aggregate((x, y) => (x + '\n' + y))))))
                    {
                        // HasHeaderRecord is false, so the name and type lines are read as
                        // ordinary records 0 and 1, which the grid and column code depend on.
                        // MissingFieldFound = null lets short lines load with missing fields
                        // instead of throwing.
                        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                        {
                            HasHeaderRecord = false,
                            MissingFieldFound = null,
                            Delimiter = Delimeter,
                            Encoding = Encoding.UTF8
                        };
                        using (var csv = new CsvReader(sr, config))
                        {
                            // Names and types are paired by position; the type words are
                            // lower-cased before matching, and a name that appears twice keeps the
                            // type of its last occurrence.
                            var headers = csvRows[0].Split(Delimeter);
                            var headerTypes = csvRows[1].Split(Delimeter);
                            for (int i = 0; i < headers.Length; i++)
                            {
                                HeaderTypes[headers[i]] =
                                    headerTypes[i].ToLower() switch
                                    {
                                        "bool" => typeof(bool),
                                        "int" => typeof(int),
                                        "string" => typeof(string),
                                        "decimal" => typeof(decimal),
                                        "datetime" => typeof(DateTime),
                                        _ => null,
                                    };
                            }
                            // ToList runs inside the using blocks because GetRecords reads lazily
                            // from the open reader; the record class follows the number of names.
                            CsvData = GetCSVFileType(csv, headers.Length).ToList();
                        }
                    }


                    isDataLoading = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /gamedata/{ver}. {msg}", version, ex.Message);
                Messages.NegativeMessage = ex.Message;
                isDataLoading = false;
            }
        }

        /// <summary>
        /// Clears the page banner and the dialog error line; called at the start of backend actions
        /// so earlier messages do not stay on screen.
        /// </summary>
        private async Task ClearResultMsgs()
        {
            Messages.ClearResultMsgs();
            CsvDialogNegativeResultMsg = "";
        }
    }
}
