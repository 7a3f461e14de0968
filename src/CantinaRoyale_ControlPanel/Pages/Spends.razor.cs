/*
 * Shows a spending chart page limited to the GameDev role, rendering a StatWidget for transaction
 * counts and crowns spent when the user's permissions include ViewSpends, and a red notice
 * otherwise. OnInitializedAsync loads the permissions once; a failure there is only logged.
 */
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
using Radzen.Blazor;
using System.Net.Http.Headers;
using Common;

namespace CantinaRoyale_ControlPanel.Pages
{
    [Authorize(Roles = "GameDev")]
    [Route("/spends")]
    public class Spends : ComponentBase
    {
        [Inject] IConfiguration Configuration { get; set; }
        [Inject] ILogger<Spends> logger { get; set; }
        [Inject] PermissionService PermissionService { get; set; }
        [Inject] TokenService TokenService { get; set; }
        /// <summary>
        /// Read on every render. A render that occurs while GetPermissions is still pending, or
        /// after it failed, sees the enum's default value.
        /// </summary>
        private ControlPanelPermission permissionsToView; 

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Sets the browser tab title through PageTitle, outside the authorization check.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Home")));
            builder.CloseComponent();

            builder.OpenComponent<AuthorizeView>(3);
            builder.AddAttribute(4, "ChildContent", (RenderFragment<AuthenticationState>)(context => content =>
            {
                // Rechecked on each render, so the chart replaces the notice once the permissions
                // arrive and the page re-renders.
                if (permissionsToView.HasFlag(ControlPanelPermission.ViewSpends))
                {
                    content.OpenElement(5, "div");
                    content.AddAttribute(6, "class", "container");
                    content.OpenComponent<StatWidget>(7);
                    content.AddAttribute(8, "TitleForColumnSeriesOne", "Transactions count");
                    content.AddAttribute(9, "TitleForColumnSeriesTwo", "Crowns spent");
                    content.AddAttribute(10, "TitleForRadzenValueAxis", "Spends");
                    content.AddAttribute(11, "Title", "Spends");
                    // The widget receives the chart titles and this dashboard route as parameters.
                    content.AddAttribute(12, "Route", "/dashboard/GetPlayerSpending");
                    content.CloseComponent();
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(13, "div");
                    content.AddAttribute(14, "class", "row mb-4");
                    content.OpenComponent<RadzenLabel>(15);
                    content.AddAttribute(16, "Text", "You don't have permission to see this page.");
                    content.AddAttribute(17, "style", "text-align:center; font-weight: bold; color: #db1212");
                    content.CloseComponent();
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            try 
            {
                permissionsToView = await PermissionService.GetPermissions();
            }
            catch(Exception ex)
            {
                logger.LogError("[ERROR] /spends err: " + ex.Message);
            }
        }

    }
}
