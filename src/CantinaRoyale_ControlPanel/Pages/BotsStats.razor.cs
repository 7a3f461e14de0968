/*
 * Shows the bots statistics page to users in the GameDev role. Inside an AuthorizeView, a
 * permission set loaded in OnInitializedAsync decides whether a DynamicStatWidget line chart of
 * sessions with bots, fed from /dashboard/GetBotsStats, is drawn. Without the ViewStats flag, the
 * page shows only a centred Homepage heading rather than a permission notice.
 */
namespace CantinaRoyale_ControlPanel.Pages;

using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

[Authorize(Roles = "GameDev")]
[Route("/botsstats")]
public class BotsStats : ComponentBase
{
    #region Injected Services
    [Inject]
    ILogger<BotsStats> logger { get; set; }

    [Inject]
    IConfiguration Configuration { get; set; }

    [Inject]
    PermissionService PermissionService {get; set;}

    [Inject]
    TokenService TokenService {get; set;}
    #endregion

    private ControlPanelPermission permissionsToView;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Bots Stats")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<AuthorizeView>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => RenderContent));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        // Blazor renders once while GetPermissions is still pending and again when it completes.
        // This check therefore first sees the default value and may show the heading before the
        // chart.
        if (permissionsToView.HasFlag(ControlPanelPermission.ViewStats))
        {
            content.OpenElement(6, "div");
            content.OpenComponent<DynamicStatWidget>(7);
            content.AddAttribute(8, "Chart", ChartType.Line);
            content.AddAttribute(9, "TitleForRadzenValueAxis", "Sessions Count");
            content.AddAttribute(10, "Title", "Sessions With Bots");
            content.AddAttribute(11, "Route", "/dashboard/GetBotsStats");
            content.CloseComponent();
            content.CloseElement();
            return;
        }

        content.AddMarkupContent(12, "<h4 class=\"mb-4 \" style=\"text-align:center;\">Homepage</h4>");
    }

    protected override async Task OnInitializedAsync()
    {
        try {
            permissionsToView = await PermissionService.GetPermissions();
        }
        catch(Exception x) {
            // A failed lookup is logged by its message only, and permissionsToView then keeps its
            // default for every later render.
            logger.LogError($"[ERROR] /botsstats err: {x.Message}");
        }
        
    }
}
