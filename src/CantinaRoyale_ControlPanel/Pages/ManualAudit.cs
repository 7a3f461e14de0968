/*
 * Shows, at /manualaudit, a grid of manual audit entries loaded from the control panel backend,
 * starting from a date the user picks. The render tree is built by hand. Everything below the
 * heading sits inside an AuthorizeView and appears only when the user has the
 * IndividualCharactersAndNftsList permission flag. OnInitializedAsync reads the permissions first
 * and then calls LoadData. LoadData fills AuditData and sets IsDataLoading and Messages, and the
 * render path reads all three. Each grid row can expand to show its ChangedData JSON as a
 * key/amount grid, and a "Talents" entry gets its own nested grid.
 */
using System.Net;
using System.Net.Http.Headers;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using Common.Dto.ControPanel.ManualAudit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Radzen;
using Radzen.Blazor;

namespace CantinaRoyale_ControlPanel.Pages;

[Route("/manualaudit")]
public class ManualAudit : ComponentBase
{
    [Inject] private ILogger<ManualAudit> logger { get; set; }

    private ActionMessageResultStrings Messages = new();

    /// <summary>
    /// Filled once in OnInitializedAsync; until then it holds the enum's default value, which
    /// RenderAuthorizedContent checks on every render.
    /// </summary>
    private ControlPanelPermission permissionsToView;

    [Inject] private PermissionService PermissionService { get; set; }

    [Inject] private TokenService TokenService { get; set; }

    [Inject] private IConfiguration Configuration { get; set; }

    private bool IsDataLoading { get; set; }

    /// <summary>
    /// DateTime.Today has a zero time part, so the first query asks for entries from the start of
    /// the current day.
    /// </summary>
    private DateTime DateFrom = DateTime.Today;

    /// <summary>
    /// Null until a load succeeds; the grid's Count falls back to 0 in that case.
    /// </summary>
    private List<ManualAuditDto> AuditData { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "ManualAudit")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<h3>ManualAudit</h3>\n");

