#pragma warning disable BL0005

using CantinaRoyale_ControlPanel.Helpers;
using DalveNia.Interfaces;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using Common.Data.Entities;
using Common.Dto.ControPanel.UserItemManagement;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

using Newtonsoft.Json;

using Radzen;
using Radzen.Blazor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using VerkoSdk;
using VerkoSdk.ApiModels.GameEconomy;

namespace CantinaRoyale_ControlPanel.Pages
{
    /// <summary>
    /// The role check decides who reaches the route at all. Which cards are shown is then decided
    /// by the ControlPanelPermission flags loaded in OnInitializedAsync.
    /// </summary>
    [Authorize(Roles = "GameDev")]
    [Route("/itemmanagement")]
    public class UserItemManagement : ComponentBase
    {
        [Inject]
        private ILogger<UserItemManagement> logger { get; set; }

        [Inject]
        private DialogService DialogService { get; set; }

        [Inject]
        private PermissionService PermissionService { get; set; }

        [Inject]
        private TokenService TokenService { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IConfiguration Configuration { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private ICookie cookie { get; set; }

        /// <summary>
        /// All four backend methods share this one result holder. Each clears it before its request
        /// and then sets either the positive or the negative text, which ResultMessageComponent
        /// renders above the cards.
        /// </summary>
        ActionMessageResultStrings Messages = new ActionMessageResultStrings();

        /// <summary>
        /// Holds the code typed in the 2FA dialog text box. It is emptied after a successful check
        /// and on Cancel, so a reopened dialog starts blank.
        /// </summary>
        private string Current2FaCode { get; set; } = "";

        /// <summary>
        /// Shown in red inside the 2FA dialog. It is reset at the start of each submit and filled
        /// from the exception message when the check fails.
        /// </summary>
        private string Negative2FAResultMsg { get; set; } = "";  

        /// <summary>
        /// A flags value tested with HasFlag. Until OnInitializedAsync assigns it, it holds the
        /// enum's default value, and it stays there if the permission fetch throws.
        /// </summary>
        private ControlPanelPermission permissionsToView;

        // db
        private IEnumerable<string> allCategories { get; set; }
        /// <summary>
        /// Stays null until GetAllCategoryNames succeeds, so the item dropdown has no data before
        /// then. The same holds for allCategories.
        /// </summary>
        private IEnumerable<string> allItems { get; set; }

        /// <summary>
        /// Starts as an empty list so both autocompletes have data before the lookup finishes. Each
        /// entry wraps one nickname string, matching the "Nickname" TextProperty of the
        /// autocompletes.
        /// </summary>
        private IEnumerable<NicknameGameStats> allNicknames { get; set; } = new List<NicknameGameStats>();

        // get items params
        private string GetItemsAccIdOrName { get; set; } = "";

        /// <summary>
        /// Set from the category dropdown's Change event. It becomes null when the dropdown is
        /// cleared, and that disables the Get Items button.
        /// </summary>
        private string GetItemsCategory { get; set; } = "";

        // change items params
        private string ChangeItemsAccIdOrName { get; set; } = "";

        private string ChangeItemsItemName { get; set; } = "";

        /// <summary>
        /// Only the numeric input's Change event updates this value, and it is sent as-is when
        /// Execute is clicked. It starts at 0.
        /// </summary>
        private decimal ChangeItemsItemQuantity { get; set; } = 0.0M;

        /// <summary>
        /// Stays null until the first successful fetch. A failed fetch leaves the previous result
        /// in the grid, and a change or burn does not refresh it.
        /// </summary>
        private IEnumerable<PlayerItem> UserItems { get; set; }

        /// <summary>
        /// Set true at the start of every backend call and false on each of its exits, including
        /// the catch blocks. While true it disables inputs and buttons and puts the grid in its
        /// loading state.
        /// </summary>
        private bool IsDataLoading { get; set; } = false;

        /// <summary>
        /// Only ChangeUserItems and BurnAllUserItems set this. It shows the wait label above the
        /// cards while their request runs.
        /// </summary>
        private bool IsItemsChanging { get; set; } = false;

        /// <summary>
        /// Lives only in this component instance. OnInitializedAsync sets it false, so each new
        /// instance of the page asks for 2FA again.
        /// </summary>
        private bool Is2FaPassed { get; set; } = false;

        /// <summary>
        /// Emits the page title, a RadzenDialog host that the DialogService dialogs below open
        /// into, and an AuthorizeView that renders BuildPageContent for an authorized user.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Item Management")));
            builder.CloseComponent();

            builder.OpenComponent<RadzenDialog>(3);
            builder.CloseComponent();

            builder.OpenComponent<AuthorizeView>(4);
            // The lambda ignores the authentication state and hands back the BuildPageContent
            // method group as the render fragment.
            builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => BuildPageContent));
            builder.CloseComponent();
        }

