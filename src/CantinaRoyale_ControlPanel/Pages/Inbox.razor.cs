/*
 * Builds the control-panel page that composes a new inbox message or edits an existing one, with
 * its recipients and optional rewards. OnInitializedAsync checks the caller's permissions and
 * loads the reward pools and items. When the route carries an Id it also loads the stored message.
 * The hand-written render tree binds every input straight to the Message entity and to the page's
 * own fields, and collects recipients and rewards in lists shown in two Radzen grids. Saving goes
 * through a confirmation dialog that calls SendMessages, which checks recipients against the
 * backend, shapes Message and posts it. All outcomes are reported through the shared Messages
 * object, and IsDataLoading disables the inputs while a load runs.
 */
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using Common.Data.Entities;
using Common.Dto.Inbox;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net;
using VerkoSdk;
using Newtonsoft.Json;
using InboxMessage = Common.Data.Entities.InboxMessage;
using VerkoSdk.ApiModels;

namespace CantinaRoyale_ControlPanel.Pages
{
    /// <summary>
    /// An optional Id segment binds to the Id parameter. With no segment the page composes a new
    /// message; with one it loads that message for editing.
    /// </summary>
    [Route("/inbox/{Id?}")]
    public class Inbox : ComponentBase
    {
        #region injections
        /// <summary>
        /// Used to leave the page: to the root when permissions are missing, and to the inbox list
        /// on a confirmed discard.
        /// </summary>
        [Inject]
        private NavigationManager nav { get; set; }

        /// <summary>
        /// Opens the save and discard confirmations. The RadzenDialog placed near the top of the
        /// render tree is where those dialogs appear.
        /// </summary>
        [Inject]
        private DialogService DialogService { get; set; }

        /// <summary>
        /// Supplies the permission flags that gate both viewing this page and sending enabled
        /// messages that carry rewards.
        /// </summary>
        [Inject]
        private PermissionService PermissionService { get; set; }

        /// <summary>
        /// Receives an error line from every failing backend call, and the send result as a
        /// warning.
        /// </summary>
        [Inject]
        private ILogger<Inbox> logger { get; set; }

        /// <summary>
        /// Each backend call reads the ID token from here and sends it as a bearer token.
        /// </summary>
        [Inject]
        private TokenService TokenService { get; set; }

        /// <summary>
        /// Read for the Domains:Control_Panel_Backend_Url value that prefixes every backend request
        /// on this page.
        /// </summary>
        [Inject]
        private IConfiguration Configuration { get; set; }
        #endregion

        #region fields

        private static readonly List<string> Localizations = new List<string> { "EN", "FR", "IT", "GE", "ES", "BR", "RU" };

        /// <summary>
        /// Raw route value. The route has no type constraint, so a non-numeric value still reaches
        /// OnInitializedAsync, which reports it instead of loading. It also appears in error log
        /// lines.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        /// <summary>
        /// Shared result sink: every handler writes its positive or negative text here, and
        /// ResultMessageComponent shows it on the next render.
        /// </summary>
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();

        /// <summary>
        /// True until an Id is supplied. It picks the save button's style and text and the wording
        /// of the save dialog's title.
        /// </summary>
        private bool IsNewInbox { get; set; } = true;

        /// <summary>
        /// Starts with empty lists so the render tree can read their counts before the backend
        /// answers. A failed load leaves them empty, which keeps both autocompletes disabled
        /// because nothing on this page loads them again.
        /// </summary>
        private RewardsPoolsAndItems RewardPoolsAndItems { get; set; } = new() { RewardsPools = new(), Items = new() };

        /// <summary>
        /// Filled by component reference capture during rendering. The add and delete handlers call
        /// InsertRow and Reload on these grids, so they rely on the grids having rendered at least
        /// once.
        /// </summary>
        private RadzenDataGrid<AccountNickname> AccountsGrid { get; set; }
        private RadzenDataGrid<InboxMessageReward> InboxRewardGrid { get; set; }


        /// <summary>
        /// The entity that all message inputs bind to and that SendMessages posts. The render tree
        /// reads InboxMessageRewards.Count, so that collection must not be null, also on a message
        /// loaded from the backend.
        /// </summary>
        private InboxMessage Message { get; set; } = new();

        /// <summary>
        /// Recipients shown in the accounts grid. Entries added by hand carry only an account id or
        /// only a nickname until ValidateAccounts replaces them with backend matches. An empty list
        /// means the message goes to all users.
        /// </summary>
        private List<AccountNickname> AccountsToSend = new();
        /// <summary>
        /// Raw text from the account id box. A comma makes it a batch, which AddAccountIdToList
        /// splits on.
        /// </summary>
        private string SelectedAccountId { get; set; } = "";
        private string SelectedNickname { get; set; } = "";

        /// <summary>
        /// Raw inputs of the reward card. RewardItem and RewardAmount are comma-separated lists
        /// that must line up by position.
        /// </summary>
        private string RewardPool { get; set; } = "";
        private string RewardItem { get; set; } = "";
        private string RewardAmount { get; set; } = "";

        /// <summary>
        /// Choose between a localization template id and free text for the title and for the
        /// content. SendMessages nulls out whichever value of each pair is not in use.
        /// </summary>
        private bool UseTitleTemplate { get; set; } = false;
        private bool UseContentTemplate { get; set; } = false;

        /// <summary>
        /// Comma-separated template parameters, edited only in templated content mode and split and
        /// trimmed on send. It is not filled from a loaded message.
        /// </summary>
        private string Params { get; set; } = "";

        /// <summary>
        /// While true, the inputs and grid buttons are disabled and a loading notice is shown above
        /// the form.
        /// </summary>
        private bool IsDataLoading { get; set; } = false;
        #endregion

        #region Diag
        /// <summary>
        /// Hold the values returned by DialogService.OpenAsync for the two confirmations.
        /// </summary>
        private object SaveDialog { get; set; }
        private object DiscardDialog { get; set; }
        #endregion
        /// <summary>
        /// Permission flags read once in OnInitializedAsync and checked again in SendMessages.
        /// </summary>
        private ControlPanelPermission PermissionsToView { get; set; }

