/*
 * Renders a hand-built Blazor page where a user whose permissions include SendEmails picks a
 * player nickname and sends that player an email through the control panel backend.
 * OnInitializedAsync checks the permission and either redirects away or calls GetAllNicknames,
 * whose result feeds the receiver autocomplete. The form fields write straight into
 * EmailOptionsObj and CurrentReceiverValue through two-way bindings. Submit serializes
 * EmailOptionsObj as JSON and posts it with the nickname in the query string. Both requests read
 * the backend base URL from configuration, send the ID token as a bearer token, report results
 * through the shared Messages object and toggle IsDataLoading to disable the inputs.
 */
using Common.Data.Entities;
using Common.Dto.ControPanel;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Radzen;
using Radzen.Blazor;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using Common;

namespace CantinaRoyale_ControlPanel.Pages
{
    [Route("/sendemail")]
    public class SendEmailPage : ComponentBase
    {

        [Inject]
        NavigationManager nav { get; set; }

        [Inject]
        PermissionService PermissionService { get; set; }

        /// <summary>
        /// Filled from PermissionService during initialization; only its SendEmails flag is checked
        /// on this page.
        /// </summary>
        private ControlPanelPermission PermissionsToView;

        [Inject]
        private ILogger<SendEmailPage> logger { get; set; }

        [Inject]
        private TokenService TokenService { get; set; }

        [Inject] IConfiguration Configuration { get; set; }

        /// <summary>
        /// Read by BuildEmailFieldset on each render to disable the inputs; the request methods set
        /// it true when they start and false after a success or a caught exception.
        /// </summary>
        bool IsDataLoading { get; set; }

        /// <summary>
        /// Starts empty, so the autocomplete renders disabled until GetAllNicknames replaces it.
        /// The replacement is a deferred Select projection, so Count() and the autocomplete re-run
        /// it over the stored list on each render.
        /// </summary>
        private IEnumerable<NicknameGameStats> AllNicknames { get; set; } = new List<NicknameGameStats>();
        /// <summary>
        /// Holds the autocomplete text; Submit sends it as the nickname query parameter, and an
        /// empty value stops Submit before any request.
        /// </summary>
        private string CurrentReceiverValue {get; set;} = "";

        /// <summary>
        /// Passed to ResultMessageComponent; each request method clears it first and then sets
        /// PositiveMessage or NegativeMessage.
        /// </summary>
        private ActionMessageResultStrings Messages = new ActionMessageResultStrings();
        /// <summary>
        /// The JSON payload for Submit. The form edits From, Subject and Text; Body is bound by no
        /// field on this page, and ToEmails stays empty because the receiver travels in the query
        /// string.
        /// </summary>
        private EmailOptions EmailOptionsObj {get; set;} = 
        new EmailOptions()
        {
            ToEmails = new List<string>(),
            From = "notification@fentara.example",
            Body = string.Empty,
            Subject = string.Empty
        };