        private void BuildPageContent(RenderTreeBuilder builder)
        {
            // Either flag lets the user past this check. Only ItemMgmtEnable adds the change card,
            // which is tested again in BuildItemsManagement.
            if (permissionsToView.HasFlag(ControlPanelPermission.ItemMgmtEnable) || permissionsToView.HasFlag(ControlPanelPermission.ItemMgmtView))
            {
                if (Is2FaPassed)
                {
                    // Each region starts its own sequence space, so the nested builders can number
                    // from 0 without clashing with this method. For example, BuildItemsManagement
                    // runs inside region 0 and Build2FaRequest inside region 1, and both start at
                    // 0.
                    builder.OpenRegion(0);
                    BuildItemsManagement(builder);
                    builder.CloseRegion();
                }
                else
                {
                    builder.OpenRegion(1);
                    Build2FaRequest(builder);
                    builder.CloseRegion();
                }
            }
            else
            {
                // Numbers 2 to 6 are kept apart from the region numbers 0 and 1 used by the other
                // branch.
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "row mb-4");
                builder.OpenComponent<RadzenLabel>(4);
                builder.AddAttribute(5, "Text", "You don't have permission to see this page.");
                builder.AddAttribute(6, "style", "text-align:center; font-weight: bold; color: #db1212");
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        private void Build2FaRequest(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenComponent<RadzenText>(2);
            builder.AddAttribute(3, "TextStyle", TextStyle.Subtitle2);
            builder.AddAttribute(4, "TagName", TagName.H3);
            builder.AddAttribute(5, "style", "text-align:center");
            builder.AddAttribute(6, "Class", "w-100");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, "You need to pass 2fa firstly")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "row mt-2");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "d-flex justify-content-center");
            builder.OpenComponent<RadzenButton>(13);
            // Opens the code dialog. Is2FaPassed becomes true only through that dialog's Submit.
            builder.AddAttribute(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowItemChange2FaDialog));
            builder.AddAttribute(15, "Text", "Pass 2FA");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildItemsManagement(RenderTreeBuilder builder)
        {
            // Shown in addition to the cards, not in place of them. The cards stay visible and
            // their inputs stay disabled through IsDataLoading.
            if (IsItemsChanging)
            {
                builder.OpenComponent<RadzenLabel>(0);
                builder.AddAttribute(1, "Text", "User items is changing. Please wait...");
                builder.AddAttribute(2, "style", "text-align:center; font-weight: bold; color: whitesmoke");
                builder.CloseComponent();
            }

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row px-3");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-md-12 p-3");

            builder.OpenComponent<ResultMessageComponent>(7);
            builder.AddAttribute(8, "Messages", Messages);
            builder.CloseComponent();

            // A user with only ItemMgmtView sees the read-only Get items card below.
            if (permissionsToView.HasFlag(ControlPanelPermission.ItemMgmtEnable))
            {
                builder.OpenComponent<RadzenCard>(9);
                builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildChangeItemsCard);
                builder.CloseComponent();
            }

            builder.OpenComponent<RadzenCard>(11);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildGetItemsCard);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildChangeItemsCard(RenderTreeBuilder builder)
        {
            // This card keeps its own account field, ChangeItemsAccIdOrName, apart from the Get
            // items card. Text typed in one card does not carry over to the other.
            builder.AddMarkupContent(0, "<h4 class=\"mb-4 \" style=\"text-align:center;\">Manage items for user</h4>");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row");

            // account
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-sm-10 col-md-3");
            BuildCaption(builder, 5, "Enter accountId or nickname:");
            // The nickname list only supplies suggestions. The bound value is whatever text the
            // user leaves in the box, so an account id that is not in the list can be entered too.
            builder.OpenComponent<RadzenAutoComplete>(6);
            builder.AddAttribute(7, "Disabled", IsDataLoading);
            builder.AddAttribute(8, "Data", allNicknames);
            builder.AddAttribute(9, "TextProperty", "Nickname");
            builder.AddAttribute(10, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(11, "Value", ChangeItemsAccIdOrName);
            // ValueChanged together with ValueExpression gives the same two-way binding that
            // @bind-Value would.
            builder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ChangeItemsAccIdOrName = value));
            builder.AddAttribute(13, "ValueExpression", (Expression<Func<string>>)(() => ChangeItemsAccIdOrName));
            builder.CloseComponent();
            builder.CloseElement();

            // item
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-sm-12 col-md-3");
            BuildCaption(builder, 16, "Enter item name:");
            // The item list comes from GetAllCategoryNames. It stays null if that lookup fails.
            builder.OpenComponent<RadzenDropDown<string>>(17);
            builder.AddAttribute(18, "Disabled", IsDataLoading);
            builder.AddAttribute(19, "AllowClear", true);
            builder.AddAttribute(20, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(21, "AllowFiltering", true);
            builder.AddAttribute(22, "Class", "w-100");
            builder.AddAttribute(23, "Placeholder", "Select item...");
            builder.AddAttribute(24, "Data", allItems);
            // The selection is stored as text. Clearing the dropdown resets ChangeItemsItemName to
            // null.
            builder.AddAttribute(25, "Change", EventCallback.Factory.Create<object>(this, args => ChangeItemsItemName = args?.ToString()));
            builder.CloseComponent();
            builder.OpenComponent<RadzenRequiredValidator>(26);
            builder.AddAttribute(27, "Component", "ItemName");
            builder.AddAttribute(28, "Text", "This field is required");
            builder.AddAttribute(29, "Popup", false);
            builder.AddAttribute(30, "Style", "position: absolute");
            builder.CloseComponent();
            builder.CloseElement();

            // quantity
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col-sm-12 col-md-3");
            BuildCaption(builder, 33, "Enter item quantity:");
            builder.OpenComponent<RadzenNumeric<decimal>>(34);
            builder.AddAttribute(35, "Disabled", IsDataLoading);
            builder.AddAttribute(36, "Placeholder", "0.0");
            builder.AddAttribute(37, "Step", "0.1");
            // Step 0.1 sets how much the arrow buttons change the value. A negative or zero value
            // is passed through unchanged.
            builder.AddAttribute(38, "Change", EventCallback.Factory.Create<decimal>(this, args => ChangeItemsItemQuantity = args));
            builder.AddAttribute(39, "Class", "w-100");
            builder.CloseComponent();
            builder.CloseElement();

            // actions
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "col-sm-12 col-md-3");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "row");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", " col");
            BuildCaption(builder, 46, "Change items:");
            builder.OpenComponent<RadzenButton>(47);
            // Execute is enabled only with an account and an item entered and no request running.
            // Quantity is not checked, so 0 can be sent.
            builder.AddAttribute(48, "Disabled", string.IsNullOrEmpty(ChangeItemsItemName) || string.IsNullOrEmpty(ChangeItemsAccIdOrName) || IsDataLoading);
            // The lambda reads the three fields when the button is clicked, not when it is
            // rendered, so later edits are included.
            builder.AddAttribute(49, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeUserItems(ChangeItemsAccIdOrName, ChangeItemsItemName, ChangeItemsItemQuantity)));
            builder.AddAttribute(50, "Text", "Execute");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "row mt-4");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col");
            builder.OpenComponent<RadzenButton>(55);
            builder.AddAttribute(56, "Style", "width:100%;");
            // Burning needs only an account. The click opens a confirmation dialog, and no request
            // is sent until the user answers Yes.
            builder.AddAttribute(57, "Disabled", string.IsNullOrEmpty(ChangeItemsAccIdOrName) || IsDataLoading);
            builder.AddAttribute(58, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowBurnAllItemsConfirmationDialog));
            builder.AddAttribute(59, "Text", "Burn all user items");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildGetItemsCard(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h4 class=\"mb-4 \" style=\"text-align:center;\">Get items from user</h4>");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row");

            // account
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-sm-12 col-md-4");
            BuildCaption(builder, 5, "Enter accountId or nickname:");
            builder.OpenComponent<RadzenAutoComplete>(6);
            builder.AddAttribute(7, "Disabled", IsDataLoading);
            builder.AddAttribute(8, "Data", allNicknames);
            builder.AddAttribute(9, "TextProperty", "Nickname");
            builder.AddAttribute(10, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(11, "Value", GetItemsAccIdOrName);
            builder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => GetItemsAccIdOrName = value));
            builder.AddAttribute(13, "ValueExpression", (Expression<Func<string>>)(() => GetItemsAccIdOrName));
            builder.CloseComponent();
            builder.CloseElement();

            // category
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-sm-12 col-md-4");
            BuildCaption(builder, 16, "Select items category:");
            builder.OpenComponent<RadzenDropDown<string>>(17);
            builder.AddAttribute(18, "Disabled", IsDataLoading);
            builder.AddAttribute(19, "AllowClear", true);
            builder.AddAttribute(20, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(21, "AllowFiltering", true);
            builder.AddAttribute(22, "Class", "w-100");
            builder.AddAttribute(23, "Placeholder", "Select category...");
            builder.AddAttribute(24, "Data", allCategories);
            // Converts the selection to text. Clearing the dropdown passes null, and the ?.
            // operator keeps that as null.
            builder.AddAttribute(25, "Change", EventCallback.Factory.Create<object>(this, args => GetItemsCategory = args?.ToString()));
            builder.CloseComponent();
            builder.CloseElement();

            // action
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "col-sm-12 col-md-4");
            BuildCaption(builder, 28, "Get items:");
            builder.OpenComponent<RadzenButton>(29);
            // Both the account and a category must be non-empty, so the category's "All" default
            // in GetUserItemsByCategory is never used from this button.
            builder.AddAttribute(30, "Disabled", string.IsNullOrEmpty(GetItemsAccIdOrName) || string.IsNullOrEmpty(GetItemsCategory) || IsDataLoading);
            builder.AddAttribute(31, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => GetUserItemsByCategory(GetItemsAccIdOrName, GetItemsCategory)));
            builder.AddAttribute(32, "Text", "Get Items");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // The grid shows 100 rows per page and filters and sorts on the client over the list
            // already fetched. Its loading spinner follows IsDataLoading.
            builder.OpenComponent<RadzenDataGrid<PlayerItem>>(33);
            builder.AddAttribute(34, "IsLoading", IsDataLoading);
            builder.AddAttribute(35, "Data", UserItems);
            builder.AddAttribute(36, "PageSize", 100);
            builder.AddAttribute(37, "AllowColumnResize", true);
            builder.AddAttribute(38, "AllowFiltering", true);
            builder.AddAttribute(39, "FilterMode", FilterMode.SimpleWithMenu);
            builder.AddAttribute(40, "AllowPaging", true);
            builder.AddAttribute(41, "AllowSorting", true);
            builder.AddAttribute(42, "Columns", (RenderFragment)(columns =>
            {
                // Each column sits in its own region numbered 0 to 3, so the repeated inner
                // sequence numbers 0 to 2 inside BuildItemColumn stay distinct.
                BuildItemColumn(columns, 0, "Name");
                BuildItemColumn(columns, 1, "DisplayName");
                BuildItemColumn(columns, 2, "Category");
                BuildItemColumn(columns, 3, "Quantity");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The caller reserves one sequence number for the whole caption, and the region restarts
        /// numbering inside it. For example, a caller passes 5, and the text component inside uses
        /// 0 to 5 without colliding with the caller's 6.
        /// </summary>
        private static void BuildCaption(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<RadzenText>(0);
            builder.AddAttribute(1, "TextStyle", TextStyle.Subtitle2);
            builder.AddAttribute(2, "TagName", TagName.H3);
            builder.AddAttribute(3, "Class", "w-100");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The same string serves as the bound PlayerItem property and the header. For example,
        /// "DisplayName" binds that property and is also shown as the column title.
        /// </summary>
        private static void BuildItemColumn(RenderTreeBuilder builder, int sequence, string property)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<RadzenDataGridColumn<PlayerItem>>(0);
            builder.AddAttribute(1, "Property", property);
            builder.AddAttribute(2, "Title", property);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Sets the 2FA flag, loads the permissions, and fetches the lookup lists only when one of
        /// the two item-management flags is present.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                Is2FaPassed = false;

                permissionsToView = await PermissionService.GetPermissions();

                if (permissionsToView.HasFlag(ControlPanelPermission.ItemMgmtEnable) || permissionsToView.HasFlag(ControlPanelPermission.ItemMgmtView))
                {
                    await GetAllCategoryNames();
                }
            }
            catch (Exception ex)
            {
                // Only logged, so a failed permission fetch leaves the page with no message other
                // than the default permission branch.
                logger.LogError("[ERROR] /itemmanagement err: " + ex.Message);
            }
        }

        /// <summary>
        /// The check passes only when the backend answers 200 and the body deserializes to true.
        /// Any other outcome throws and is caught below, so the dialog stays open with the reason
        /// shown.
        /// </summary>
        private async Task SubmitItemChange2Fa()
        {
            try
            {
                Negative2FAResultMsg = "";

                // An empty code fails here, before any network request.
                if (string.IsNullOrEmpty(Current2FaCode))
                {

                    throw new Exception("Incorrect auth code");
                }

                string gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                string token = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    var response = await cli.GetAsync($"{gameServerUrl}/twofactorauthcontrolpanelwhitelist/check-2fa-useritemmanagement-account-code?code={Current2FaCode}");
                    var serverResult = await response.Content.ReadAsStringAsync();

                    // On a status other than 200, the response body becomes the error text when
                    // there is one. Otherwise a generic "Incorrect auth code" is used.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // Error
                        if (!string.IsNullOrEmpty(serverResult))
                        {
                            throw new Exception(serverResult);
                        }
                        else
                        {
                            throw new Exception($"Incorrect auth code");
                        }
                    };

                    // The body must be a JSON boolean. For example, "true" passes, "false" fails
                    // the check below, and a body that is not a boolean throws from Json.NET into
                    // the same catch.
                    bool isCodeCorrect = JsonConvert.DeserializeObject<bool>(serverResult);

                    if (!isCodeCorrect)
                    {
                        throw new Exception($"Incorrect auth code");
                    }

                    // The code is cleared and the dialog is closed before the flag is set. The
                    // page re-render that follows this event handler then shows the management
                    // cards.
                    Current2FaCode = string.Empty;
                    DialogService.Close(true);

                    Is2FaPassed = true;

                }

            }
            catch (Exception ex)
            {
                // DialogService.Refresh re-renders the open dialog, so its red label picks up the
                // new message without reopening the dialog.
                Negative2FAResultMsg = ex.Message;
                DialogService.Refresh();
            }
        }

        /// <summary>
        /// The content lambda runs again on every dialog render. That is why Refresh in
        /// SubmitItemChange2Fa updates the error label and the text box value.
        /// </summary>
        private async Task ShowItemChange2FaDialog()
        {
            await DialogService.OpenAsync("2FA Authenticator", ds => builder =>
            {
                builder.OpenComponent<RadzenCard>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(2, "div");
                    card.AddAttribute(3, "class", "row ");
                    card.OpenElement(4, "div");
                    card.AddAttribute(5, "class", "col-md-12");
                    card.OpenComponent<RadzenLabel>(6);
                    card.AddAttribute(7, "Text", Negative2FAResultMsg);
                    card.AddAttribute(8, "style", "text-align:center; font-weight: bold; color: #db1212");
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();

                    card.OpenElement(9, "div");
                    card.AddAttribute(10, "class", "row ");
                    card.OpenElement(11, "div");
                    card.AddAttribute(12, "class", "col-md-12");
                    card.OpenComponent<RadzenTextBox>(13);
                    // The boxed value is cast so that it matches the text box's long? MaxLength
                    // parameter, which limits input to six characters.
                    card.AddAttribute(14, "MaxLength", (long?)6);
                    card.AddAttribute(15, "Disabled", IsDataLoading);
                    card.AddAttribute(16, "Placeholder", "Put code here...");
                    card.AddAttribute(17, "Class", "w-100 mb-4");
                    card.AddAttribute(18, "Value", Current2FaCode);
                    card.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Current2FaCode = value));
                    card.AddAttribute(20, "ValueExpression", (Expression<Func<string>>)(() => Current2FaCode));
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();

                    card.OpenElement(21, "div");
                    card.AddAttribute(22, "class", "row");
                    card.OpenElement(23, "div");
                    card.AddAttribute(24, "class", "col");
                    card.OpenComponent<RadzenButton>(25);
                    card.AddAttribute(26, "Disabled", IsDataLoading);
                    card.AddAttribute(27, "Text", "Cancel");
                    // Cancel clears the code and the error so the next open starts clean. It
                    // closes with false and leaves Is2FaPassed unchanged.
                    card.AddAttribute(28, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Current2FaCode = string.Empty; Negative2FAResultMsg = string.Empty; ds.Close(false); }));
                    card.AddAttribute(29, "ButtonStyle", ButtonStyle.Secondary);
                    card.AddAttribute(30, "Style", "display: inline-block; margin-left: 10px; margin-right: 50%;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.OpenElement(31, "div");
                    card.AddAttribute(32, "class", "col");
                    card.OpenComponent<RadzenButton>(33);
                    card.AddAttribute(34, "Disabled", IsDataLoading);
                    card.AddAttribute(35, "Text", "Submit");
                    // Submit runs SubmitItemChange2Fa. On success that method closes this dialog
                    // itself.
                    card.AddAttribute(36, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitItemChange2Fa));
                    card.AddAttribute(37, "Style", "display: inline-block; margin-left: 50%; margin-right: 10px;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();
                }));
                builder.CloseComponent();
            },
            options: new DialogOptions() { Style = "margin-right: 25%" });
        }

        /// <summary>
        /// The dialog closes before the request starts, so it is gone while the burn runs. The
        /// account comes from ChangeItemsAccIdOrName as it stands at the moment of confirmation.
        /// </summary>
        private async Task BurnAllItemsConfirmationDialogOnSubmit()
        {
            DialogService.Close(true);
            await BurnAllUserItems(ChangeItemsAccIdOrName);
        }

        /// <summary>
        /// "No" only closes the dialog with false. "Yes" goes through
        /// BurnAllItemsConfirmationDialogOnSubmit.
        /// </summary>
        private async Task ShowBurnAllItemsConfirmationDialog()
        {
            await DialogService.OpenAsync("Burn confirmation", ds => builder =>
            {
                builder.OpenComponent<RadzenCard>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(2, "div");
                    card.AddAttribute(3, "class", "row mb-4");
                    card.OpenComponent<RadzenLabel>(4);
                    card.AddAttribute(5, "Text", "Are you sure?");
                    card.AddAttribute(6, "style", "text-align:center; font-weight: bold; color: black");
                    card.CloseComponent();
                    card.CloseElement();

                    card.OpenElement(7, "div");
                    card.AddAttribute(8, "class", "row");
                    card.OpenElement(9, "div");
                    card.AddAttribute(10, "class", "col");
                    card.OpenComponent<RadzenButton>(11);
                    card.AddAttribute(12, "Text", "No");
                    card.AddAttribute(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ds.Close(false)));
                    card.AddAttribute(14, "ButtonStyle", ButtonStyle.Secondary);
                    card.AddAttribute(15, "Style", "display: inline-block; margin-left: 10px; margin-right: 50%;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.OpenElement(16, "div");
                    card.AddAttribute(17, "class", "col");
                    card.OpenComponent<RadzenButton>(18);
                    card.AddAttribute(19, "Text", "Yes");
                    card.AddAttribute(20, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, BurnAllItemsConfirmationDialogOnSubmit));
                    card.AddAttribute(21, "Style", "display: inline-block; margin-left: 50%; margin-right: 10px;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();
                }));
                builder.CloseComponent();
            },
            options: new DialogOptions() { Style = "margin-right: 25%; max-width: 450px" });
        }

        /// <summary>
        /// One request returns categories, item names and nicknames together. On 200 all three
        /// lists are filled. A non-200 answer with a body becomes the negative message, and one
        /// with an empty body just returns, leaving the lists as they were.
        /// </summary>
        private async Task GetAllCategoryNames()
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();

                string gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                string token = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = await cli.GetAsync($"{gameServerUrl}/useritemmanagement/getcategoriesitemsnicks");
                    var serverResult = await response.Content.ReadAsStringAsync();

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Success
                        GetCategoriesItemsNicksDto categoriesItemsNicks = JsonConvert.DeserializeObject<GetCategoriesItemsNicksDto>(serverResult);

                        // "All" is appended to the end of the category list received. Choosing it
                        // sends category=All to the items query.
                        categoriesItemsNicks.Categories.Add("All");

                        allCategories = categoriesItemsNicks.Categories;
                        allItems = categoriesItemsNicks.Items;
                        // Select is deferred, so this sequence is projected again each time it is
                        // enumerated and yields new NicknameGameStats objects on each pass.
                        allNicknames = categoriesItemsNicks.Nicknames
                            .Select(x => new NicknameGameStats() { Nickname = x });

                        IsDataLoading = false;
                    }
                    else
                    {
                        // Error
                        if (!string.IsNullOrEmpty(serverResult))
                        {
                            throw new Exception(serverResult);
                        }
                        else
                        {
                            IsDataLoading = false;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /itemmanagement err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Unlike the other calls, this one ignores the HTTP status and reads the body as an
        /// OperationResult, using IsError to decide. Both values are trimmed and escaped, so " Bob
        /// " is sent as "Bob".
        /// </summary>
        private async Task GetUserItemsByCategory(string accIdOrName, string category = "All")
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();

                string gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                string token = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    var response = await cli.GetAsync($"{gameServerUrl}/useritemmanagement/getuseritemsbycategory?accIdOrName={Uri.EscapeDataString(accIdOrName.Trim())}&category={Uri.EscapeDataString(category.Trim())}");
                    var serverResult = await response.Content.ReadAsStringAsync();

                    // A body that is not a valid OperationResult, or any other exception here,
                    // falls into the catch. That clears the loading state and shows the exception
                    // text.
                    var data = JsonConvert.DeserializeObject<OperationResult<List<PlayerItem>>>(serverResult);

                    if (!data.IsError)
                    {
                        // Success

                        UserItems = data.Data;

                        IsDataLoading = false;
                    }
                    else
                    {
                        // Error
                        throw new Exception(data.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[ERROR] /itemmanagement {accIdOrName}:{category}. Err: {ex.Message}");
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Sets both busy flags, sends the account, item name and quantity as query values, and
        /// treats only a 200 status as success. The grid is not refreshed afterwards.
        /// </summary>
        private async Task ChangeUserItems(string accIdOrName, string item, decimal quantity)
        {
            try
            {
                IsDataLoading = true;
                IsItemsChanging = true;
                Messages.ClearResultMsgs();

                string gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                string token = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The decimal goes in with the invariant '.' whatever the user's culture, while
                    // the account and item are trimmed and escaped.
                    var response = await cli.GetAsync($"{gameServerUrl}/useritemmanagement/changeitemsquantity?accIdOrName={Uri.EscapeDataString(accIdOrName.Trim())}&itemName={Uri.EscapeDataString(item.Trim())}&quantity={quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    var serverResult = await response.Content.ReadAsStringAsync();

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Success
                        Messages.PositiveMessage = "Items amount successfully changed";
                        IsDataLoading = false;
                        IsItemsChanging = false;
                    }
                    else
                    {
                        // Error
                        if (!string.IsNullOrEmpty(serverResult))
                        {
                            // The backend's body, when present, is shown to the user as the error
                            // text.
                            throw new Exception(serverResult);
                        }
                        else
                        {
                            // With no body, the message lists the inputs, so the log and the
                            // message still identify the request.
                            throw new Exception($"Error while changing user items. account: {accIdOrName};item: {item};quantity: {quantity}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /itemmanagement. Err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
                IsItemsChanging = false;
            }
        }

        /// <summary>
        /// Follows the same steps as ChangeUserItems but sends only the trimmed, escaped account.
        /// It is reached only through the Yes button in the confirmation dialog.
        /// </summary>
        private async Task BurnAllUserItems(string accIdOrName)
        {
            try
            {
                IsDataLoading = true;
                IsItemsChanging = true;
                Messages.ClearResultMsgs();

                string gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                string token = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = await cli.GetAsync($"{gameServerUrl}/useritemmanagement/burnalluseritems?accIdOrName={Uri.EscapeDataString(accIdOrName.Trim())}");
                    var serverResult = await response.Content.ReadAsStringAsync();

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Success
                        Messages.PositiveMessage = "Items burned successfully";
                        IsDataLoading = false;
                        IsItemsChanging = false;
                    }
                    else
                    {
                        // Error
                        if (!string.IsNullOrEmpty(serverResult))
                        {
                            // A non-200 answer with a body uses that body as the error text. With
                            // an empty body, the fallback message names the account.
                            throw new Exception(serverResult);
                        }
                        else
                        {
                            throw new Exception($"Error while burning user items. account: {accIdOrName};");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The shared catch turns both busy flags off again, so the inputs become usable
                // after a failure.
                logger.LogError("[ERROR] /itemmanagement. Err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
                IsItemsChanging = false;
            }
        }
    }
}
#pragma warning restore BL0005