        /// <summary>
        /// Builds the markup in code rather than from a template. The integer passed with each call
        /// is a sequence number that Blazor uses to diff renders, so each one must stay a fixed
        /// literal and be unique within its builder or fragment. Every value is read from the
        /// component's fields at render time. Each input writes back through a ValueChanged
        /// callback created with this component as receiver, so Blazor re-renders the page after
        /// each change.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Inbox</h3>\n");
            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Inbox")));
            builder.CloseComponent();
            // Host for the dialogs opened through DialogService in ConfirmSave and ConfirmDiscard.
            builder.OpenComponent<RadzenDialog>(4);
            builder.CloseComponent();
            builder.OpenComponent<AuthorizeView>(5);
            // The whole form sits in AuthorizeView's ChildContent, so it renders only for an
            // authorized user. The authentication state passed in is not read.
            builder.AddAttribute(6, "ChildContent", (RenderFragment<AuthenticationState>)(context => content =>
            {
                // Shows whatever positive and negative text the last handler left in Messages.
                content.OpenComponent<ResultMessageComponent>(7);
                content.AddAttribute(8, "Messages", Messages);
                content.CloseComponent();
                // Visible during the initial loads in OnInitializedAsync and while SendMessages
                // runs.
                if (IsDataLoading)
                {
                    content.AddMarkupContent(9, "<div style=\"color:darkorange\">Main data is loading...</div>");
                }
                content.OpenElement(10, "div");

                // recipients
                content.OpenElement(11, "div");
                content.AddAttribute(12, "class", "row");
                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "col-1 align-items-center d-flex");
                content.OpenComponent<RadzenLabel>(15);
                content.AddAttribute(16, "Text", "To:");
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(17, "div");
                content.AddAttribute(18, "class", "col d-flex flex-column");

                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "col my-3");
                content.AddMarkupContent(21, "<div>AccountId:</div>");
                content.OpenElement(22, "div");
                content.AddAttribute(23, "class", "row");
                content.OpenElement(24, "div");
                content.AddAttribute(25, "class", "col-md-5 mt-2");
                content.OpenComponent<RadzenTextBox>(26);
                content.AddAttribute(27, "Disabled", IsDataLoading);
                content.AddAttribute(28, "Value", SelectedAccountId);
                // ValueChanged together with ValueExpression gives the same two-way binding as
                // bind-Value in markup, keeping SelectedAccountId in step with the box.
                content.AddAttribute(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedAccountId = value));
                content.AddAttribute(30, "ValueExpression", (Expression<Func<string>>)(() => SelectedAccountId));
                content.CloseComponent();
                content.CloseElement();
                content.OpenComponent<RadzenButton>(31);
                content.AddAttribute(32, "ButtonType", ButtonType.Submit);
                content.AddAttribute(33, "Icon", "add");
                // Passes the current box text. An empty box only produces an error message in the
                // handler.
                content.AddAttribute(34, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAccountIdToList(SelectedAccountId)));
                // The label only reflects whether a comma is present. That comma is the same
                // separator AddAccountIdToList splits on.
                content.AddAttribute(35, "Text", SelectedAccountId.Contains(',') ? "Add batch to list" : "Add to list");
                content.AddAttribute(36, "class", "col");
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(37, "div");
                content.AddAttribute(38, "class", "col my-3");
                content.AddMarkupContent(39, "<div>Nickname:</div>");
                content.OpenElement(40, "div");
                content.AddAttribute(41, "class", "row");
                content.OpenElement(42, "div");
                content.AddAttribute(43, "class", "col-md-5 mt-2");
                content.OpenComponent<RadzenTextBox>(44);
                content.AddAttribute(45, "Disabled", IsDataLoading);
                content.AddAttribute(46, "Value", SelectedNickname);
                content.AddAttribute(47, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedNickname = value));
                content.AddAttribute(48, "ValueExpression", (Expression<Func<string>>)(() => SelectedNickname));
                content.CloseComponent();
                content.CloseElement();
                content.OpenComponent<RadzenButton>(49);
                content.AddAttribute(50, "ButtonType", ButtonType.Submit);
                content.AddAttribute(51, "Icon", "add");
                // Nicknames go through the same batch path as account ids. They are entered
                // without an id and resolved later by ValidateAccounts.
                content.AddAttribute(52, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddNicknameToList(SelectedNickname)));
                content.AddAttribute(53, "Text", SelectedNickname.Contains(',') ? "Add batch to list" : "Add to list");
                content.AddAttribute(54, "class", "col");
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(55, "div");
                content.AddAttribute(56, "class", "col mb-2");
                content.OpenComponent<RadzenDataGrid<AccountNickname>>(57);
                // Grid rows are the entries of AccountsToSend, 100 to a page, with filtering,
                // sorting and column resizing turned on.
                content.AddAttribute(58, "Data", AccountsToSend);
                content.AddAttribute(59, "IsLoading", IsDataLoading);
                content.AddAttribute(60, "ColumnWidth", "200px");
                content.AddAttribute(61, "PageSize", 100);
                content.AddAttribute(62, "FilterPopupRenderMode", PopupRenderMode.Initial);
                content.AddAttribute(63, "FilterMode", FilterMode.SimpleWithMenu);
                content.AddAttribute(64, "Style", "height:300px");
                content.AddAttribute(65, "AllowColumnResize", true);
                content.AddAttribute(66, "AllowFiltering", true);
                content.AddAttribute(67, "AllowPaging", true);
                content.AddAttribute(68, "AllowSorting", true);
                content.AddAttribute(69, "class", "rounded");
                content.AddAttribute(70, "HeaderTemplate", (RenderFragment)(header =>
                {
                    header.OpenComponent<RadzenButton>(71);
                    header.AddAttribute(72, "Disabled", IsDataLoading);
                    header.AddAttribute(73, "ButtonType", ButtonType.Submit);
                    header.AddAttribute(74, "Icon", "highlight_off");
                    header.AddAttribute(75, "Text", "Clear all");
                    // Clearing recipients empties the list, which turns the save action into a
                    // send to all accounts.
                    header.AddAttribute(76, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAllAccounts));
                    header.AddAttribute(77, "class", "ms-2");
                    header.CloseComponent();
                    header.OpenComponent<RadzenButton>(78);
                    header.AddAttribute(79, "Disabled", IsDataLoading);
                    header.AddAttribute(80, "ButtonType", ButtonType.Submit);
                    header.AddAttribute(81, "ButtonStyle", ButtonStyle.Success);
                    header.AddAttribute(82, "Text", "Validate Accounts");
                    // Resolves the half-filled entries against the backend and keeps only complete
                    // matches in the list.
                    header.AddAttribute(83, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ValidateAccounts));
                    header.CloseComponent();
                }));
                content.AddAttribute(84, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<RadzenDataGridColumn<AccountNickname>>(85);
                    columns.AddAttribute(86, "Title", "Account Id");
                    columns.AddAttribute(87, "Property", "AccountId");
                    columns.CloseComponent();
                    columns.OpenComponent<RadzenDataGridColumn<AccountNickname>>(88);
                    columns.AddAttribute(89, "Title", "Nickname");
                    columns.AddAttribute(90, "Property", "Nickname");
                    columns.CloseComponent();
                    columns.OpenComponent<RadzenDataGridColumn<AccountNickname>>(91);
                    columns.AddAttribute(92, "Width", "50px");
                    columns.AddAttribute(93, "Template", (RenderFragment<AccountNickname>)(account => cell =>
                    {
                        cell.OpenComponent<RadzenButton>(94);
                        cell.AddAttribute(95, "Disabled", IsDataLoading);
                        cell.AddAttribute(96, "ButtonType", ButtonType.Submit);
                        cell.AddAttribute(97, "Icon", "playlist_remove");
                        // Each row's button captures its own entry, so removal works on that exact
                        // object.
                        cell.AddAttribute(98, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAccountRow(account)));
                        cell.AddAttribute(99, "class", "col-1");
                        cell.CloseComponent();
                    }));
                    columns.CloseComponent();
                }));
                // Stores the rendered grid instance in AccountsGrid for the handlers that insert
                // rows and reload it.
                content.AddComponentReferenceCapture(100, grid => AccountsGrid = (RadzenDataGrid<AccountNickname>)grid);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                // type and template switches
                content.OpenElement(101, "div");
                content.AddAttribute(102, "class", "row mb-2");
                content.OpenElement(103, "div");
                content.AddAttribute(104, "class", "col align-items-center d-flex");
                content.AddMarkupContent(105, "<div>Type:</div>");
                content.OpenComponent<RadzenDropDown<InboxMessageType>>(106);
                // Offers every value of InboxMessageType. The selection is written straight to
                // Message.Type.
                content.AddAttribute(107, "Data", Enum.GetValues(typeof(InboxMessageType)).Cast<InboxMessageType>());
                content.AddAttribute(108, "class", "mx-2");
                content.AddAttribute(109, "Value", Message.Type);
                content.AddAttribute(110, "ValueChanged", EventCallback.Factory.Create<InboxMessageType>(this, value => Message.Type = value));
                content.AddAttribute(111, "ValueExpression", (Expression<Func<InboxMessageType>>)(() => Message.Type));
                // The dropdown hands each item to the template as dynamic, so it is cast back to
                // the enum and rendered as its text.
                content.AddAttribute(112, "Template", (RenderFragment<dynamic>)(type => item => item.AddContent(113, (InboxMessageType)type)));
                content.CloseComponent();

                // These switches only decide which input is shown below. Both the template id and
                // the free text stay in Message until SendMessages clears the unused one.
                content.OpenComponent<RadzenSelectBar<bool>>(114);
                content.AddAttribute(115, "class", "ms-auto mx-2");
                content.AddAttribute(116, "Value", UseTitleTemplate);
                content.AddAttribute(117, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UseTitleTemplate = value));
                content.AddAttribute(118, "ValueExpression", (Expression<Func<bool>>)(() => UseTitleTemplate));
                content.AddAttribute(119, "Items", (RenderFragment)(items =>
                {
                    items.OpenComponent<RadzenSelectBarItem>(120);
                    items.AddAttribute(121, "Text", "Templated Title");
                    items.AddAttribute(122, "Value", true);
                    items.CloseComponent();
                    items.OpenComponent<RadzenSelectBarItem>(123);
                    items.AddAttribute(124, "Text", "Custom Title");
                    items.AddAttribute(125, "Value", false);
                    items.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<RadzenSelectBar<bool>>(126);
                content.AddAttribute(127, "class", "ms-auto mx-2");
                content.AddAttribute(128, "Value", UseContentTemplate);
                content.AddAttribute(129, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UseContentTemplate = value));
                content.AddAttribute(130, "ValueExpression", (Expression<Func<bool>>)(() => UseContentTemplate));
                content.AddAttribute(131, "Items", (RenderFragment)(items =>
                {
                    items.OpenComponent<RadzenSelectBarItem>(132);
                    items.AddAttribute(133, "Text", "Templated Content");
                    items.AddAttribute(134, "Value", true);
                    items.CloseComponent();
                    items.OpenComponent<RadzenSelectBarItem>(135);
                    items.AddAttribute(136, "Text", "Custom Content");
                    items.AddAttribute(137, "Value", false);
                    items.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                // title
                content.OpenElement(138, "div");
                content.AddAttribute(139, "class", "row mb-2");
                content.OpenElement(140, "div");
                content.AddAttribute(141, "class", "col align-items-center d-flex");
                // The template id and the free title are separate fields, so switching back and
                // forth keeps what was typed into each.
                if (UseTitleTemplate)
                {
                    content.OpenComponent<RadzenLabel>(142);
                    content.AddAttribute(143, "class", "mx-2");
                    content.AddAttribute(144, "Text", "Template:");
                    content.CloseComponent();
                    content.OpenComponent<RadzenTextBox>(145);
                    content.AddAttribute(146, "Disabled", IsDataLoading);
                    content.AddAttribute(147, "style", "width: 100%;");
                    content.AddAttribute(148, "Name", "TitleLocId");
                    content.AddAttribute(149, "Placeholder", "Title localization template id...");
                    content.AddAttribute(150, "Value", Message.TitleLocId);
                    content.AddAttribute(151, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Message.TitleLocId = value));
                    content.AddAttribute(152, "ValueExpression", (Expression<Func<string>>)(() => Message.TitleLocId));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<RadzenTextBox>(153);
                    content.AddAttribute(154, "Disabled", IsDataLoading);
                    content.AddAttribute(155, "style", "width: 100%;");
                    content.AddAttribute(156, "Name", "Title");
                    content.AddAttribute(157, "Placeholder", "Title...");
                    content.AddAttribute(158, "Value", Message.Title);
                    content.AddAttribute(159, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Message.Title = value));
                    content.AddAttribute(160, "ValueExpression", (Expression<Func<string>>)(() => Message.Title));
                    content.CloseComponent();
                }
                content.CloseElement();
                content.CloseElement();

                // content
                content.OpenElement(161, "div");
                content.AddAttribute(162, "class", "row mb-2");
                content.OpenElement(163, "div");
                content.AddAttribute(164, "class", "align-items-center d-flex");
                // In templated mode the content id and the Params box are shown. In free-text mode
                // a ten-row text area edits Message.Content instead.
                if (UseContentTemplate)
                {
                    content.OpenComponent<RadzenLabel>(165);
                    content.AddAttribute(166, "class", "mx-2");
                    content.AddAttribute(167, "Text", "Template:");
                    content.CloseComponent();
                    content.OpenComponent<RadzenTextBox>(168);
                    content.AddAttribute(169, "class", "col-md-6");
                    content.AddAttribute(170, "Disabled", IsDataLoading);
                    content.AddAttribute(171, "Name", "ContentLocId");
                    content.AddAttribute(172, "Placeholder", "Content localization template id...");
                    content.AddAttribute(173, "Value", Message.ContentLocId);
                    content.AddAttribute(174, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Message.ContentLocId = value));
                    content.AddAttribute(175, "ValueExpression", (Expression<Func<string>>)(() => Message.ContentLocId));
                    content.CloseComponent();
                    content.OpenComponent<RadzenLabel>(176);
                    content.AddAttribute(177, "class", "ms-auto mx-2");
                    content.AddAttribute(178, "Text", "Params:");
                    content.CloseComponent();
                    content.OpenComponent<RadzenTextBox>(179);
                    content.AddAttribute(180, "class", "col=md-5");
                    content.AddAttribute(181, "Disabled", IsDataLoading);
                    content.AddAttribute(182, "Name", "Params");
                    content.AddAttribute(183, "Placeholder", "Params...");
                    content.AddAttribute(184, "Value", Params);
                    content.AddAttribute(185, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Params = value));
                    content.AddAttribute(186, "ValueExpression", (Expression<Func<string>>)(() => Params));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<RadzenTextArea>(187);
                    content.AddAttribute(188, "Disabled", IsDataLoading);
                    content.AddAttribute(189, "Rows", 10);
                    content.AddAttribute(190, "style", "width: 100%;");
                    content.AddAttribute(191, "Name", "Content");
                    content.AddAttribute(192, "Placeholder", "Text...");
                    content.AddAttribute(193, "Value", Message.Content);
                    content.AddAttribute(194, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Message.Content = value));
                    content.AddAttribute(195, "ValueExpression", (Expression<Func<string>>)(() => Message.Content));
                    content.CloseComponent();
                }
                content.CloseElement();
                content.CloseElement();

                // dates, hyperlink and enabled flag
                content.OpenElement(196, "div");
                content.AddAttribute(197, "class", "row");
                content.OpenElement(198, "div");
                content.AddAttribute(199, "class", "col mb-2 align-items-center d-flex");
                content.AddMarkupContent(200, "<div>Date From:</div>");
                // Both pickers bind DateTime values straight to FromDateUTC and EndDateUTC.
                // Nothing on this page converts time zones or checks that the start comes before
                // the end.
                content.OpenComponent<RadzenDatePicker<DateTime>>(201);
                content.AddAttribute(202, "Disabled", IsDataLoading);
                content.AddAttribute(203, "ShowTime", true);
                content.AddAttribute(204, "ShowSeconds", true);
                content.AddAttribute(205, "HoursStep", "1");
                content.AddAttribute(206, "MinutesStep", "1");
                content.AddAttribute(207, "SecondsStep", "10");
                content.AddAttribute(208, "DateFormat", "MM/dd/yyyy HH:mm:ss");
                content.AddAttribute(209, "class", "mx-2");
                content.AddAttribute(210, "Value", Message.FromDateUTC);
                content.AddAttribute(211, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => Message.FromDateUTC = value));
                content.AddAttribute(212, "ValueExpression", (Expression<Func<DateTime>>)(() => Message.FromDateUTC));
                content.CloseComponent();
                content.AddMarkupContent(213, "<div>Date To:</div>");
                content.OpenComponent<RadzenDatePicker<DateTime>>(214);
                content.AddAttribute(215, "Disabled", IsDataLoading);
                content.AddAttribute(216, "ShowTime", true);
                content.AddAttribute(217, "ShowSeconds", true);
                content.AddAttribute(218, "HoursStep", "1");
                content.AddAttribute(219, "MinutesStep", "1");
                content.AddAttribute(220, "SecondsStep", "10");
                content.AddAttribute(221, "DateFormat", "MM/dd/yyyy HH:mm:ss");
                content.AddAttribute(222, "class", "mx-2");
                content.AddAttribute(223, "Value", Message.EndDateUTC);
                content.AddAttribute(224, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => Message.EndDateUTC = value));
                content.AddAttribute(225, "ValueExpression", (Expression<Func<DateTime>>)(() => Message.EndDateUTC));
                content.CloseComponent();
                content.AddMarkupContent(226, "<div>Hyperlink:</div>");
                content.OpenComponent<RadzenTextBox>(227);
                content.AddAttribute(228, "Disabled", IsDataLoading);
                content.AddAttribute(229, "class", "mx-2 col");
                content.AddAttribute(230, "Value", Message.Hyperlink);
                content.AddAttribute(231, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Message.Hyperlink = value));
                content.AddAttribute(232, "ValueExpression", (Expression<Func<string>>)(() => Message.Hyperlink));
                content.CloseComponent();
                // IsEnabled also takes part in the reward permission check in SendMessages: an
                // enabled message with rewards needs the with-rewards permission.
                content.OpenComponent<RadzenCheckBox<bool>>(233);
                content.AddAttribute(234, "class", "ms-auto mx-1");
                content.AddAttribute(235, "Name", "IsEnabledCheckBox");
                content.AddAttribute(236, "Value", Message.IsEnabled);
                content.AddAttribute(237, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Message.IsEnabled = value));
                content.AddAttribute(238, "ValueExpression", (Expression<Func<bool>>)(() => Message.IsEnabled));
                content.CloseComponent();
                content.OpenComponent<RadzenLabel>(239);
                content.AddAttribute(240, "Text", "IsEnabled");
                // Links the label to the checkbox through the Name given to that checkbox.
                content.AddAttribute(241, "Component", "IsEnabledCheckBox");
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                // rewards
                content.OpenElement(242, "div");
                content.AddAttribute(243, "class", "row");
                content.OpenElement(244, "div");
                content.AddAttribute(245, "class", "col");
                content.OpenComponent<RadzenPanel>(246);
                content.AddAttribute(247, "AllowCollapse", true);
                // The panel starts collapsed when the message has no rewards, as for a new
                // message.
                content.AddAttribute(248, "Collapsed", Message.InboxMessageRewards.Count == 0);
                content.AddAttribute(249, "HeaderTemplate", (RenderFragment)(header =>
                {
                    header.OpenComponent<RadzenText>(250);
                    header.AddAttribute(251, "TextStyle", TextStyle.H6);
                    header.AddAttribute(252, "Class", "rz-display-flex rz-align-items-center rz-m-0");
                    header.AddAttribute(253, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenComponent<RadzenIcon>(254);
                        text.AddAttribute(255, "Icon", "emoji_events");
                        text.AddAttribute(256, "class", "rz-mr-1");
                        text.CloseComponent();
                        text.AddMarkupContent(257, "<b>Rewards</b>");
                    }));
                    header.CloseComponent();
                }));
                content.AddAttribute(258, "ChildContent", (RenderFragment)(panel =>
                {
                    // The card holds the pool entry row, the item entry row and the rewards grid.
                    panel.OpenComponent<RadzenCard>(259);
                    panel.AddAttribute(260, "class", "rz-mt-4");
                    panel.AddAttribute(261, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenElement(262, "div");
                        card.AddAttribute(263, "class", "row");
                        card.OpenElement(264, "div");
                        card.AddAttribute(265, "class", "col d-flex flex-column");

                        card.OpenElement(266, "div");
                        card.AddAttribute(267, "class", "row");
                        card.OpenElement(268, "div");
                        card.AddAttribute(269, "class", "col-md-5 mt-2");
                        card.AddMarkupContent(270, "<div>Reward pool:</div>");
                        card.OpenComponent<RadzenAutoComplete>(271);
                        // Disabled until pools have loaded. After an empty or failed load it stays
                        // disabled, since nothing on this page reloads them.
                        card.AddAttribute(272, "Disabled", IsDataLoading || RewardPoolsAndItems.RewardsPools.Count == 0);
                        card.AddAttribute(273, "Data", RewardPoolsAndItems.RewardsPools);
                        card.AddAttribute(274, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
                        card.AddAttribute(275, "Value", RewardPool);
                        card.AddAttribute(276, "ValueChanged", EventCallback.Factory.Create<string>(this, value => RewardPool = value));
                        card.AddAttribute(277, "ValueExpression", (Expression<Func<string>>)(() => RewardPool));
                        card.CloseComponent();
                        card.CloseElement();
                        card.OpenComponent<RadzenButton>(278);
                        card.AddAttribute(279, "ButtonType", ButtonType.Submit);
                        card.AddAttribute(280, "Icon", "add");
                        card.AddAttribute(281, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddRewardPoolToList(RewardPool)));
                        // A comma in the pool text switches the label to batch mode, matching the
                        // split in AddRewardPoolToList.
                        card.AddAttribute(282, "Text", RewardPool.Contains(',') ? "Add batch to list" : "Add to list");
                        card.AddAttribute(283, "class", "col");
                        card.CloseComponent();
                        card.CloseElement();

                        card.OpenElement(284, "div");
                        card.AddAttribute(285, "class", "row mt-auto");
                        card.OpenElement(286, "div");
                        card.AddAttribute(287, "class", "col-md-5 mt-2");
                        card.AddMarkupContent(288, "<div>Item:</div>");
                        card.OpenComponent<RadzenAutoComplete>(289);
                        // Same rule as the pool box, based on the loaded item list.
                        card.AddAttribute(290, "Disabled", IsDataLoading || RewardPoolsAndItems.Items.Count == 0);
                        card.AddAttribute(291, "Data", RewardPoolsAndItems.Items);
                        card.AddAttribute(292, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
                        card.AddAttribute(293, "Value", RewardItem);
                        card.AddAttribute(294, "ValueChanged", EventCallback.Factory.Create<string>(this, value => RewardItem = value));
                        card.AddAttribute(295, "ValueExpression", (Expression<Func<string>>)(() => RewardItem));
                        card.CloseComponent();
                        card.AddMarkupContent(296, "<div>Amount:</div>");
                        card.OpenComponent<RadzenTextBox>(297);
                        card.AddAttribute(298, "Name", "Amount");
                        card.AddAttribute(299, "Value", RewardAmount);
                        card.AddAttribute(300, "ValueChanged", EventCallback.Factory.Create<string>(this, value => RewardAmount = value));
                        card.AddAttribute(301, "ValueExpression", (Expression<Func<string>>)(() => RewardAmount));
                        card.CloseComponent();
                        card.CloseElement();
                        card.OpenComponent<RadzenButton>(302);
                        card.AddAttribute(303, "ButtonType", ButtonType.Submit);
                        card.AddAttribute(304, "Icon", "add");
                        card.AddAttribute(305, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItemAmountToList(RewardItem, RewardAmount)));
                        // Batch mode here needs commas in both boxes, because items and amounts
                        // are paired by position.
                        card.AddAttribute(306, "Text", RewardItem.Contains(',') && RewardAmount.Contains(',') ? "Add batch to list" : "Add to list");
                        card.AddAttribute(307, "class", "col");
                        card.CloseComponent();
                        card.CloseElement();
                        card.CloseElement();

                        card.OpenElement(308, "div");
                        card.AddAttribute(309, "class", "col");
                        card.OpenComponent<RadzenDataGrid<InboxMessageReward>>(310);
                        // Rows are Message.InboxMessageRewards itself, so adds and deletes on that
                        // collection change what gets sent.
                        card.AddAttribute(311, "Data", Message.InboxMessageRewards);
                        card.AddAttribute(312, "IsLoading", IsDataLoading);
                        card.AddAttribute(313, "ColumnWidth", "200px");
                        card.AddAttribute(314, "PageSize", 100);
                        card.AddAttribute(315, "FilterPopupRenderMode", PopupRenderMode.Initial);
                        card.AddAttribute(316, "FilterMode", FilterMode.SimpleWithMenu);
                        card.AddAttribute(317, "Style", "height:300px");
                        card.AddAttribute(318, "AllowColumnResize", true);
                        card.AddAttribute(319, "AllowFiltering", true);
                        card.AddAttribute(320, "AllowPaging", true);
                        card.AddAttribute(321, "AllowSorting", true);
                        card.AddAttribute(322, "class", "rounded");
                        card.AddAttribute(323, "HeaderTemplate", (RenderFragment)(header =>
                        {
                            header.OpenComponent<RadzenButton>(324);
                            header.AddAttribute(325, "Disabled", IsDataLoading);
                            header.AddAttribute(326, "ButtonType", ButtonType.Submit);
                            header.AddAttribute(327, "Icon", "highlight_off");
                            header.AddAttribute(328, "Text", "Clear all");
                            header.AddAttribute(329, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAllRewards));
                            header.CloseComponent();
                        }));
                        card.AddAttribute(330, "Columns", (RenderFragment)(columns =>
                        {
                            columns.OpenComponent<RadzenDataGridColumn<InboxMessageReward>>(331);
                            columns.AddAttribute(332, "Title", "Item");
                            columns.AddAttribute(333, "Property", "ItemId");
                            columns.CloseComponent();
                            columns.OpenComponent<RadzenDataGridColumn<InboxMessageReward>>(334);
                            columns.AddAttribute(335, "Title", "Amount");
                            columns.AddAttribute(336, "Property", "Amount");
                            columns.AddAttribute(337, "Template", (RenderFragment<InboxMessageReward>)(reward => cell =>
                                cell.AddContent(338, string.IsNullOrEmpty(reward.RewardPoolId) ? (object)reward.Amount : "-")));
                            columns.CloseComponent();
                            columns.OpenComponent<RadzenDataGridColumn<InboxMessageReward>>(339);
                            columns.AddAttribute(340, "Title", "Reward Pool");
                            columns.AddAttribute(341, "Property", "RewardPoolId");
                            columns.CloseComponent();
                            columns.OpenComponent<RadzenDataGridColumn<InboxMessageReward>>(342);
                            columns.AddAttribute(343, "Width", "50px");
                            columns.AddAttribute(344, "Template", (RenderFragment<InboxMessageReward>)(reward => cell =>
                            {
                                cell.OpenComponent<RadzenButton>(345);
                                cell.AddAttribute(346, "Disabled", IsDataLoading);
                                cell.AddAttribute(347, "ButtonType", ButtonType.Submit);
                                cell.AddAttribute(348, "Icon", "playlist_remove");
                                cell.AddAttribute(349, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRewardRow(reward)));
                                cell.AddAttribute(350, "class", "col-1");
                                cell.CloseComponent();
                            }));
                            columns.CloseComponent();
                        }));
                        // Stores the rewards grid in InboxRewardGrid. The reward add and delete
                        // handlers call into it.
                        card.AddComponentReferenceCapture(351, grid => InboxRewardGrid = (RadzenDataGrid<InboxMessageReward>)grid);
                        card.CloseComponent();
                        card.CloseElement();
                        card.CloseElement();
                    }));
                    panel.CloseComponent();
                }));
                // Shown in place of the panel content while the panel is collapsed.
                content.AddAttribute(352, "SummaryTemplate", (RenderFragment)(summary =>
                {
                    summary.OpenComponent<RadzenCard>(353);
                    summary.AddAttribute(354, "class", "rz-mt-4");
                    summary.AddAttribute(355, "ChildContent", (RenderFragment)(card => card.AddMarkupContent(356, "<b>Add optional reward to inbox</b>")));
                    summary.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                // actions
                content.OpenElement(357, "div");
                content.AddAttribute(358, "class", "row justify-content-center");
                content.OpenElement(359, "div");
                content.AddAttribute(360, "class", "col-md-12 d-flex align-items-end justify-content-center");
                content.AddAttribute(361, "style", "margin-top: 16px;");
                content.OpenComponent<RadzenButton>(362);
                content.AddAttribute(363, "ButtonType", ButtonType.Submit);
                // Success styling for a new message, warning styling when editing an existing one.
                content.AddAttribute(364, "ButtonStyle", IsNewInbox ? ButtonStyle.Success : ButtonStyle.Warning);
                // Does not send directly. ConfirmSave opens a dialog, and that dialog's Yes button
                // calls SendMessages.
                content.AddAttribute(365, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSave));
                // With no recipients the text says all accounts, matching SendMessages, which
                // marks the message for all users when the list is empty.
                content.AddAttribute(366, "Text", IsNewInbox ? "Add message to " + (AccountsToSend.Count == 0 ? "all" : "selected") + " accounts" : "Edit message");
                content.AddAttribute(367, "class", "mx-2");
                content.CloseComponent();
                content.OpenComponent<RadzenButton>(368);
                content.AddAttribute(369, "ButtonType", ButtonType.Submit);
                // Discard also asks first and, on Yes, leaves for the inbox list without saving.
                content.AddAttribute(370, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDiscard));
                content.AddAttribute(371, "Text", "Discard");
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once when the page first loads. Without either send permission the user is sent to
        /// the root and nothing is loaded. Otherwise the page loads reward pools and items and, in
        /// edit mode, the stored message.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            PermissionsToView = await PermissionService.GetPermissions();
            if (PermissionsToView.HasFlag(ControlPanelPermission.SEND_INBOX_MESSAGE_WITH_REWARDS)
                || PermissionsToView.HasFlag(ControlPanelPermission.SEND_INBOX_MESSAGE_WITHOUT_REWARDS))
            {
                // Set before the awaits so the render Blazor makes while they are pending shows
                // disabled inputs and the loading notice.
                IsDataLoading = true;
                // Pools load before the message. Each backend call clears Messages first, so in
                // edit mode the outcome of the message load is what remains shown.
                await GetRewardPoolsAndItems();
                if (!string.IsNullOrEmpty(Id))
                {
                    // Edit mode is chosen from the presence of the Id alone, even if the lookup
                    // below fails.
                    IsNewInbox = false;
                    // A non-numeric Id sets an error message and stops here without loading
                    // anything, with the inputs enabled again.
                    if (!int.TryParse(Id, out var id))
                    {
                        Messages.NegativeMessage = $"Failed to parse {Id} to int";
                        IsDataLoading = false;
                        return;
                    }
                    await GetInboxMessage(id);
                }
                // This render still sees IsDataLoading as true. The render Blazor makes once this
                // method completes is the one that enables the inputs.
                StateHasChanged();
                IsDataLoading = false;
            }
            else
            {
                // Without either permission the page redirects to the root, leaving the form
                // unloaded.
                nav.NavigateTo("/", false, false);
            }
        }

        /// <summary>
        /// Resolves recipients entered by account id only or by nickname only; entries that already
        /// have both values are not sent again. Example: the list holds (a, null) and (null, b),
        /// and the backend returns (a, Alice). The positive text is 1 were validated out of 2 and
        /// the negative text is Non validated nicks: b;. After the final filter only (a, Alice)
        /// remains.
        /// </summary>
        private async Task ValidateAccounts()
        {
            var accountIds = AccountsToSend.Where(x => x.Nickname == null).Select(x => x.AccountId).ToList();
            var nicknames = AccountsToSend.Where(x => x.AccountId == null).Select(x => x.Nickname).ToList();
            // With nothing unresolved there is no backend call and the messages are left
            // unchanged.
            if (accountIds.Count == 0 && nicknames.Count == 0)
            {
                return;
            }
            var validatedAccounts = await GetAccountNicknames(new AccountNicknamesRequested { AccountIds = accountIds, Nicknames = nicknames});
            // The first branch applies only when the lookup succeeded but matched nothing. After a
            // failed lookup the else branch runs with an empty result. Every entry then counts as
            // unresolved, and the listing of unresolved values replaces the lookup's error text.
            if (string.IsNullOrEmpty(Messages.NegativeMessage)
                && (accountIds.Count > 0 || nicknames.Count > 0) && validatedAccounts.Count == 0)
            {
                Messages.NegativeMessage = "No entered user accounts are validated";
            }
            else
            {
                var nonValidatedAccountIds = accountIds.Where(x => !validatedAccounts.Any(y => y.AccountId == x)).ToList();
                var nonValidatedNicks = nicknames.Where(x => !validatedAccounts.Any(y => y.Nickname == x)).ToList();
                // The total is matched plus unmatched inputs, not the size of the whole list.
                Messages.PositiveMessage = $"{validatedAccounts.Count} were validated out of {validatedAccounts.Count + nonValidatedAccountIds.Count + nonValidatedNicks.Count}";
                string msg = "";
                if (nonValidatedAccountIds.Count > 0)
                {
                    msg += "Non validated accountIds: " + string.Join(',', nonValidatedAccountIds) + ";";
                }
                if (nonValidatedNicks.Count > 0)
                {
                    msg += "Non validated nicks: " + string.Join(',', nonValidatedNicks) + ";";
                }
                if (!string.IsNullOrEmpty(msg))
                {
                    Messages.NegativeMessage = msg;
                }
                // Adds the matched entries, each carrying both an id and a nickname, next to the
                // half-filled entries they stand for.
                AccountsToSend = AccountsToSend.Union(validatedAccounts).ToList();

            }
            // Drops every entry still missing an id or a nickname. In either branch this removes
            // the half-filled inputs and leaves backend matches plus entries that were already
            // complete.
            AccountsToSend = AccountsToSend.Where(x => !string.IsNullOrEmpty(x.AccountId) && !string.IsNullOrEmpty(x.Nickname)).ToList();
            // The list object was replaced, so the grid is reloaded and the page re-rendered to
            // show it.
            await AccountsGrid.Reload();
            StateHasChanged();
        }

        /// <summary>
        /// Posts the requested ids and nicknames to the backend and returns the matched pairs. Any
        /// failure ends in the catch, whether it is a non-OK status, an error flagged in the body
        /// or an exception. There the error goes to Messages and the log, and an empty list is
        /// returned. Callers therefore cannot tell failure from no match by the result alone and
        /// read Messages for that.
        /// </summary>
        private async Task<List<AccountNickname>> GetAccountNicknames(AccountNicknamesRequested request)
        {
            try
            {
                // SendMessages checks Messages right after calling this, so clearing here makes
                // that check reflect only this lookup.
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                // A new client per call, disposed when the method exits.
                using var cli = new HttpClient();
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Null lists are replaced with empty ones so the posted JSON carries arrays rather
                // than null.
                if (request.AccountIds == null)
                    request.AccountIds = new();
                if (request.Nicknames == null)
                    request.Nicknames = new();
                var content = new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await cli.PostAsync($"{serverUrl}/inbox/GetAccountNicknames", content);
                var raw = await response.Content.ReadAsStringAsync();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // The raw body becomes the error text, prefixed in the catch and shown to the
                    // user.
                    throw new Exception(" " + raw);
                }

                var result = JsonConvert.DeserializeObject<OperationResult<List<AccountNickname>>>(raw);
                // The body wraps the data with an error flag and a message. A flagged error is
                // turned into an exception so it takes the same catch path.
                if (!result.IsError)
                {
                    return result.Data;
                }

                throw new Exception(result.Message);
            }
            catch (Exception e)
            {
                Messages.NegativeMessage = $"Error while trying to get accountIds and nicknames - {e.Message}";
                logger.LogError($"[ERROR] /inbox/{Id}/GetAccountNicknames. {Messages.NegativeMessage}");
                return new();
            }
        }

        /// <summary>
        /// Loads one message by id into Message and restores the page state around it. Recipients
        /// are resolved to id and nickname pairs, and the title and content switches follow
        /// whichever localization ids are set. The parameter hides the Id route property, so the
        /// request and the log line use the parsed number.
        /// </summary>
        private async Task GetInboxMessage(int Id)
        {
            try
            {
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using var cli = new HttpClient();
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await cli.GetAsync($"{serverUrl}/inbox/GetInboxMessage?Id={Id}");
                var raw = await response.Content.ReadAsStringAsync();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(" " + raw);
                }

                var result = JsonConvert.DeserializeObject<OperationResult<InboxMessage>>(raw);
                if (!result.IsError)
                {
                    // Replaces the whole entity, so the inputs bound to Message show the loaded
                    // values on the next render.
                    Message = result.Data;
                    if (Message.AccountIds != null && Message.AccountIds.Length > 0)
                    {
                        // Recipients come back as bare ids and are turned into grid entries
                        // through the nickname lookup. Ids the backend does not match do not
                        // appear, and this call clears Messages again.
                        AccountsToSend = await GetAccountNicknames(new() { AccountIds = Message.AccountIds.ToList() });
                    }
                    // A stored template id selects templated mode; otherwise the free-text input
                    // is shown.
                    UseTitleTemplate = !string.IsNullOrEmpty(Message.TitleLocId);
                    UseContentTemplate = !string.IsNullOrEmpty(Message.ContentLocId);
                }
                else
                    Messages.NegativeMessage = result.Message;

            }
            catch (Exception e)
            {
                Messages.NegativeMessage = $"Error while trying to get inbox message - {e.Message}";
                logger.LogError($"[ERROR] /inbox/{Id}/GetInboxMessage. {Messages.NegativeMessage}");
            }
        }

        /// <summary>
        /// Fills the autocomplete sources. On any failure the initial empty lists remain, which
        /// disables both autocompletes and makes every pool or item entry count as not found.
        /// </summary>
        private async Task GetRewardPoolsAndItems()
        {
            try
            {
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using var cli = new HttpClient();
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await cli.GetAsync($"{serverUrl}/inbox/GetRewardPoolsAndItems");
                var raw = await response.Content.ReadAsStringAsync();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(" " + raw);
                }

                var result = JsonConvert.DeserializeObject<OperationResult<RewardsPoolsAndItems>>(raw);
                if (!result.IsError)
                {
                    RewardPoolsAndItems = result.Data;
                }
                else
                    Messages.NegativeMessage = result.Message;
            }
            catch (Exception e)
            {
                Messages.NegativeMessage = $"Error while trying to get rewardPools and items - {e.Message}";
                logger.LogError($"[ERROR] /inbox/{Id}/GetRewardPoolsAndItems. {Messages.NegativeMessage}");
            }
        }

        /// <summary>
        /// Shapes Message from the page state and posts it, in a fixed order. The permission check
        /// runs first and returns before anything changes. The recipient and text fields are set
        /// next. The recipients are then checked against the backend, and only after that is the
        /// request sent. IsDataLoading is reset in finally on every path past the permission check,
        /// including the early return after a failed recipient check.
        /// </summary>
        private async Task SendMessages()
        {
            // A disabled message, or one without rewards, passes without the with-rewards
            // permission. Only an enabled message that has rewards requires it.
            if (Message.IsEnabled && Message.InboxMessageRewards.Count > 0 && !PermissionsToView.HasFlag(ControlPanelPermission.SEND_INBOX_MESSAGE_WITH_REWARDS))
            {
                Messages.NegativeMessage = "No authority for you to change it to enabled message with rewards";
                return;
            }
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var token = await TokenService.ReadIdToken();
                using var cli = new HttpClient();
                // An empty list marks the message for all users, matching the all accounts button
                // text and the dialog's warning.
                if (AccountsToSend == null || AccountsToSend.Count == 0)
                {
                    Message.ForAllUsers = true;
                    Message.AccountIds = null;
                }
                else
                {
                    Message.ForAllUsers = false;
                    // Nickname-only entries contribute a null id here. These ids are replaced
                    // below by the backend's matches.
                    Message.AccountIds = AccountsToSend.Select(x => x.AccountId).ToArray();
                }

                // Only the value of the chosen mode is sent. The other one is set to null, so each
                // pair reaches the backend as either a template id or free text.
                if (UseTitleTemplate)
                    Message.Title = null;
                else
                    Message.TitleLocId = null;

                if (UseContentTemplate)
                    Message.Content = null;
                else
                    Message.ContentLocId = null;

                Message.Sender = InboxMessageSenderType.System;
                // An empty box leaves Message.Params as it was, including the params of a loaded
                // message. Example: a, b becomes the two values a and b.
                if (!string.IsNullOrEmpty(Params))
                {
                    Message.Params = Params.Split(',').Select(x => x.Trim()).ToArray();
                }

                // The lookup also runs for a message to all users, then with empty lists.
                var validated = await GetAccountNicknames(new() { AccountIds = AccountsToSend.Select(x => x.AccountId).ToList(), Nicknames = AccountsToSend.Select(x => x.Nickname).ToList() });
                // A failed check of selected recipients leaves its message and sends nothing.
                if (!Message.ForAllUsers && Messages.CheckAreThereAnyErrors())
                {
                    return;
                }
                // Overwrites the ids set above with the backend's matches, so unmatched entries
                // are not sent. In the all-users case it replaces the null set earlier with
                // whatever ids the lookup returned.
                Message.AccountIds = validated.Select(x => x.AccountId).ToArray();

                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var jsonContent = new StringContent(JsonConvert.SerializeObject(Message), System.Text.Encoding.UTF8);
                jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await cli.PostAsync($"{serverUrl}/inbox/SendMessage", jsonContent);
                // The body is parsed before the status check so its message can be used in the
                // error text.
                var result = JsonConvert.DeserializeObject<OperationResult>(await response.Content.ReadAsStringAsync());
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(" " + result.Message);
                }
                logger.LogWarning("[WARNING] /inbox/. " + result.Message);
                // The positive text appears only when the body has no error flag. The body's
                // message is set as negative text in every case.
                Messages.PositiveMessage = result.IsError ? "" : "Saved successfully";
                Messages.NegativeMessage = result.Message;
            }
            catch (Exception e)
            {
                Messages.NegativeMessage = $"Error while sending message to inbox - {e.Message}";
                logger.LogError($"[ERROR] /inbox/{Id}/SendMessages. {Messages.NegativeMessage}");
            }
            finally
            {
                // Also runs after the early return inside try, so the inputs are enabled again.
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Adds account ids, one per comma-separated piece. Pieces are not trimmed, so spaces stay
        /// part of the id. Pieces already present as an AccountId in the list are skipped. Example:
        /// the list holds a and the input is a,b,c, which adds b and c and reports Added 2 account
        /// ids out of 3.
        /// </summary>
        private async Task AddAccountIdToList(string accountIds)
        {
            if (string.IsNullOrEmpty(accountIds))
            {
                Messages.NegativeMessage = "AccountIds are empty";
                return;
            }
            var ids = accountIds.Split(',');
            var idsToProceed = ids.Where(x => !AccountsToSend.Any(y => y.AccountId == x)).ToList();

            foreach (var id in idsToProceed)
            {
                // The nickname stays null until ValidateAccounts fills it in. If the backend does
                // not match it, that method's filter removes the entry.
                var account = new AccountNickname(id, null);
                AccountsToSend.Add(account);
                // The entry goes into both the list and the grid, and the Reload below re-reads
                // the list.
                await AccountsGrid.InsertRow(account);
            }
            SelectedAccountId = "";
            await AccountsGrid.Reload();
            Messages.PositiveMessage = $"Added {idsToProceed.Count} account ids out of {ids.Length}";
        }

        /// <summary>
        /// Works like AddAccountIdToList, but compares against Nickname and creates entries with a
        /// null id.
        /// </summary>
        private async Task AddNicknameToList(string nicknames)
        {
            if (string.IsNullOrEmpty(nicknames))
            {
                Messages.NegativeMessage = "Nicknames are empty";
                return;
            }
            var nicks = nicknames.Split(',');
            var nicksToProceed = nicks.Where(x => !AccountsToSend.Any(y => y.Nickname == x)).ToList();

            foreach (var nick in nicksToProceed)
            {
                var account = new AccountNickname(null, nick);
                AccountsToSend.Add(account);
                await AccountsGrid.InsertRow(account);
            }
            SelectedNickname = "";
            await AccountsGrid.Reload();
            Messages.PositiveMessage = $"Added {nicksToProceed.Count} nicknames out of {nicks.Length}";
        }
        /// <summary>
        /// Keeps only names that exist in the loaded pools, so matches follow the loaded list's
        /// order, and reports the rest. Example: pools p1 and p2 are loaded and the input is p2,x.
        /// This adds p2 with the text Added 1 reward pools to list out of 2 and sets the negative
        /// text Not found reward pools: x.
        /// </summary>
        private async Task AddRewardPoolToList(string rewardPools)
        {
            if (string.IsNullOrEmpty(rewardPools))
            {
                Messages.NegativeMessage = "RewardPools are empty";
                return;
            }
            var rewPools = rewardPools.Split(',');
            var rewPoolInfos = RewardPoolsAndItems.RewardsPools.Where(x => rewPools.Contains(x)).ToList();

            foreach (var rewPool in rewPoolInfos)
            {
                // A pool reward sets only RewardPoolId, which is why the grid shows a dash in its
                // Amount column.
                var reward = new InboxMessageReward
                {
                    RewardPoolId = rewPool
                };
                await InboxRewardGrid.InsertRow(reward);
                Message.InboxMessageRewards.Add(reward);
            }
            RewardPool = "";
            await InboxRewardGrid.Reload();
            Messages.PositiveMessage = $"Added {rewPoolInfos.Count} reward pools to list out of {rewPools.Length}";
            if (rewPoolInfos.Count != rewPools.Length)
            {
                Messages.NegativeMessage = $"Not found reward pools: " + string.Join(',', rewPools.Except(rewPoolInfos));
            }
        }

        /// <summary>
        /// Adds item rewards from two comma-separated lists paired by position. All checks run
        /// before any row is added, so a failing check adds nothing. Both lists must be present and
        /// of equal length, every item must be known and every amount must be an integer.
        /// </summary>
        private async Task AddItemAmountToList(string items, string amounts)
        {
            if (string.IsNullOrEmpty(items) || string.IsNullOrEmpty(amounts))
            {
                Messages.NegativeMessage = "Items or amounts are empty";
                return;
            }
            
            var its = items.Split(',');
            var amns = amounts.Split(',');
            if (its.Length != amns.Length)
            {
                Messages.NegativeMessage = $"Items and amounts differ: {its.Length} items, {amns.Length} amounts";
                return;
            }
            // Matches come from the loaded item list, so they follow that list's order rather than
            // the input order. Each one takes the amount typed at its own place in the input.
            var itemInfos = RewardPoolsAndItems.Items.Where(x => its.Contains(x)).ToList();
            // Any unknown item stops the whole batch.
            if (itemInfos.Count != its.Length)
            {
                Messages.NegativeMessage = "Has not found items: " + string.Join(',', its.Except(itemInfos));
                return;
            }

            // -1 marks a piece that does not parse, so an entered -1 is rejected the same way as
            // text.
            var numAmounts = amns.Select(x => int.TryParse(x, out var amn) ? amn : -1).ToArray();
            if (numAmounts.Any(x => x == -1))
            {
                Messages.NegativeMessage = $"Amounts has non integer values";
                return;
            }
            for (int i = 0; i < itemInfos.Count; i++)
            {
                // Example: items gold and gem are loaded in that order, and the input is gem,gold
                // with amounts 5,100. itemInfos is gold, gem, so gold takes index 1 and amount
                // 100, and gem takes index 0 and amount 5.
                var reward = new InboxMessageReward { ItemId = itemInfos[i], Amount = numAmounts[Array.IndexOf(its, itemInfos[i])] };
                await InboxRewardGrid.InsertRow(reward);
                Message.InboxMessageRewards.Add(reward);
            }
            RewardItem = "";
            RewardAmount = "";
            await InboxRewardGrid.Reload();
            Messages.PositiveMessage = $"Added {itemInfos.Count} reward pools to list ";
        }

        /// <summary>
        /// Removes by reference the entry whose row button was clicked, then reloads the grid.
        /// </summary>
        private async Task DeleteAccountRow(AccountNickname account)
        {
            AccountsToSend.Remove(account);
            await AccountsGrid.Reload();
        }

        /// <summary>
        /// An empty list makes the next save a send to all users.
        /// </summary>
        private async Task DeleteAllAccounts()
        {
            AccountsToSend.Clear();
            await AccountsGrid.Reload();
        }

        /// <summary>
        /// Rewards are removed from Message itself, so the removal is part of what SendMessages
        /// posts.
        /// </summary>
        private async Task DeleteRewardRow(InboxMessageReward reward)
        {
            Message.InboxMessageRewards.Remove(reward);
            await InboxRewardGrid.Reload();
        }

        private async Task DeleteAllRewards()
        {
            Message.InboxMessageRewards.Clear();
            await InboxRewardGrid.Reload();
        }

        #region Dialogs
        /// <summary>
        /// Asks for confirmation before SendMessages. Yes awaits SendMessages and then closes the
        /// dialog; No closes it without sending.
        /// </summary>
        async Task ConfirmSave()
        {
            SaveDialog = await DialogService.OpenAsync($"Confirm {(IsNewInbox ? "save" : "edit")}", ds => builder =>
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
                    // Read when the dialog renders, so an empty recipient list adds the warning
                    // that the message goes to everyone.
                    if (AccountsToSend.Count == 0)
                    {
                        card.OpenComponent<RadzenLabel>(7);
                        card.AddAttribute(8, "Text", "This message will be sent to everyone");
                        card.AddAttribute(9, "style", "text-align:center; font-weight: bold; color: black");
                        card.CloseComponent();
                    }
                    card.CloseElement();

                    card.OpenElement(10, "div");
                    card.AddAttribute(11, "class", "row");
                    card.OpenElement(12, "div");
                    card.AddAttribute(13, "class", "col");
                    card.OpenComponent<RadzenButton>(14);
                    card.AddAttribute(15, "Text", "No");
                    card.AddAttribute(16, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ds.Close(false)));
                    card.AddAttribute(17, "ButtonStyle", ButtonStyle.Secondary);
                    card.AddAttribute(18, "Style", "display: inline-block; margin-left: 10px; margin-right: 50%;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.OpenElement(19, "div");
                    card.AddAttribute(20, "class", "col");
                    card.OpenComponent<RadzenButton>(21);
                    card.AddAttribute(22, "Text", "Yes");
                    // The dialog stays open while the send runs and closes afterwards whatever the
                    // outcome. The result text appears on the page.
                    card.AddAttribute(23, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, async () => { await SendMessages(); ds.Close(false); }));
                    card.AddAttribute(24, "Style", "display: inline-block; margin-left: 50%; margin-right: 10px;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();
                }));
                builder.CloseComponent();
            }
            , new DialogOptions { Style = "margin-right: 25%; max-width: 450px" });
        }

        /// <summary>
        /// Confirms leaving for the inbox list. Nothing is saved, and the page's unsaved state is
        /// left behind.
        /// </summary>
        async Task ConfirmDiscard()
        {
            DiscardDialog = await DialogService.OpenAsync("Confirm discarding changes", ds => builder =>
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
                    // Navigates first, then closes the dialog.
                    card.AddAttribute(20, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { nav.NavigateTo(uri:"/inboxes", forceLoad:false, replace:false); ds.Close(false); }));
                    card.AddAttribute(21, "Style", "display: inline-block; margin-left: 50%; margin-right: 10px;");
                    card.CloseComponent();
                    card.CloseElement();
                    card.CloseElement();
                }));
                builder.CloseComponent();
            }
            , new DialogOptions { Style = "margin-right: 25%; max-width: 450px" });
        }
        #endregion
    }

}
