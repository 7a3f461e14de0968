/*
 * Lists inbox messages in a Radzen data grid that pages, filters and sorts on the control-panel
 * backend, then looks up nicknames for every account id on the current page. BuildRenderTree wraps
 * RenderPage in an AuthorizeView. RenderPage hosts the grid, and RenderColumns supplies its
 * columns. Whenever the grid raises LoadData, LoadGridData builds an OData request, stores the
 * returned page and total count, then awaits GetAccountNicknames. That call replaces the
 * AllAccounts map read by the Recipients, Created By and Last Modified By templates. Both loaders
 * share the IsDataLoading flag and the Messages banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Radzen;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using CantinaRoyale_ControlPanel.Helpers;
using Common.Data.Entities;
using DalveNia.Helpers;
using Microsoft.AspNetCore.Components.Authorization;
using Radzen.Blazor;
using VerkoSdk;

namespace DalveNia.Pages;

[Route("/inboxes")]
public class Inboxes : ComponentBase
{
    /// <summary>
    /// Services supplied by Blazor dependency injection; they are set before OnInitializedAsync and
    /// the first render.
    /// </summary>
    [Inject] private NavigationManager nav { get; set; }
    [Inject] private DialogService DialogService { get; set; }
    [Inject] private PermissionService PermissionService { get; set; }
    [Inject] private ILogger<Inboxes> logger { get; set; }
    [Inject] private TokenService TokenService { get; set; }
    [Inject] private IConfiguration Configuration { get; set; }

    /// <summary>
    /// Filled by OnInitializedAsync and read only there to decide whether to redirect.
    /// </summary>
    ControlPanelPermission PermissionsToView;
    /// <summary>
    /// Shared with ResultMessageComponent. Each load clears it, and any caught exception's message
    /// is stored in NegativeMessage so the banner shows it.
    /// </summary>
    ActionMessageResultStrings Messages = new ActionMessageResultStrings();
    /// <summary>
    /// Captured from the rendered grid and passed to ToODataFilterString when the filter string is
    /// built.
    /// </summary>
    RadzenDataGrid<InboxMessage> InboxGrid;
    /// <summary>
    /// Holds only the current page of rows; InboxMessagesCount holds the server's total so the
    /// pager can span every page.
    /// </summary>
    IEnumerable<InboxMessage> InboxMessages;
    int InboxMessagesCount;
    /// <summary>
    /// Starts true, so the first render shows the loading text and the grid's loading state before
    /// any LoadData call has finished.
    /// </summary>
    bool IsDataLoading = true;
    /// <summary>
    /// Maps account id to nickname. It is replaced as a whole after each page load, so it only
    /// covers ids seen on the latest page.
    /// </summary>
    Dictionary<string, string?> AllAccounts = new Dictionary<string, string?>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are Blazor sequence numbers, which mark each call's position for
        // render-tree diffing.
        builder.AddMarkupContent(0, "<h3>Inboxes</h3>\n");

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(3, "Inboxes")));
        builder.CloseComponent();

        builder.OpenComponent<AuthorizeView>(4);
        // The authentication state passed to the lambda is ignored; the method group RenderPage is
        // returned as the fragment and rendered only for authorized users.
        builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => RenderPage));
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ResultMessageComponent>(0);
        builder.AddAttribute(1, "Messages", Messages);
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col mb-2");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex flex-row");
        builder.OpenComponent<RadzenButton>(6);
        builder.AddAttribute(7, "ButtonType", ButtonType.Submit);
        builder.AddAttribute(8, "ButtonStyle", ButtonStyle.Success);
        builder.AddAttribute(9, "Icon", "add");
        builder.AddAttribute(10, "Text", "Add new inbox");
        // Navigates to the inbox editor with no id, unlike the Edit column, which appends the
        // message id.
        builder.AddAttribute(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => nav.NavigateTo("/inbox")));
        builder.AddAttribute(12, "class", "my-2");
        builder.CloseComponent();
        // Shown beside the add button while either loader has the flag set.
        if (IsDataLoading)
        {
            builder.AddMarkupContent(13, "<div class=\"ms-auto\" style=\"color:orange\">Data is loading...</div>");
        }
        builder.CloseElement();

        // LoadData makes the grid server-driven. Paging, sorting and filtering changes arrive as
        // LoadDataArgs, Data is only the current page, and Count drives the pager.
        builder.OpenComponent<RadzenDataGrid<InboxMessage>>(14);
        builder.AddAttribute(15, "IsLoading", IsDataLoading);
        builder.AddAttribute(16, "LoadData", EventCallback.Factory.Create<LoadDataArgs>(this, LoadGridData));
        builder.AddAttribute(17, "Data", InboxMessages);
        builder.AddAttribute(18, "Count", InboxMessagesCount);
        builder.AddAttribute(19, "PageSize", 100);
        builder.AddAttribute(20, "FilterMode", FilterMode.SimpleWithMenu);
        builder.AddAttribute(21, "AllowColumnResize", true);
        builder.AddAttribute(22, "AllowFiltering", true);
        builder.AddAttribute(23, "AllowPaging", true);
        builder.AddAttribute(24, "AllowSorting", true);
        builder.AddAttribute(25, "Columns", (RenderFragment)RenderColumns);
        // Keeps a reference to the live grid instance so LoadGridData can read its column setup.
        builder.AddComponentReferenceCapture(26, grid => InboxGrid = (RadzenDataGrid<InboxMessage>)grid);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        // Edit button
        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(0);
        builder.AddAttribute(1, "Width", "120px");
        builder.AddAttribute(2, "Template", (RenderFragment<InboxMessage>)(inbox => editBuilder =>
        {
            editBuilder.OpenComponent<RadzenButton>(0);
            editBuilder.AddAttribute(1, "ButtonType", ButtonType.Submit);
            editBuilder.AddAttribute(2, "Icon", "edit");
            editBuilder.AddAttribute(3, "Text", "Edit");
            editBuilder.AddAttribute(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => nav.NavigateTo($"/inbox/{inbox.Id}")));
            editBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        // Status
        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(3);
        builder.AddAttribute(4, "Title", "Is Active");
        builder.AddAttribute(5, "Width", "160px");
        builder.AddAttribute(6, "Filterable", false);
        builder.AddAttribute(7, "Sortable", false);
        // The checks run in a fixed order: Disabled wins over any dates, then Ended, then Not
        // started. For example, an enabled message with FromDateUTC tomorrow and EndDateUTC
        // yesterday shows Ended. A message whose EndDateUTC equals the current instant is not yet
        // Ended.
        builder.AddAttribute(8, "Template", (RenderFragment<InboxMessage>)(message => statusBuilder =>
        {
            if (!message.IsEnabled)
            {
                statusBuilder.AddMarkupContent(0, "<div style=\"color: red;\">Disabled</div>");
            }
            else if (message.EndDateUTC < DateTime.UtcNow)
            {
                statusBuilder.AddMarkupContent(1, "<div style=\"color: purple;\">Ended</div>");
            }
            else if (message.FromDateUTC > DateTime.UtcNow)
            {
                statusBuilder.AddMarkupContent(2, "<div style=\"color: orange;\">Not started</div>");
            }
            else
            {
                statusBuilder.AddMarkupContent(3, "<div style=\"color: green;\">Active</div>");
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(9);
        // Property ties filtering and sorting to FromDateUTC, while the template controls display.
        // ToUniversalTime leaves a Utc-kind value unchanged but treats Local or Unspecified values
        // as local time and shifts them.
        builder.AddAttribute(10, "Property", "FromDateUTC");
        builder.AddAttribute(11, "Title", "From UTC");
        builder.AddAttribute(12, "Width", "160px");
        builder.AddAttribute(13, "Template", (RenderFragment<InboxMessage>)(inbox => dateBuilder =>
            dateBuilder.AddContent(0, inbox.FromDateUTC.ToUniversalTime())));
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(14);
        builder.AddAttribute(15, "Property", "EndDateUTC");
        builder.AddAttribute(16, "Title", "To UTC");
        builder.AddAttribute(17, "Width", "160px");
        builder.AddAttribute(18, "Template", (RenderFragment<InboxMessage>)(inbox => dateBuilder =>
            dateBuilder.AddContent(0, inbox.EndDateUTC.ToUniversalTime())));
        builder.CloseComponent();

        // Title, or the localization id for templated messages
        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(19);
        builder.AddAttribute(20, "Title", "Title");
        builder.AddAttribute(21, "Width", "300px");
        builder.AddAttribute(22, "Filterable", false);
        builder.AddAttribute(23, "Sortable", false);
        builder.AddAttribute(24, "Template", (RenderFragment<InboxMessage>)(inbox => titleBuilder =>
        {
            // Templated messages show a "(template)" caption followed by the localization id;
            // others show the plain Title text.
            if (!string.IsNullOrEmpty(inbox.TitleLocId))
            {
                titleBuilder.OpenComponent<RadzenText>(0);
                titleBuilder.AddAttribute(1, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.OpenComponent<RadzenText>(0);
                    textBuilder.AddAttribute(1, "TextStyle", TextStyle.Caption);
                    textBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(captionBuilder => captionBuilder.AddContent(0, "(template)")));
                    textBuilder.CloseComponent();
                    textBuilder.AddContent(3, inbox.TitleLocId);
                }));
                titleBuilder.CloseComponent();
            }
            else
            {
                titleBuilder.OpenComponent<RadzenText>(2);
                titleBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, inbox.Title)));
                titleBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Recipients
        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(25);
        builder.AddAttribute(26, "Title", "Recipients");
        builder.AddAttribute(27, "Width", "380px");
        builder.AddAttribute(28, "Filterable", false);
        builder.AddAttribute(29, "Sortable", false);
        builder.AddAttribute(30, "Template", (RenderFragment<InboxMessage>)(inbox => recipientsBuilder =>
        {
            // ForAllUsers short-circuits the cell, so AccountIds is not listed at all.
            if (inbox.ForAllUsers)
            {
                recipientsBuilder.AddMarkupContent(0, "<div>For all accounts</div>");
                return;
            }

            // One card per recipient id. A known id reads "nickname - id", for example AllAccounts
            // {"A1":"Bob"} gives "Bob - A1". An unknown id shows the id alone, and an id mapped to
            // null shows " - A1", because a null string concatenates as empty.
            foreach (var account in inbox.AccountIds)
            {
                recipientsBuilder.OpenComponent<RadzenCard>(1);
                recipientsBuilder.AddAttribute(2, "Style", "padding:3px");
                recipientsBuilder.AddAttribute(3, "Class", "m-1");
                recipientsBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(cardBuilder =>
                    cardBuilder.AddContent(0, (AllAccounts.TryGetValue(account, out var nickname) ? nickname + " - " : "") + account)));
                recipientsBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Rewards
        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(31);
        // Property is set, but filtering and sorting are switched off for this column, so only the
        // template matters.
        builder.AddAttribute(32, "Property", "InboxMessageRewards");
        builder.AddAttribute(33, "Title", "Rewards");
        builder.AddAttribute(34, "Width", "210px");
        builder.AddAttribute(35, "Filterable", false);
        builder.AddAttribute(36, "Sortable", false);
        builder.AddAttribute(37, "Template", (RenderFragment<InboxMessage>)(inbox => rewardsBuilder =>
        {
            // A null or empty reward list leaves the cell blank instead of drawing an empty
            // scrolling card.
            if (inbox.InboxMessageRewards == null || inbox.InboxMessageRewards.Count == 0)
            {
                return;
            }

            rewardsBuilder.OpenComponent<RadzenCard>(0);
            rewardsBuilder.AddAttribute(1, "Style", "max-height:300px;padding:0;padding-top:1px;overflow-y:scroll");
            rewardsBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(listBuilder =>
            {
                foreach (var reward in inbox.InboxMessageRewards)
                {
                    listBuilder.OpenComponent<RadzenCard>(0);
                    listBuilder.AddAttribute(1, "Style", "padding:3px;overflow:hidden");
                    listBuilder.AddAttribute(2, "Class", "m-1");
                    // A reward pool id takes precedence. Otherwise the card reads "ItemId:
                    // Amount", for example item gold with amount 50 gives "gold: 50".
                    if (!string.IsNullOrEmpty(reward.RewardPoolId))
                    {
                        listBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(cardBuilder => cardBuilder.AddContent(0, reward.RewardPoolId)));
                    }
                    else
                    {
                        listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(cardBuilder => cardBuilder.AddContent(0, $"{reward.ItemId}: {reward.Amount}")));
                    }
                    listBuilder.CloseComponent();
                }
            }));
            rewardsBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(38);
        builder.AddAttribute(39, "Property", "Sender");
        builder.AddAttribute(40, "Title", "Sender");
        builder.AddAttribute(41, "Width", "160px");
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(42);
        builder.AddAttribute(43, "Property", "Type");
        builder.AddAttribute(44, "Title", "Type");
        builder.AddAttribute(45, "Width", "80px");
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(46);
        builder.AddAttribute(47, "Property", "CreatedBy");
        builder.AddAttribute(48, "Title", "Created By");
        builder.AddAttribute(49, "Width", "160px");
        builder.AddAttribute(50, "Template", (RenderFragment<InboxMessage>)(inbox => creatorBuilder =>
        {
            // Shows a nickname only when the creator id is in AllAccounts; an unknown or empty id
            // leaves the cell blank, while filtering and sorting still use the raw CreatedBy
            // value.
            if (!string.IsNullOrEmpty(inbox.CreatedBy) && AllAccounts.TryGetValue(inbox.CreatedBy, out var nickname))
            {
                creatorBuilder.OpenElement(0, "div");
                creatorBuilder.AddContent(1, nickname);
                creatorBuilder.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(51);
        builder.AddAttribute(52, "Property", "LastModifiedBy");
        builder.AddAttribute(53, "Title", "Last Modified By");
        builder.AddAttribute(54, "Width", "160px");
        builder.AddAttribute(55, "Template", (RenderFragment<InboxMessage>)(inbox => modifierBuilder =>
        {
            // Same lookup as Created By: the cell stays empty when no nickname was returned for
            // LastModifiedBy.
            if (!string.IsNullOrEmpty(inbox.LastModifiedBy) && AllAccounts.TryGetValue(inbox.LastModifiedBy, out var nickname))
            {
                modifierBuilder.OpenElement(0, "div");
                modifierBuilder.AddContent(1, nickname);
                modifierBuilder.CloseElement();
            }
        }));
        builder.CloseComponent();

        // No template, so the grid's default formatting of the stored LastModifiedUTC value is
        // used.
        builder.OpenComponent<RadzenDataGridColumn<InboxMessage>>(56);
        builder.AddAttribute(57, "Property", "LastModifiedUTC");
        builder.AddAttribute(58, "Title", "Last Modified Date");
        builder.AddAttribute(59, "Width", "160px");
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once when the page initializes. The page is left for the site root unless the user
    /// holds the LiveOps view flag or the LiveOps admin flag; either one alone is enough.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        PermissionsToView = await PermissionService.GetPermissions();

        if (!PermissionsToView.HasFlag(ControlPanelPermission.AccountLiveOpsView) &&
            !PermissionsToView.HasFlag(ControlPanelPermission.AccountLiveOpsAdmin))
        {
            nav.NavigateTo("/");
        }
    }

    /// <summary>
    /// Called by the grid for every page, sort or filter change. It fetches one page over HTTP,
    /// then awaits the nickname lookup before re-rendering. Any exception is logged and shown in
    /// the banner instead of propagating to the grid.
    /// </summary>
    private async Task LoadGridData(LoadDataArgs args)
    {
        try
        {
            IsDataLoading = true;
            Messages.ClearResultMsgs();

            // Reads the backend base address from the Domains configuration section on every call.
            string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            // We need to authorize with the server
            var idToken = await TokenService.ReadIdToken();
            // A new client is created per load and disposed when the using block ends, with the
            // bearer token set on its default headers.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                // The leading slash makes the path absolute, so it replaces any path in the
                // configured base. A base with path /api still yields path /v13/inbox.
                Uri url = new Uri(new Uri(serverUrl), $"/v13/inbox");

                // Add default filter dates if not present
                args.AddFilterIfNotExists(new FilterDescriptor()
                    { Property = "FromDateUTC", FilterOperator = FilterOperator.LessThanOrEquals, FilterValue = DateTime.UtcNow.Date});
                args.AddFilterIfNotExists(new FilterDescriptor()
                    { Property = "EndDateUTC", FilterOperator = FilterOperator.GreaterThanOrEquals, FilterValue = DateTime.UtcNow.Date});

                // The grid filters are split in two: FilterWithoutDate goes into the OData filter,
                // and FilterDate is sent separately below.
                var filters = args.Filters.ToODataFilterString(InboxGrid);
                args.Filter = filters.FilterWithoutDate;

                // Default ordering
                if (string.IsNullOrEmpty(args.OrderBy))
                {
                    args.OrderBy = "FromDateUTC desc";
                }
                // count: true asks the server for an inline total, which becomes
                // InboxMessagesCount below.
                url = url.GetODataUri(filter: args.Filter,
                    top: args.Top,
                    skip: args.Skip,
                    orderby: args.OrderBy,
                    count: true);
                // Add the date filter as a parameter to the request
                if (!string.IsNullOrEmpty(filters.FilterDate))
                {
                    // The date part is appended to the built query string as its own datefilter
                    // parameter instead of going into the OData filter.
                    url = new Uri(url.OriginalString + "&datefilter=" + filters.FilterDate);
                }

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                var response = await client.SendAsync(requestMessage);

                var result = await response.ReadAsync<ODataServiceResult<InboxMessage>>();
                // The count comes from the server's inline count (count: true), not from the
                // number of rows returned, so the pager can show the total across all pages.
                InboxMessages = result.Value.AsODataEnumerable();
                InboxMessagesCount = result.Count;

                // Union also removes duplicates. For example, rows with AccountIds [A,B],
                // CreatedBy A and LastModifiedBy null give [A,B]. The query stays deferred until
                // GetAccountNicknames serializes it.
                var usedAccountIds = InboxMessages.SelectMany(x => x.AccountIds)
                    .Union(InboxMessages.Select(x => x.CreatedBy))
                    .Union(InboxMessages.Select(x => x.LastModifiedBy))
                    .Where(x => !string.IsNullOrEmpty(x)); //remove null entries, since .Union doesn't remove them
                // Awaited before StateHasChanged so the recipient and creator cells render with
                // nicknames. Its own failures are caught inside it, so the rows still show, with
                // the previous nickname map.
                await GetAccountNicknames(usedAccountIds);

                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            logger.LogError("[ERROR] /sessions err: " + ex.Message);
            Messages.NegativeMessage = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the grid never stays in the loading state. On
            // success this is the second re-render of the load.
            IsDataLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Posts the collected ids as JSON and replaces AllAccounts with the returned map. Errors are
    /// caught here, logged and put in the banner, and in that case AllAccounts keeps its previous
    /// contents.
    /// </summary>
    private async Task GetAccountNicknames(IEnumerable<string> accountIds)
    {
        try
        {
            IsDataLoading = true;
            // Clearing again here also wipes any message set earlier in the same load cycle.
            Messages.ClearResultMsgs();

            string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            // We need to authorize with the server
            var idToken = await TokenService.ReadIdToken();
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                // Serializing enumerates the deferred id query over the current InboxMessages at
                // this point.
                var stringContent = new StringContent(JsonConvert.SerializeObject(accountIds), Encoding.UTF8);
                stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // Unlike the list request, the path is joined to the configured base by plain
                // string concatenation, so it follows any path the base already has.
                var response = await client.PostAsync(serverUrl + "/inbox/getnicknames", stringContent);
                var resultContent = await response.Content.ReadAsStringAsync();
                // A failed status becomes an exception carrying the response body, or a generic
                // message when the body is empty.
                if (!response.IsSuccessStatusCode)
                {
                    if (!string.IsNullOrEmpty(resultContent))
                    {
                        throw new Exception(resultContent);
                    }

                    throw new Exception("Internal error from gameserver while getting nicknames");
                }

                // The body is an OperationResult envelope; IsError is checked before Data is used,
                // and its Message becomes the thrown error.
                var result = JsonConvert.DeserializeObject<OperationResult<Dictionary<string, string?>>>(resultContent);
                if (result.IsError)
                {
                    throw new Exception(result.Message);
                }

                AllAccounts = result.Data;
            }
        }
        catch (Exception ex)
        {
            logger.LogError("[ERROR] /getaccountnicknames/ err: " + ex.Message);
            Messages.NegativeMessage = ex.Message;
        }
        finally
        {
            // Does not re-render itself; LoadGridData calls StateHasChanged after this returns.
            IsDataLoading = false;
        }
    }
}
