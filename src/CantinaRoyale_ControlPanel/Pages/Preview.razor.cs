/*
 * A Blazor page for GameDev users that loads the WebGL build settings from the control panel
 * backend, shows the production build URL read-only and the preproduction URL editable, and lets
 * the user save, swap or open either build. OnInitializedAsync fetches permissions first and loads
 * settings only when the ViewUnderConstruction flag is set; rendering tests the same flag to
 * choose between the settings card and a denial label. CurrentWebGlSettings is the shared state:
 * GetCurrentWebGlSettings fills it, the text box bindings edit it, Swap mutates it and
 * UpdateWebGlSettings posts it. IsDataLoading disables every button while a request runs, and
 * Messages carries the success or error text shown at the top of the card.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CantinaRoyale_ControlPanel.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using Common.Dto.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CantinaRoyale_ControlPanel.Pages
{
    /// <summary>
    /// Only users in the GameDev role reach this route; the page content is further gated by the
    /// permission flags fetched at initialization.
    /// </summary>
    [Authorize(Roles = "GameDev")]
    [Route("/preview")]
    public class Preview : ComponentBase
    {
        /// <summary>
        /// Read once in OnInitializedAsync; both the settings load and the render branch in
        /// BuildPageContent test ViewUnderConstruction on this value.
        /// </summary>
        private ControlPanelPermission permissionsToView;

        [Inject] private ILogger<Preview> logger { set; get; }
        [Inject] private PermissionService PermissionService { set; get; }
        [Inject] private TokenService TokenService { set; get; }
        [Inject] private NavigationManager NavigationManager { set; get; }
        [Inject] private IConfiguration Configuration { set; get; }
        [Inject] private IJSRuntime JSRuntime { set; get; }
        private string Email { set; get; } = "";

        /// <summary>
        /// Used only to deserialize the GET response; the POST in UpdateWebGlSettings serializes
        /// with default options, so property names go out as declared in C#.
        /// </summary>
        private JsonSerializerOptions camelCaseJsonOptions { get; set; } = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Stays null until a load succeeds; while null the card renders only the messages, and
        /// GoToBuild falls back to the bare game URL.
        /// </summary>
        private WebGlSettings CurrentWebGlSettings { set; get; }

        /// <summary>
        /// Shared by every operation: each request clears it first, and Swap reads it after calling
        /// UpdateWebGlSettings to learn whether the save failed.
        /// </summary>
        ActionMessageResultStrings Messages = new ActionMessageResultStrings();
        /// <summary>
        /// Set true at the start of each backend call and reset to false on both the success and
        /// the error paths, so buttons re-enable either way.
        /// </summary>
        private bool IsDataLoading { set; get; }

        /// <summary>
        /// Hand-written render tree; each sequence number is tied to a fixed source position so
        /// Blazor's diff can match frames between renders, so numbers must stay constant and unique
        /// within a method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Preview")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.OpenComponent<AuthorizeView>(4);
            // The authentication state context is ignored; the fragment only delegates to
            // BuildPageContent, which is rendered just for authorized users.
            builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => content => BuildPageContent(content)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the settings card when the user has ViewUnderConstruction, otherwise a red
        /// denial label.
        /// </summary>
        private void BuildPageContent(RenderTreeBuilder builder)
        {
            if (permissionsToView.HasFlag(ControlPanelPermission.ViewUnderConstruction))
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "row px-3");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "col-md-12 p-3");
                builder.AddMarkupContent(10, "<h4 class=\"mb-4 \" style=\"text-align:center;\">Preview</h4>\n                ");
                builder.OpenComponent<RadzenCard>(11);
                builder.AddAttribute(12, "ChildContent", (RenderFragment)(card => BuildSettingsCard(card)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // Sequence numbers here continue after those used by the card branch, so the two
            // branches never share a number.
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "row mb-4");
            builder.OpenComponent<RadzenLabel>(90);
            builder.AddAttribute(91, "Text", "You don't have permission to see this page.");
            builder.AddAttribute(92, "style", "text-align:center; font-weight: bold; color: #db1212");
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// The message component is emitted before the null check so an error from a failed load is
        /// still visible when no settings arrived.
        /// </summary>
        private void BuildSettingsCard(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ResultMessageComponent>(13);
            builder.AddAttribute(14, "Messages", Messages);
            builder.CloseComponent();

            if (CurrentWebGlSettings == null)
            {
                return;
            }

            // Production url (read only)
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "row mb-4");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-md-12 align-items-center");
            builder.OpenComponent<RadzenLabel>(19);
            builder.AddAttribute(20, "Text", "Production url");
            builder.AddAttribute(21, "style", "font-weight: bold; margin-bottom: 0.5rem;");
            builder.CloseComponent();
            builder.AddMarkupContent(22, "\n                                ");
            builder.OpenComponent<RadzenTextBox>(23);
            // The production URL can't be typed into here; it changes only through Swap, and the
            // binding just reflects the current value.
            builder.AddAttribute(24, "Disabled", true);
            builder.AddAttribute(25, "Placeholder", CurrentWebGlSettings.BuildUrl);
            builder.AddAttribute(26, "style", "width: 100%;");
            builder.AddAttribute(27, "Value", CurrentWebGlSettings.BuildUrl);
            builder.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CurrentWebGlSettings.BuildUrl = value));
            builder.AddAttribute(29, "ValueExpression", (Expression<Func<string>>)(() => CurrentWebGlSettings.BuildUrl));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n                        ");

            // Preproduction url (editable)
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "row mb-4");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "col-md-12 align-items-center");
            builder.OpenComponent<RadzenLabel>(35);
            builder.AddAttribute(36, "Text", "PREproduction url");
            builder.AddAttribute(37, "style", "font-weight: bold; margin-bottom: 0.5rem;");
            builder.CloseComponent();
            builder.AddMarkupContent(38, "\n                                ");
            builder.OpenComponent<RadzenTextBox>(39);
            builder.AddAttribute(40, "Placeholder", CurrentWebGlSettings.PreviewBuildUrl);
            builder.AddAttribute(41, "style", "width: 100%;");
            builder.AddAttribute(42, "Value", CurrentWebGlSettings.PreviewBuildUrl);
            // Edits go straight into CurrentWebGlSettings; nothing reaches the backend until the
            // update or swap button posts the whole object.
            builder.AddAttribute(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CurrentWebGlSettings.PreviewBuildUrl = value));
            builder.AddAttribute(44, "ValueExpression", (Expression<Func<string>>)(() => CurrentWebGlSettings.PreviewBuildUrl));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                        ");

            // Update button
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "row mb-4");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-12");
            builder.OpenComponent<RadzenButton>(50);
            builder.AddAttribute(51, "Disabled", IsDataLoading);
            builder.AddAttribute(52, "ButtonType", ButtonType.Button);
            // Posts the current settings, including any unsaved edit to the preproduction URL.
            builder.AddAttribute(53, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateWebGlSettings));
            builder.AddAttribute(54, "Text", "Update PREproduction url");
            builder.AddAttribute(55, "ButtonStyle", ButtonStyle.Primary);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                        ");

            // Navigation buttons
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "row");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "col-sm-12");
            builder.OpenComponent<RadzenButton>(61);
            builder.AddAttribute(62, "Disabled", IsDataLoading);
            builder.AddAttribute(63, "ButtonType", ButtonType.Button);
            // Passes the current, possibly unsaved, preproduction URL, which GoToBuild escapes
            // into the query string.
            builder.AddAttribute(64, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => GoToBuild(CurrentWebGlSettings.PreviewBuildUrl)));
            builder.AddAttribute(65, "Text", "Go to PREproduction build");
            builder.AddAttribute(66, "ButtonStyle", ButtonStyle.Success);
            builder.AddAttribute(67, "class", "mb-4");
            builder.AddAttribute(68, "style", "margin-right: 0.5rem;");
            builder.CloseComponent();
            builder.AddMarkupContent(69, "\n                                ");
            builder.OpenComponent<RadzenButton>(70);
            builder.AddAttribute(71, "Disabled", IsDataLoading);
            builder.AddAttribute(72, "ButtonType", ButtonType.Button);
            // An empty string makes GoToBuild open the game URL with no BuildUrl parameter.
            builder.AddAttribute(73, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => GoToBuild("")));
            builder.AddAttribute(74, "Text", "Go to production build");
            builder.AddAttribute(75, "ButtonStyle", ButtonStyle.Success);
            builder.AddAttribute(76, "class", "mb-4");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n                        ");

            // Swap button
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "row mb-4");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "col-md-12");
            builder.OpenComponent<RadzenButton>(82);
            builder.AddAttribute(83, "Disabled", IsDataLoading);
            builder.AddAttribute(84, "ButtonType", ButtonType.Button);
            // Exchanges the two URLs and saves them, reverting locally if the save fails.
            builder.AddAttribute(85, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Swap));
            builder.AddAttribute(86, "Text", "Swap PREproduction to production build url");
            builder.AddAttribute(87, "ButtonStyle", ButtonStyle.Danger);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Permissions must be loaded before settings because the load is skipped without
        /// ViewUnderConstruction; this catch only logs, so a permission failure shows no message on
        /// the page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                permissionsToView = await PermissionService.GetPermissions();
                if (permissionsToView.HasFlag(ControlPanelPermission.ViewUnderConstruction))
                {
                    await GetCurrentWebGlSettings();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /preview err: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the settings with the user's ID token as a bearer token and stores them in
        /// CurrentWebGlSettings; every failure ends in the catch, which reports it through
        /// Messages.
        /// </summary>
        private async Task GetCurrentWebGlSettings()
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();

                // The endpoint path is appended by plain concatenation, so a base without a
                // trailing slash yields one slash before gameadmin and a base ending in a slash
                // yields two.
                string? serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                string token = await TokenService.ReadIdToken();

                // A new client is created per call and disposed when the block ends.
                using (var cli = new HttpClient())
                {
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = await cli.GetAsync(serverUrl + "/gameadmin/get-current-webgl-settings");
                    string responseContent = await response.Content.ReadAsStringAsync();

                    // On a non-success status the response body becomes the exception message
                    // shown to the user; an empty body falls back to a message with the status
                    // code.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(responseContent))
                        {
                            throw new Exception(responseContent ?? "");
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver while tried to get current webgl settings. Status code : {response.StatusCode}");
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(responseContent))
                        {
                            // A JSON body of null deserializes to null, which leaves the card
                            // showing only messages.
                            CurrentWebGlSettings = JsonSerializer.Deserialize<WebGlSettings>(responseContent, camelCaseJsonOptions);
                            IsDataLoading = false;
                        }
                        else
                        {
                            // A success status with an empty body is treated as an error, since
                            // there is nothing to deserialize.
                            throw new Exception($"Internal error from gameserver while tried to get current webgl settings. Status code : {response.StatusCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // CurrentWebGlSettings keeps whatever value it had before this call.
                logger.LogError("[ERROR] /preview err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Validates the settings, posts them as JSON and reports the outcome through Messages; it
        /// never rethrows, which Swap depends on.
        /// </summary>
        private async Task UpdateWebGlSettings()
        {
            try
            {
                IsDataLoading = true;
                // Both URLs must be non-empty; throwing here routes to the catch, which shows the
                // message and re-enables the buttons.
                if (CurrentWebGlSettings == null || string.IsNullOrEmpty(CurrentWebGlSettings.BuildUrl) || string.IsNullOrEmpty(CurrentWebGlSettings.PreviewBuildUrl))
                {
                    throw new Exception("Can't update. Invalid webgl settings configuration.");
                }

                // Only the preview URL must be an absolute, well-formed URI, so an absolute
                // address with a scheme and host passes while a relative path such as build/v2
                // fails.
                if (!string.IsNullOrEmpty(CurrentWebGlSettings.PreviewBuildUrl) && !Uri.IsWellFormedUriString(CurrentWebGlSettings.PreviewBuildUrl, UriKind.Absolute))
                {
                    throw new Exception("Invalid preview url");
                }

                Messages.ClearResultMsgs();

                string? serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");
                string token = await TokenService.ReadIdToken();

                using (var cli = new HttpClient())
                {
                    // StringContent defaults to text/plain, so the content type is replaced with
                    // application/json after creation.
                    HttpContent content = new StringContent(JsonSerializer.Serialize(CurrentWebGlSettings), Encoding.UTF8);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = await cli.PostAsync(serverUrl + "/gameadmin/update-webgl-settings", content);
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        if (!string.IsNullOrEmpty(responseContent))
                        {
                            throw new Exception(responseContent);
                        }
                        else
                        {
                            throw new Exception($"Internal error from gameserver while tried to get current webgl settings. Status code : {response.StatusCode}");
                        }
                    }
                    else
                    {
                        // Swap overwrites this text with its own success message when it is the
                        // caller.
                        Messages.PositiveMessage = "Successfuly update preview url";
                        IsDataLoading = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /preview err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Swaps the two URLs in memory first, then saves through UpdateWebGlSettings and undoes
        /// the swap if that save reported an error.
        /// </summary>
        private async Task Swap()
        {
            try
            {
                IsDataLoading = true;
                Messages.ClearResultMsgs();
                // Both URLs must be present; otherwise the swap is refused before anything
                // changes.
                if (CurrentWebGlSettings != null && !string.IsNullOrEmpty(CurrentWebGlSettings.PreviewBuildUrl) && !string.IsNullOrEmpty(CurrentWebGlSettings.BuildUrl))
                {
                    // With BuildUrl A and PreviewBuildUrl B, the three assignments leave BuildUrl
                    // B and PreviewBuildUrl A.
                    string tempUrl = CurrentWebGlSettings.BuildUrl;
                    CurrentWebGlSettings.BuildUrl = CurrentWebGlSettings.PreviewBuildUrl;
                    CurrentWebGlSettings.PreviewBuildUrl = tempUrl;
                }
                else
                {
                    throw new Exception("Can't swap. Invalid webgl settings configuration.");
                }

                // UpdateWebGlSettings catches its own errors and only sets NegativeMessage, so a
                // failed save does not throw here. It is undone locally instead, and its error is
                // shown alone.
                await UpdateWebGlSettings();
                // The tuple assignment swaps back, restoring A and B; returning here keeps the
                // update's error as the only message, and IsDataLoading was already reset by that
                // method's catch.
                if (Messages.CheckAreThereAnyErrors())
                {
                    (CurrentWebGlSettings.BuildUrl, CurrentWebGlSettings.PreviewBuildUrl) = (CurrentWebGlSettings.PreviewBuildUrl, CurrentWebGlSettings.BuildUrl);
                    return;
                }

                // Replaces the update's own success text with one describing the swap.
                Messages.PositiveMessage = "Successfuly swaped and saved";
                IsDataLoading = false;
            }
            catch (Exception ex)
            {
                logger.LogError("[ERROR] /preview err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
                IsDataLoading = false;
            }
        }

        /// <summary>
        /// Opens the game in a new browser tab through the JavaScript open function, optionally
        /// passing a build URL as a query parameter.
        /// </summary>
        public async Task GoToBuild(string BuildUrl)
        {
            try
            {
                // Read from the same Domains section as the backend URL.
                string gameUrl = Configuration.GetSection("Domains").GetValue<string>("Game_Server_Url");

                // Any non-empty BuildUrl is escaped into the BuildUrl query value; when settings
                // never loaded, the bare game URL is opened instead.
                if (CurrentWebGlSettings != null && !(string.IsNullOrEmpty(BuildUrl)))
                {
                    // Escaping keeps the build URL intact as one query value, so a build URL
                    // containing slashes, a question mark or an equals sign cannot split into
                    // separate parameters.
                    var startingUrl = gameUrl + "?BuildUrl=" + Uri.EscapeDataString(BuildUrl);
                    await JSRuntime.InvokeVoidAsync("open", startingUrl, "_blank");
                }
                else
                {
                    // A missing game URL setting becomes an empty string rather than null before
                    // being passed to open.
                    var startingUrl = gameUrl ?? "";
                    await JSRuntime.InvokeVoidAsync("open", startingUrl, "_blank");
                }
            }
            catch (Exception ex)
            {
                // This method never sets IsDataLoading, so the catch only logs and shows the
                // error.
                logger.LogError("[ERROR] /preview err: " + ex.Message);
                Messages.NegativeMessage = ex.Message;
            }
        }
    }
}