        builder.OpenComponent<AuthorizeView>(5);
        // The authentication context is ignored; AuthorizeView only gates on the user being
        // authorized, and the permission check happens inside RenderAuthorizedContent.
        builder.AddAttribute(6, "ChildContent",
            (RenderFragment<AuthenticationState>)(context => content => RenderAuthorizedContent(content)));
        builder.CloseComponent();
    }

    private void RenderAuthorizedContent(RenderTreeBuilder builder)
    {
        // Returning here hides the result messages as well as the date picker and grid.
        if (!permissionsToView.HasFlag(ControlPanelPermission.IndividualCharactersAndNftsList))
        {
            return;
        }

        builder.OpenComponent<ResultMessageComponent>(7);
        builder.AddAttribute(8, "Messages", Messages);
        builder.CloseComponent();

        builder.OpenComponent<RadzenDatePicker<DateTime?>>(9);
        builder.AddAttribute(10, "Value", DateFrom);
        // Each date change triggers a new server query. The grid then shows only entries from the
        // new start date onwards. A cleared or unreadable date keeps the previous one.
        builder.AddAttribute(11, "Change", EventCallback.Factory.Create<DateTime?>(this, async args =>
        {
            DateFrom = args ?? DateFrom;
            await LoadData();
        }));
        builder.AddAttribute(12, "Name", "RadzenDatePickerChangeEvent");
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n        ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex flex-row");

        builder.OpenComponent<RadzenDataGrid<ManualAuditDto>>(16);
        builder.AddAttribute(17, "IsLoading", IsDataLoading);
        builder.AddAttribute(18, "Count", AuditData?.Count ?? 0);
        builder.AddAttribute(19, "Data", AuditData);
        // With 100 rows per page, a large date range is paged on the client after the whole list
        // has been fetched.
        builder.AddAttribute(20, "PageSize", 100);
        builder.AddAttribute(21, "AllowColumnResize", true);
        builder.AddAttribute(22, "AllowFiltering", true);
        builder.AddAttribute(23, "FilterMode", FilterMode.SimpleWithMenu);
        builder.AddAttribute(24, "AllowPaging", true);
        builder.AddAttribute(25, "AllowSorting", true);
        builder.AddAttribute(26, "Columns", (RenderFragment)RenderAuditColumns);
        // The row Template renders an expandable details area per audit entry, built by
        // RenderChangedData from that entry's ChangedData.
        builder.AddAttribute(75, "Template",
            (RenderFragment<ManualAuditDto>)(dto => details => RenderChangedData(details, dto)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderAuditColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenDataGridColumn<ManualAuditDto>>(27);
        // Property names are strings that must match ManualAuditDto members, because the grid
        // sorts and filters by them.
        builder.AddAttribute(28, "Property", "TransactionId");
        builder.AddAttribute(29, "Title", "Id");
        builder.AddAttribute(30, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(31, "\n                        ");

        builder.OpenComponent<RadzenDataGridColumn<ManualAuditDto>>(32);
        builder.AddAttribute(33, "Property", "Description");
        builder.AddAttribute(34, "Title", "Description");
        builder.AddAttribute(35, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(36, "\n                    ");

        builder.OpenComponent<RadzenDataGridColumn<ManualAuditDto>>(37);
        builder.AddAttribute(38, "Property", "DateCreated");
        builder.AddAttribute(39, "Title", "DateCreated");
        builder.AddAttribute(40, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(41, "\n                    ");

        builder.OpenComponent<RadzenDataGridColumn<ManualAuditDto>>(42);
        builder.AddAttribute(43, "Title", "Issuer");
        // The Issuer column has no Property, so sorting and filtering go by nickname only; the
        // account id is shown but not sortable.
        builder.AddAttribute(44, "SortProperty", "IssuerNickname");
        builder.AddAttribute(45, "FilterProperty", "IssuerNickname");
        builder.AddAttribute(46, "Width", "100px");
        builder.AddAttribute(47, "Template", (RenderFragment<ManualAuditDto>)(dto => cell =>
        {
            cell.OpenElement(48, "b");
            cell.AddContent(49, dto.IssuerNickname);
            cell.CloseElement();
            cell.AddContent(50, " (");
            cell.AddContent(51, dto.IssuerAccountId);
            cell.AddMarkupContent(52, ")\n                        ");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\n                    ");

        builder.OpenComponent<RadzenDataGridColumn<ManualAuditDto>>(54);
        builder.AddAttribute(55, "Title", "Recipient");
        builder.AddAttribute(56, "SortProperty", "RecipientNickname");
        builder.AddAttribute(57, "FilterProperty", "RecipientNickname");
        builder.AddAttribute(58, "Width", "100px");
        builder.AddAttribute(59, "Template", (RenderFragment<ManualAuditDto>)(dto => cell =>
        {
            cell.OpenElement(60, "b");
            cell.AddContent(61, dto.RecipientNickname);
            cell.CloseElement();
            cell.AddContent(62, " (");
            cell.AddContent(63, dto.RecipientAccountId);
            cell.AddMarkupContent(64, ")\n                        ");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(65, "\n                    ");

        builder.OpenComponent<RadzenDataGridColumn<ManualAuditDto>>(66);
        builder.AddAttribute(67, "SortProperty", "ChangedNft");
        builder.AddAttribute(68, "FilterProperty", "ChangedNft");
        builder.AddAttribute(69, "Title", "Nft");
        builder.AddAttribute(70, "Width", "100px");
        builder.AddAttribute(71, "Template", (RenderFragment<ManualAuditDto>)(dto => cell =>
        {
            cell.OpenComponent<RadzenLink>(72);
            // Character changes link to /manageNfts/{ChangedNft}, other changes to
            // /manageWeapon/{WeaponId}; for example ChangedNft "123" with IsCharacterChange true
            // gives "/manageNfts/123".
            cell.AddAttribute(73, "Path",
                dto.IsCharacterChange ? "/manageNfts/" + dto.ChangedNft : $"/manageWeapon/{dto.WeaponId}");
            cell.AddAttribute(74, "Text", dto.ChangedNft);
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderChangedData(RenderTreeBuilder builder, ManualAuditDto dto)
    {
        builder.OpenComponent<RadzenDataGrid<JToken>>(76);
        builder.AddAttribute(77, "style", "margin: -9px;");
        builder.AddAttribute(78, "AllowFiltering", true);
        builder.AddAttribute(79, "AllowPaging", true);
        builder.AddAttribute(80, "AllowSorting", true);
        builder.AddAttribute(81, "AllowColumnResize", true);
        // ChangedData is parsed again each time the details render. Each grid row is one child
        // token of the parsed value; for a JSON object that is one property per row, so val.Last
        // is the property's value and val.Last.Parent is the property itself.
        builder.AddAttribute(82, "Data", JToken.Parse(dto.ChangedData));
        builder.AddAttribute(83, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<RadzenDataGridColumn<JToken>>(84);
            columns.AddAttribute(85, "Title", "Key");
            columns.AddAttribute(86, "Type", typeof(string));
            columns.AddAttribute(87, "Template",
                (RenderFragment<JToken>)(val => cell => cell.AddContent(88, ((JProperty)val.Last!.Parent!).Name)));
            columns.CloseComponent();
            columns.AddMarkupContent(89, "\n                            ");

            columns.OpenComponent<RadzenDataGridColumn<JToken>>(90);
            columns.AddAttribute(91, "Title", "Change amount");
            columns.AddAttribute(92, "Type", typeof(string));
            columns.AddAttribute(93, "Template",
                (RenderFragment<JToken>)(val => cell => RenderChangeAmount(cell, val)));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderChangeAmount(RenderTreeBuilder builder, JToken val)
    {
        // Any property other than "Talents" has its value printed as is, so {"Gold":5} shows 5 in
        // the amount column.
        if (((JProperty)val.Last!.Parent!).Name != "Talents")
        {
            builder.AddContent(114, val.Last);
            return;
        }

        builder.OpenComponent<RadzenDataGrid<JToken>>(94);
        builder.AddAttribute(95, "style", "margin: -9px;");
        builder.AddAttribute(96, "PageSize", 100);
        builder.AddAttribute(97, "AllowFiltering", true);
        builder.AddAttribute(98, "AllowPaging", true);
        builder.AddAttribute(99, "AllowSorting", true);
        builder.AddAttribute(100, "AllowColumnResize", true);
        // The Talents value is enumerated as an array of objects with "name" and "value"; entries
        // whose value is 0 are dropped, so [{"name":"A","value":2},{"name":"B","value":0}] shows
        // only A with 2.
        builder.AddAttribute(101, "Data", val.Last.ToArray().Where(x => x.Value<int>("value") != 0));
        builder.AddAttribute(102, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<RadzenDataGridColumn<JToken>>(103);
            columns.AddAttribute(104, "Title", "Talent");
            columns.AddAttribute(105, "Type", typeof(string));
            columns.AddAttribute(106, "Template",
                (RenderFragment<JToken>)(talent => cell => cell.AddContent(107, talent.Value<string>("name"))));
            columns.CloseComponent();
            columns.AddMarkupContent(108, "\n                                                ");

            columns.OpenComponent<RadzenDataGridColumn<JToken>>(109);
            columns.AddAttribute(110, "Title", "Talent change amount");
            columns.AddAttribute(111, "Type", typeof(string));
            columns.AddAttribute(112, "Template",
                (RenderFragment<JToken>)(talent => cell => cell.AddContent(113, talent.Value<int>("value"))));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Permissions must be known before the first load, since both the load and the rendered
        // content depend on the same flag.
        permissionsToView = await PermissionService.GetPermissions();

        if (permissionsToView.HasFlag(ControlPanelPermission.IndividualCharactersAndNftsList))
        {
            Messages.ClearResultMsgs();

            await LoadData();
        }

        IsDataLoading = false;
        // Asks for a re-render so the loaded data and the permission result appear once
        // initialization has finished.
        StateHasChanged();
    }

    private async Task LoadData()
    {
        try
        {
            // The grid shows its loading state only while a render happens between this point and
            // the finally block.
            IsDataLoading = true;
            Messages.ClearResultMsgs();
            await FetchAuditData();

            async Task FetchAuditData()
            {
                // The backend base URL comes from the Domains section of the configuration, under
                // Control_Panel_Backend_Url.
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url")!;
                var idToken = await TokenService.ReadIdToken();

                // A new client is created per load and disposed when FetchAuditData returns.
                using var cli = new HttpClient();
                // The backend expects the stored ID token as a bearer token.
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                // yyyy-MM-ddTHH:mm:ss
                var response =
                    await cli.GetAsync($"{serverUrl}/character/get-manual-audit-info?from={DateFrom:yyyy-MM-ddTHH:mm:ss}");
                // The body is read before the status check and is discarded on any non-OK
                // response.
                var result = await response.Content.ReadAsStringAsync();

                // Only 200 counts as success; any other status, including other 2xx codes, goes to
                // the catch block.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("Error while trying to get audit data.");
                }

                // AuditData is replaced only on success, so after a failure the grid keeps showing
                // the previous results; a body of "null" sets it to null and the grid count
                // becomes 0.
                AuditData = JsonConvert.DeserializeObject<List<ManualAuditDto>>(result);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace.
            logger.LogError("[ERROR] /character/get-manual-audit-info err: " + ex.Message);
            // ResultMessageComponent receives Messages as its parameter and shows this negative
            // message from there.
            Messages.NegativeMessage = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the grid never stays stuck in its loading
            // state after an exception.
            IsDataLoading = false;
        }
    }
}