        /// <summary>
        /// Builds by hand what a .razor template would produce. Everything sits inside
        /// AuthorizeView's child content, so it renders only for an authorized user. The literal
        /// sequence numbers let the renderer diff frames between renders, so each call site keeps a
        /// fixed number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            // The authentication state arrives as context but is not used; the layout is the same
            // for any authorized user.
            builder.AddAttribute(1, "ChildContent", (RenderFragment<AuthenticationState>)(context => content =>
            {
                content.OpenComponent<ResultMessageComponent>(2);
                content.AddAttribute(3, "Messages", Messages);
                content.CloseComponent();

                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "container");

                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "row");
                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "col");
                content.OpenComponent<RadzenFieldset>(10);
                content.AddAttribute(11, "Text", "Send emails");
                // BuildEmailFieldset is passed as a RenderFragment, so its sequence numbers form
                // their own range starting at 0.
                content.AddAttribute(12, "ChildContent", (RenderFragment)BuildEmailFieldset);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "row justify-content-center");
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "col-md-12 d-flex align-items-end justify-content-center");
                content.AddAttribute(17, "style", "margin-top: 16px;");
                content.OpenComponent<RadzenButton>(18);
                content.AddAttribute(19, "ButtonType", ButtonType.Submit);
                content.AddAttribute(20, "Icon", "save");
                // The EventCallback is created with this page as receiver, so the page re-renders
                // once Submit's task completes.
                content.AddAttribute(21, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                content.AddAttribute(22, "Text", "Send");
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void BuildEmailFieldset(RenderTreeBuilder fieldset)
        {
            // Receiver
            fieldset.OpenElement(0, "div");
            fieldset.AddAttribute(1, "class", "row");
            fieldset.OpenElement(2, "div");
            fieldset.AddAttribute(3, "class", "col align-items-center d-flex");
            fieldset.OpenComponent<RadzenLabel>(4);
            fieldset.AddAttribute(5, "Text", "To:");
            fieldset.CloseComponent();
            fieldset.CloseElement();
            fieldset.OpenElement(6, "div");
            fieldset.AddAttribute(7, "class", "col-md-11 mb-2 align-items-center d-flex");
            fieldset.OpenComponent<RadzenAutoComplete>(8);
            // For example, if GetAllNicknames failed, AllNicknames stays empty and the receiver
            // cannot be chosen.
            fieldset.AddAttribute(9, "Disabled", IsDataLoading || AllNicknames.Count() == 0);
            fieldset.AddAttribute(10, "Data", AllNicknames);
            // Names the NicknameGameStats property that is shown and filtered on; typing "bob"
            // also matches "Bob".
            fieldset.AddAttribute(11, "TextProperty", "Nickname");
            fieldset.AddAttribute(12, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            fieldset.AddAttribute(13, "style", "width: 100%;");
            fieldset.AddAttribute(14, "Value", CurrentReceiverValue);
            fieldset.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CurrentReceiverValue = value));
            fieldset.AddAttribute(16, "ValueExpression", (Expression<Func<string>>)(() => CurrentReceiverValue));
            fieldset.CloseComponent();
            fieldset.CloseElement();
            fieldset.CloseElement();

            // Sender
            fieldset.OpenElement(17, "div");
            fieldset.AddAttribute(18, "class", "row");
            fieldset.OpenElement(19, "div");
            fieldset.AddAttribute(20, "class", "col align-items-center d-flex");
            fieldset.OpenComponent<RadzenLabel>(21);
            fieldset.AddAttribute(22, "Text", "From:");
            fieldset.CloseComponent();
            fieldset.CloseElement();
            fieldset.OpenElement(23, "div");
            fieldset.AddAttribute(24, "class", "col-md-11 mb-2 align-items-center d-flex");
            fieldset.OpenComponent<RadzenTextBox>(25);
            fieldset.AddAttribute(26, "Disabled", IsDataLoading);
            fieldset.AddAttribute(27, "style", "width: 100%;");
            fieldset.AddAttribute(28, "Name", "Cc");
            fieldset.AddAttribute(29, "Value", EmailOptionsObj.From);
            // Writes straight into EmailOptionsObj, so the edited sender is serialized by the next
            // Submit.
            fieldset.AddAttribute(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => EmailOptionsObj.From = value));
            fieldset.AddAttribute(31, "ValueExpression", (Expression<Func<string>>)(() => EmailOptionsObj.From));
            fieldset.CloseComponent();
            fieldset.CloseElement();
            fieldset.CloseElement();

            // Subject
            fieldset.OpenElement(32, "div");
            fieldset.AddAttribute(33, "class", "row");
            fieldset.OpenElement(34, "div");
            fieldset.AddAttribute(35, "class", "col mb-2 align-items-center d-flex");
            fieldset.OpenComponent<RadzenTextBox>(36);
            fieldset.AddAttribute(37, "Disabled", IsDataLoading);
            fieldset.AddAttribute(38, "style", "width: 100%;");
            fieldset.AddAttribute(39, "Name", "Subject");
            fieldset.AddAttribute(40, "Placeholder", "Subject");
            fieldset.AddAttribute(41, "Value", EmailOptionsObj.Subject);
            fieldset.AddAttribute(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => EmailOptionsObj.Subject = value));
            fieldset.AddAttribute(43, "ValueExpression", (Expression<Func<string>>)(() => EmailOptionsObj.Subject));
            fieldset.CloseComponent();
            fieldset.CloseElement();
            fieldset.CloseElement();

            // Text
            fieldset.OpenElement(44, "div");
            fieldset.AddAttribute(45, "class", "row");
            fieldset.OpenElement(46, "div");
            fieldset.AddAttribute(47, "class", "col align-items-center d-flex");
            fieldset.OpenComponent<RadzenTextArea>(48);
            fieldset.AddAttribute(49, "Disabled", IsDataLoading);
            fieldset.AddAttribute(50, "Rows", 10);
            fieldset.AddAttribute(51, "style", "width: 100%;");
            fieldset.AddAttribute(52, "Name", "Text");
            fieldset.AddAttribute(53, "Placeholder", "Text...");
            fieldset.AddAttribute(54, "Value", EmailOptionsObj.Text);
            fieldset.AddAttribute(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => EmailOptionsObj.Text = value));
            fieldset.AddAttribute(56, "ValueExpression", (Expression<Func<string>>)(() => EmailOptionsObj.Text));
            fieldset.CloseComponent();
            fieldset.CloseElement();
            fieldset.CloseElement();
        }

        /// <summary>
        /// Without the SendEmails flag the user is sent to the root before any nickname request is
        /// made.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            PermissionsToView = await PermissionService.GetPermissions();

            // HasFlag passes for any permission combination that includes SendEmails.
            if(PermissionsToView.HasFlag(ControlPanelPermission.SendEmails))
            {
                await GetAllNicknames();

                // Re-renders so the autocomplete picks up the loaded list.
                StateHasChanged();

                IsDataLoading = false;
            }
            else
            {
                // forceLoad is false, so navigation stays inside the running app without a full
                // page reload.
                nav.NavigateTo("/", false);
            }
        }

        /// <summary>
        /// Checks the receiver, then posts EmailOptionsObj to the backend's
        /// send-default-email-by-nickname endpoint. A non-success status is turned into an
        /// exception, so server errors, transport errors and other failures all end in the catch,
        /// which logs the error, shows it and re-enables the form.
        /// </summary>
        async Task Submit()
        {
            try
            {
                IsDataLoading = true;

                Messages.ClearResultMsgs();

                // Stops with a message and no network call when no nickname is entered.
                if(String.IsNullOrEmpty(CurrentReceiverValue))
                {
                    Messages.NegativeMessage =  "Missing receiver";

                    IsDataLoading = false;
                    
                    StateHasChanged();

                    return;
                }


                var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                // The ID token is the value sent as the bearer credential in the header below.
                var idToken = await TokenService.ReadIdToken();

                using (var client = new HttpClient())
                {   
                    // Set the access token in the request header
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                    // The StringContent constructor sets a text/plain content type with a charset;
                    // the next line replaces it with plain application/json, and the body bytes
                    // stay UTF-8.
                    var content = new StringContent(JsonConvert.SerializeObject(EmailOptionsObj), System.Text.Encoding.UTF8);

                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    // EscapeDataString keeps the nickname a single query value; for example "A&B"
                    // is sent as "A%26B" instead of starting a new parameter.
                    var response = await client.PostAsync($"{serverUrl}/sendemails/send-default-email-by-nickname?nickname={Uri.EscapeDataString(CurrentReceiverValue)}", content);

                    // The body is read before the status check so the server's error text can
                    // become the shown message.
                    var result = await response.Content.ReadAsStringAsync();

                    if(!response.IsSuccessStatusCode)
                    {
                        
                            if(!String.IsNullOrEmpty(result))
                            {
                                // Thrown only to reach the catch below, which puts the server's
                                // text in NegativeMessage.
                                throw new Exception(result);
                            }
                            else
                            {
                                throw new Exception($"Internal error from gameserver while sending emails");
                            }
                     
                    }
                    else
                    {
                        Messages.PositiveMessage =  $"Successfully sent emails";

                        IsDataLoading = false;
                    
                        StateHasChanged();
                    }
                
                }
            }
            catch(Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                logger.LogError("[ERROR] /sendemail err: " + ex.Message);

                Messages.NegativeMessage =  ex.Message;

                IsDataLoading = false;
                
                StateHasChanged();
            }
        }

          /// <summary>
          /// GETs the nickname list as a JSON array of strings and wraps each name in a
          /// NicknameGameStats for the autocomplete. Only status 200 counts as success; any other
          /// status throws with the body text, or returns without a message when the body is empty.
          /// </summary>
          private async Task GetAllNicknames()
        {       
            try
            {
                IsDataLoading = true;

                Messages.ClearResultMsgs();

                // Same Domains:Control_Panel_Backend_Url setting that Submit uses.
                var gameServerUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

                var idToken = await TokenService.ReadIdToken();

                using (var client = new HttpClient())
                {   
                    // Set the access token in the request header
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                    var response = await client.GetAsync($"{gameServerUrl}/useritemmanagement/getallnicknames");

                    var result = await response.Content.ReadAsStringAsync();

                    if(response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                                                // A body of "null" yields a null list, and the
                                                // Select below then throws, which the catch turns
                                                // into a NegativeMessage.
                                                var nicknames = JsonConvert.DeserializeObject<List<string>>(result);

                        AllNicknames = nicknames.Select(x => new NicknameGameStats
                        {
                            Nickname = x
                        });

                        IsDataLoading = false;
                    }
                    else
                    {
                        if(!String.IsNullOrEmpty(result))
                        {
                            throw new Exception(result);
                        }
                        else
                        {
                            return;
                        }
                    }                                                
                }
            }
            catch(Exception e)
            {
                logger.LogError($"[ERROR] /sendemail err: " + e.Message);
                // No StateHasChanged here; OnInitializedAsync, the caller, re-renders after this
                // method returns.
                Messages.NegativeMessage =  e.Message;
                IsDataLoading = false;
            }
        }
    }
}
