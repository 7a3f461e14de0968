/*
 * Lets a user with the GameDev role, whose permission flags include Whitelist, see the whitelist
 * count and add, remove, bulk insert or check email addresses through a backend service.
 * OnInitializedAsync loads the permission flags first; both the rendered content and the initial
 * count request depend on them. Each action reads the backend base URL from the Domains
 * configuration section, gets an id token from TokenService, and sends it as a Bearer header on a
 * new HttpClient. Successful add, remove and bulk insert responses replace EmailsCount with the
 * response body, and the check action fills NotWhitelistedEmails for its dialog. Every request
 * method logs its failures and shows them through Messages.NegativeMessage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Helpers;
using Radzen;
using Newtonsoft.Json;
using System.Net;
using DalveNia.Helpers;
using Common;
using CantinaRoyale_ControlPanel.Shared;
using Radzen.Blazor;

namespace DalveNia.Pages
{
    /// <summary>
    /// The page has two gates: this role check on the route, and the Whitelist permission flag
    /// tested in BuildRenderTree and OnInitializedAsync.
    /// </summary>
    [Authorize(Roles = "GameDev")]
    [Route("/whitelist")]
    public class WhiteList : ComponentBase
    {
        /// <summary>
        /// Bound to the single text box and used by Add and Remove as one address. It is sent
        /// exactly as typed, with no trimming or splitting.
        /// </summary>
        private string Email { get; set; } = "";
        /// <summary>
        /// Holds the raw response body from the count, add, remove and bulk insert endpoints, shown
        /// after the heading text. It is not parsed, so any body the server returns on success is
        /// displayed as is.
        /// </summary>
        private string EmailsCount { get; set; } = "";

        /// <summary>
        /// Filled once in OnInitializedAsync. A render can happen while GetPermissions is still
        /// awaited, and during that render the field holds its default value.
        /// </summary>
        ControlPanelPermission permissionsToView;

        [Inject] DialogService DialogService { get; set; }

        [Inject]
        ILogger<WhiteList> logger { get; set; }

        [Inject]
        PermissionService PermissionService { get; set; }

        [Inject]
        TokenService TokenService { get; set; }

        [Inject]
        NavigationManager NavigationManager { get; set; }

        [Inject]
        IConfiguration Configuration { get; set; }

        [Inject]
        Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// This single instance is handed to ResultMessageComponent, so changes made by the
        /// handlers show on the next render. Add, remove and bulk insert set the positive text,
        /// every failure sets the negative text, and ClearWhiteListResultMsgs resets both before
        /// each request.
        /// </summary>
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();

        private List<string> AvailableEmails { get; set; } = new();

        /// <summary>
        /// Set to the check endpoint's response body, or to a fallback text when that body is
        /// empty. It is reset to empty each time the check dialog opens, so results from an earlier
        /// check are not carried over.
        /// </summary>
        private string NotWhitelistedEmails { get; set; }

        //DialogForBulkInsert
        private dynamic BulkInsertDialog { get; set; }
        /// <summary>
        /// Read by the red label at the top of the bulk insert form. BulkInsert sets it when the
        /// submitted text is null or empty.
        /// </summary>
        private string BulkInsertErrorMessage { get; set; }

        //CheckEmails
        private dynamic CheckEmailsDialog { get; set; }
        /// <summary>
        /// Read by the red label at the top of the check form. CheckWhitelistedEmais sets it when
        /// the submitted text is null or empty.
        /// </summary>
        private string CheckEmailsErrorMessage { get; set; }

        /// <summary>
        /// Builds the markup by hand with RenderTreeBuilder. Each sequence number is a fixed
        /// constant for its call site, which lets Blazor's diff match frames between renders; keep
        /// them constant when editing, and unique within each builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Whitelist")));
            builder.CloseComponent();

            // Hosts the dialogs that DialogService.OpenAsync opens from the bulk insert and check
            // buttons. Without it, those dialogs have nowhere to render.
            builder.OpenComponent<RadzenDialog>(3);
            builder.CloseComponent();

            // The content renders only for an authenticated user. The AuthenticationState context
            // is not read; the permission flag decides what is shown.
            builder.OpenComponent<AuthorizeView>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => viewBuilder =>
            {
                // When the flag is set, the card renders and the return below ends the fragment.
                // Otherwise control falls through to the no-permission label.
                if (permissionsToView.HasFlag(ControlPanelPermission.Whitelist))
                {
                    viewBuilder.OpenElement(6, "div");
                    viewBuilder.AddAttribute(7, "class", "row px-3");
                    viewBuilder.OpenElement(8, "div");
                    viewBuilder.AddAttribute(9, "class", "col-md-12 p-3");
                    viewBuilder.OpenComponent<RadzenCard>(10);
                    viewBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(cardBuilder =>
                    {
                        cardBuilder.OpenElement(12, "h4");
                        cardBuilder.AddAttribute(13, "class", "mb-4 ");
                        cardBuilder.AddAttribute(14, "style", "text-align:center;");
                        cardBuilder.AddContent(15, "WhiteList Email manipulation. Count: ");
                        // The count is appended as a separate content frame, so it updates on
                        // re-render without rebuilding the heading text.
                        cardBuilder.AddContent(16, EmailsCount);
                        cardBuilder.CloseElement();

                        cardBuilder.OpenComponent<ResultMessageComponent>(17);
                        cardBuilder.AddAttribute(18, "Messages", Messages);
                        cardBuilder.CloseComponent();

                        cardBuilder.OpenElement(19, "div");
                        cardBuilder.AddAttribute(20, "class", "row mb-4");
                        cardBuilder.OpenComponent<RadzenTextBox>(21);
                        cardBuilder.AddAttribute(22, "Name", "EmailComp");
                        cardBuilder.AddAttribute(23, "Class", "w-150");
                        cardBuilder.AddAttribute(24, "Value", Email);
                        // Value, ValueChanged and ValueExpression together do the work of
                        // @bind-Value. The expression gives the validators the field they check.
                        cardBuilder.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Email = value));
                        cardBuilder.AddAttribute(26, "ValueExpression", (Expression<Func<string>>)(() => Email));
                        cardBuilder.CloseComponent();
                        // Both validators find the text box through its Name, EmailComp. Renaming
                        // one side without the other breaks the link.
                        cardBuilder.OpenComponent<RadzenRequiredValidator>(27);
                        cardBuilder.AddAttribute(28, "Component", "EmailComp");
                        cardBuilder.AddAttribute(29, "Text", "Email is required");
                        cardBuilder.AddAttribute(30, "Popup", false);
                        cardBuilder.AddAttribute(31, "Style", "position: absolute");
                        cardBuilder.CloseComponent();
                        cardBuilder.OpenComponent<RadzenEmailValidator>(32);
                        cardBuilder.AddAttribute(33, "Component", "EmailComp");
                        cardBuilder.AddAttribute(34, "Text", "Provide a valid email address");
                        cardBuilder.AddAttribute(35, "Popup", false);
                        cardBuilder.AddAttribute(36, "Style", "position: absolute");
                        cardBuilder.CloseComponent();
                        cardBuilder.CloseElement();

                        cardBuilder.OpenElement(37, "div");
                        cardBuilder.AddAttribute(38, "class", "row mb-4 justify-content-center");
                        cardBuilder.OpenElement(39, "div");
                        cardBuilder.AddAttribute(40, "class", "col-md-12 d-flex align-items-end justify-content-center");

                        cardBuilder.OpenComponent<RadzenButton>(41);
                        cardBuilder.AddAttribute(42, "ButtonType", ButtonType.Button);
                        // Passing null makes DialogForBulkInsert create a new empty model, so each
                        // bulk dialog starts blank.
                        cardBuilder.AddAttribute(43, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DialogForBulkInsert(null)));
                        cardBuilder.AddAttribute(44, "Text", "Bulk Insert Emails");
                        cardBuilder.AddAttribute(45, "ButtonStyle", ButtonStyle.Info);
                        cardBuilder.CloseComponent();

                        cardBuilder.OpenComponent<RadzenButton>(46);
                        cardBuilder.AddAttribute(47, "ButtonType", ButtonType.Button);
                        cardBuilder.AddAttribute(48, "style", "display: inline-block; margin-left: 10px;");
                        cardBuilder.AddAttribute(49, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DialogForCheckingWhitelistedEmails()));
                        cardBuilder.AddAttribute(50, "Text", "Check Emails");
                        cardBuilder.AddAttribute(51, "ButtonStyle", ButtonStyle.Secondary);
                        cardBuilder.CloseComponent();

                        cardBuilder.OpenComponent<RadzenButton>(52);
                        cardBuilder.AddAttribute(53, "ButtonType", ButtonType.Button);
                        cardBuilder.AddAttribute(54, "style", "display: inline-block; margin-left: 10px; margin-right: 10px;");
                        // EventCallback re-renders this component when the returned task
                        // completes, so the updated EmailsCount and Messages appear after the
                        // request ends.
                        cardBuilder.AddAttribute(55, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddToWhiteList));
                        cardBuilder.AddAttribute(56, "Text", "Add");
                        cardBuilder.AddAttribute(57, "ButtonStyle", ButtonStyle.Success);
                        cardBuilder.CloseComponent();

                        cardBuilder.OpenComponent<RadzenButton>(58);
                        cardBuilder.AddAttribute(59, "ButtonType", ButtonType.Button);
                        cardBuilder.AddAttribute(60, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveFromWhiteList));
                        cardBuilder.AddAttribute(61, "Text", "Remove");
                        cardBuilder.AddAttribute(62, "ButtonStyle", ButtonStyle.Danger);
                        cardBuilder.CloseComponent();

                        cardBuilder.CloseElement();
                        cardBuilder.CloseElement();
                    }));
                    viewBuilder.CloseComponent();
                    viewBuilder.CloseElement();
                    viewBuilder.CloseElement();
                    // Ends the fragment so the no-permission label below is not rendered as well.
                    return;
                }

                // Reached only when the Whitelist flag is missing from permissionsToView.
                viewBuilder.OpenElement(63, "div");
                viewBuilder.AddAttribute(64, "class", "row mb-4");
                viewBuilder.OpenComponent<RadzenLabel>(65);
                viewBuilder.AddAttribute(66, "Text", "You don't have permission to see this page.");
                viewBuilder.AddAttribute(67, "style", "text-align:center; font-weight: bold; color: #db1212");
                viewBuilder.CloseComponent();
                viewBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads the permissions before requesting the count. Users without the Whitelist flag make
        /// no count request at all, so the header count stays empty for them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            permissionsToView = await PermissionService.GetPermissions();

            if (permissionsToView.HasFlag(ControlPanelPermission.Whitelist))
            {
                await GetWhiteListCount();
            }
        }

        /// <summary>
        /// The optional model lets a caller pre-fill the text area; with null a new KeyValue is
        /// used. The text area edits model.Value in place, and the form passes that same instance
        /// to BulkInsert on submit. The error text is cleared first so a message from an earlier
        /// attempt is not shown in the new dialog.
        /// </summary>
        private async Task DialogForBulkInsert(KeyValue<string, string> model = null)
        {
            if (model == null)
            {
                model = new KeyValue<string, string>();
            }

            BulkInsertErrorMessage = "";

            BulkInsertDialog = await DialogService.OpenAsync("Enter your values here", ds => dialogBuilder =>
            {
                dialogBuilder.OpenElement(0, "div");
                // RadzenTemplateForm supplies the EditContext the validators need. Its Submit
                // callback goes to BulkInsert, typed to the same KeyValue model.
                dialogBuilder.OpenComponent<RadzenTemplateForm<KeyValue<string, string>>>(1);
                dialogBuilder.AddAttribute(2, "Data", model);
                dialogBuilder.AddAttribute(3, "Submit", EventCallback.Factory.Create<KeyValue<string, string>>(this, BulkInsert));
                dialogBuilder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                {
                    formBuilder.OpenComponent<RadzenLabel>(5);
                    // The label reads BulkInsertErrorMessage each time the form content renders,
                    // so it shows whatever BulkInsert last set.
                    formBuilder.AddAttribute(6, "Text", BulkInsertErrorMessage);
                    formBuilder.AddAttribute(7, "style", "text-align:center;font-weight: bold; color:#db1212");
                    formBuilder.CloseComponent();

                    formBuilder.AddMarkupContent(8, "<b>Enter Emails:</b>");
                    formBuilder.OpenComponent<RadzenTextArea>(9);
                    formBuilder.AddAttribute(10, "Name", "Emails");
                    formBuilder.AddAttribute(11, "Placeholder", "emails...");
                    formBuilder.AddAttribute(12, "Class", "w-100");
                    formBuilder.AddAttribute(13, "Value", model.Value);
                    formBuilder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Value = value));
                    formBuilder.AddAttribute(15, "ValueExpression", (Expression<Func<string>>)(() => model.Value));
                    formBuilder.CloseComponent();

                    // Requires at least one character before the form submits. Whitespace alone
                    // passes this check.
                    formBuilder.OpenComponent<RadzenLengthValidator>(16);
                    formBuilder.AddAttribute(17, "Min", 1);
                    formBuilder.AddAttribute(18, "Component", "Emails");
                    formBuilder.AddAttribute(19, "Text", "Emails are required");
                    formBuilder.AddAttribute(20, "Popup", true);
                    formBuilder.AddAttribute(21, "Style", "position: absolute");
                    formBuilder.CloseComponent();

                    formBuilder.OpenComponent<RadzenButton>(22);
                    formBuilder.AddAttribute(23, "Text", "Save");
                    formBuilder.AddAttribute(24, "ButtonType", ButtonType.Submit);
                    formBuilder.CloseComponent();
                }));
                dialogBuilder.CloseComponent();
                dialogBuilder.CloseElement();
            }, new DialogOptions() { CloseDialogOnOverlayClick = true });
        }

        /// <summary>
        /// Always starts from a new model and clears both the error text and the previous result
        /// before opening. CheckWhitelistedEmais never closes this dialog, so the user can change
        /// the list and check again in the same dialog.
        /// </summary>
        private async Task DialogForCheckingWhitelistedEmails()
        {
            var model = new KeyValue<string, string>();

            CheckEmailsErrorMessage = "";

            NotWhitelistedEmails = "";

            CheckEmailsDialog = await DialogService.OpenAsync("Enter your values here", ds => dialogBuilder =>
            {
                dialogBuilder.OpenElement(0, "div");
                dialogBuilder.OpenComponent<RadzenTemplateForm<KeyValue<string, string>>>(1);
                dialogBuilder.AddAttribute(2, "Data", model);
                // Submit goes to CheckWhitelistedEmais with the model that the text area below
                // edits.
                dialogBuilder.AddAttribute(3, "Submit", EventCallback.Factory.Create<KeyValue<string, string>>(this, CheckWhitelistedEmais));
                dialogBuilder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                {
                    formBuilder.OpenComponent<RadzenLabel>(5);
                    formBuilder.AddAttribute(6, "Text", CheckEmailsErrorMessage);
                    formBuilder.AddAttribute(7, "style", "text-align:center;font-weight: bold; color:#db1212");
                    formBuilder.CloseComponent();

                    formBuilder.AddMarkupContent(8, "<b>Enter Emails:</b>");
                    formBuilder.OpenComponent<RadzenTextArea>(9);
                    formBuilder.AddAttribute(10, "Name", "Emails");
                    formBuilder.AddAttribute(11, "Placeholder", "emails...");
                    formBuilder.AddAttribute(12, "Class", "w-100");
                    formBuilder.AddAttribute(13, "Value", model.Value);
                    formBuilder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Value = value));
                    formBuilder.AddAttribute(15, "ValueExpression", (Expression<Func<string>>)(() => model.Value));
                    formBuilder.CloseComponent();

                    formBuilder.OpenComponent<RadzenLengthValidator>(16);
                    formBuilder.AddAttribute(17, "Min", 1);
                    formBuilder.AddAttribute(18, "Component", "Emails");
                    formBuilder.AddAttribute(19, "Text", "Emails are required");
                    formBuilder.AddAttribute(20, "Popup", true);
                    formBuilder.AddAttribute(21, "Style", "position: absolute");
                    formBuilder.CloseComponent();

                    formBuilder.OpenComponent<RadzenLabel>(22);
                    formBuilder.AddAttribute(23, "Text", "Not whitelisted emails:");
                    formBuilder.AddAttribute(24, "style", "text-align:center;font-weight: bold; color:#db1212");
                    formBuilder.CloseComponent();

                    formBuilder.OpenElement(25, "div");
                    // AddContent with a string renders plain text, so the response body is
                    // HTML-encoded rather than treated as markup.
                    formBuilder.AddContent(26, NotWhitelistedEmails);
                    formBuilder.CloseElement();

                    formBuilder.OpenComponent<RadzenButton>(27);
                    formBuilder.AddAttribute(28, "Text", "Check Emails");
                    formBuilder.AddAttribute(29, "ButtonType", ButtonType.Submit);
                    formBuilder.CloseComponent();
                }));
                dialogBuilder.CloseComponent();
                dialogBuilder.CloseElement();
            }, new DialogOptions() { CloseDialogOnOverlayClick = true });
        }

        private async Task BulkInsert(KeyValue<string, string> emails)
        {
            try
            {
                // Null and empty values stop here with an error in the dialog label, and no
                // request is sent. A whitespace-only value passes and becomes a single empty entry
                // after trimming.
                if (string.IsNullOrEmpty(emails.Value))
                {
                    BulkInsertErrorMessage = "Email is required";
                    return;
                }

                //close dialog
                DialogService.Close(BulkInsertDialog);

                // The dialog is already closed at this point, so the result of the request shows
                // through the page's Messages rather than inside the dialog.
                await ClearWhiteListResultMsgs();

                // If the key is missing, the value is null and the URL is just the path.
                // HttpClient rejects that relative URI because it has no base address, and the
                // exception reaches the catch below.
                string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var accessToken = await TokenService.ReadIdToken();

                // The using declaration disposes this client when the method exits, on both the
                // success path and the exception path.
                using var cli = new HttpClient();

                var stringContent = new StringContent(
                    JsonConvert.SerializeObject(emails.Value.Split(',', StringSplitOptions.TrimEntries).Select(x => new { Email = x }).ToList()),
                    Encoding.UTF8
                    );

                // StringContent built from a string and an encoding defaults to text/plain. This
                // replaces it with application/json, which carries no charset parameter.
                stringContent.Headers.ContentType = new("application/json");
                cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                var response = await cli.PostAsync(serverUrl + "/gameadmin/add-emails-to-whitelist", stringContent);

                // The body is read before the status check so that the server's error text can
                // become the exception message.
                var respContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // A non-empty error body becomes the shown message. An empty one falls back to
                    // the generic text. Both exceptions are caught below.
                    if (!string.IsNullOrEmpty(respContent))
                    {
                        throw new Exception(respContent);
                    }
                    throw new Exception("Internal error from gameserver");
                }
                else
                {
                    // On success the body is taken as the new count and shown as is, together with
                    // a success message.
                    EmailsCount = respContent;
                    Messages.PositiveMessage = "Success";
                }
            }
            catch (Exception ex)
            {
                // Catches request and network failures as well as the error texts thrown above.
                // Each is logged and shown on the page, not in the dialog.
                logger.LogError("[ERROR] /whitelist err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
        }

        /// <summary>
        /// Posts the same list shape as BulkInsert to a different endpoint and writes the response
        /// into NotWhitelistedEmails for the check dialog. Unlike BulkInsert, it leaves the dialog
        /// open.
        /// </summary>
        private async Task CheckWhitelistedEmais(KeyValue<string, string> emails)
        {
            try
            {
                if (string.IsNullOrEmpty(emails.Value))
                {
                    // Shown by the dialog's red label; no request is sent in this case.
                    CheckEmailsErrorMessage = "Email is required";
                    return;
                }

                await ClearWhiteListResultMsgs();

                string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var accessToken = await TokenService.ReadIdToken();

                using var cli = new HttpClient();

                // Same splitting as the bulk insert, so the check and the insert see the list in
                // the same form, each address trimmed.
                var stringContent = new StringContent(
                    JsonConvert.SerializeObject(emails.Value.Split(',', StringSplitOptions.TrimEntries).Select(x => new { Email = x }).ToList()),
                    Encoding.UTF8
                    );

                stringContent.Headers.ContentType = new("application/json");
                cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                // Only the endpoint differs from the bulk insert request; the headers and body are
                // built the same way.
                var response = await cli.PostAsync(serverUrl + "/gameadmin/get-not-whitelisted-emails", stringContent);

                var respContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (!string.IsNullOrEmpty(respContent))
                    {
                        throw new Exception(respContent);
                    }
                    throw new Exception("Internal error from gameserver");
                }
                else
                {
                    // An empty successful body means there is nothing to report, so it is replaced
                    // with a readable confirmation.
                    if(string.IsNullOrEmpty(respContent))
                    {
                        respContent = "All emails are whitelisted";
                    }
                    
                    NotWhitelistedEmails = respContent;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /whitelist err: " + ex.Message);
                // Failures go to the page banner, while the dialog keeps showing whatever
                // NotWhitelistedEmails held before.
                Messages.NegativeMessage = ex.Message;
            }
        }

        /// <summary>
        /// Adds the single address in Email. The empty check throws, so the catch below turns it
        /// into the negative message without sending a request.
        /// </summary>
        private async Task AddToWhiteList()
        {
            try
            {
                if (string.IsNullOrEmpty(Email))
                {
                    throw new Exception("Email is required");
                }

                await ClearWhiteListResultMsgs();

                string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var accessToken = await TokenService.ReadIdToken();

                using var cli = new HttpClient();

                var stringContent = new StringContent(
                    JsonConvert.SerializeObject(new { Email = Email }),
                    Encoding.UTF8
                    );

                stringContent.Headers.ContentType = new("application/json");
                cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                var response = await cli.PostAsync(serverUrl + "/gameadmin/add-to-whitelist", stringContent);

                var respContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (!string.IsNullOrEmpty(respContent))
                    {
                        throw new Exception(respContent);
                    }
                    throw new Exception("Internal error from gameserver");
                }
                else
                {
                    // The add endpoint's success body is treated as the updated count, the same
                    // way as for bulk insert.
                    EmailsCount = respContent;
                    Messages.PositiveMessage = "Success";
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /whitelist err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
        }

        /// <summary>
        /// Same request flow as AddToWhiteList but against the remove endpoint. An empty Email sets
        /// the negative message directly and returns before any request.
        /// </summary>
        private async Task RemoveFromWhiteList()
        {
            try
            {
                if (string.IsNullOrEmpty(Email))
                {
                    Messages.NegativeMessage = "Email is required";
                    return;
                }

                await ClearWhiteListResultMsgs();

                string serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var accessToken = await TokenService.ReadIdToken();

                using var cli = new HttpClient();

                var stringContent = new StringContent(
                    JsonConvert.SerializeObject(new { Email = Email }),
                    Encoding.UTF8
                    );

                stringContent.Headers.ContentType = new("application/json");
                cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                // The success body again replaces EmailsCount, so the header count follows the
                // server's answer after a removal.
                var response = await cli.PostAsync(serverUrl + "/gameadmin/remove-from-whitelist", stringContent);

                var respContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (!string.IsNullOrEmpty(respContent))
                    {
                        throw new Exception(respContent);
                    }
                    throw new Exception("Internal error from gameserver");
                }
                else
                {
                    EmailsCount = respContent;
                    Messages.PositiveMessage = "Success";
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /whitelist err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
        }

        /// <summary>
        /// Resets the page banner and both dialog labels. Each request method calls it before its
        /// request, so the visible messages reflect only the latest action. Its body has no await,
        /// so it runs to completion synchronously.
        /// </summary>
        private async Task ClearWhiteListResultMsgs()
        {
            Messages.ClearResultMsgs();
            BulkInsertErrorMessage = "";
            CheckEmailsErrorMessage = "";
        }

        /// <summary>
        /// GETs the count with no request body. On success it updates EmailsCount only, with no
        /// success message, so opening the page shows no banner.
        /// </summary>
        private async Task GetWhiteListCount()
        {
            try
            {
                await ClearWhiteListResultMsgs();

                // The same configuration key as the other requests, only under a different local
                // name.
                string gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                var accessToken = await TokenService.ReadIdToken();

                using var cli = new HttpClient();

                cli.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                var response = await cli.GetAsync(gameServerUrl + "/gameadmin/get-whitelist-count");

                var respContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (!string.IsNullOrEmpty(respContent))
                    {
                        throw new Exception(respContent);
                    }
                    throw new Exception("Internal error from gameserver");
                }
                else
                {
                    // The raw body becomes the displayed count, exactly as in the add and remove
                    // handlers.
                    EmailsCount = respContent;
                }
            }
            catch (Exception ex)
            {
                // A failed count request leaves EmailsCount as it was, which is empty on first
                // load, and shows the error in the banner.
                logger.LogError("[ERROR] /whitelist err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
        }
    }
}
