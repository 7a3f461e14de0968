/*
 * Shows the borrow statistics page to users in the GameDev role. It sets the page title and,
 * inside an AuthorizeView, draws a StatWidget that charts public and direct borrows from
 * /dashboard/GetBorrowStats. The widget appears only when the permissions loaded at initialization
 * include ViewStats; otherwise a red notice is shown. OnInitializedAsync fills permissionsToView,
 * and RenderContent reads it on every render.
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
using Radzen.Blazor;

[Authorize(Roles = "GameDev")]
[Route("/borrowstats")]
public class BorrowStats : ComponentBase
{
    #region Injected Services
    [Inject]
    ILogger<BorrowStats> logger { get; set; }

    [Inject]
    IConfiguration Configuration { get; set; }

    [Inject]
    PermissionService PermissionService {get; set;}

    [Inject]
    TokenService TokenService {get; set;}
    #endregion

    /// <summary>
    /// Filled once by OnInitializedAsync. Until that call finishes, or if it throws, the field
    /// keeps the enum's default value, and rendering branches on that value.
    /// </summary>
    private ControlPanelPermission permissionsToView;

    /// <summary>
    /// Sequence numbers 0 to 5 are fixed literals so the Blazor diff can match frames between
    /// renders. RenderContent continues from 6 so no number is reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Borrows")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<AuthorizeView>(4);
        // The lambda ignores the authentication state and returns RenderContent as the fragment,
        // so the permission check, not that state, decides what appears.
        builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => RenderContent));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        if (permissionsToView.HasFlag(ControlPanelPermission.ViewStats))
        {
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "container");
            content.OpenComponent<StatWidget>(8);
            content.AddAttribute(9, "TitleForColumnSeriesOne", "Public borrows");
            content.AddAttribute(10, "TitleForColumnSeriesTwo", "Direct borrows");
            content.AddAttribute(11, "TitleForRadzenValueAxis", "Borrows");
            content.AddAttribute(12, "Title", "Borrows");
            content.AddAttribute(13, "Route", "/dashboard/GetBorrowStats");
            content.CloseComponent();
            content.CloseElement();
            return;
        }

        content.OpenElement(14, "div");
        content.AddAttribute(15, "class", "row mb-4");
        content.OpenComponent<RadzenLabel>(16);
        content.AddAttribute(17, "Text", "You don't have permission to see this page.");
        content.AddAttribute(18, "style", "text-align:center; font-weight: bold; color: #db1212");
        content.CloseComponent();
        content.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try {
            permissionsToView = await PermissionService.GetPermissions();
        }
        catch(Exception x) {
            // Only the exception message is logged, and the page still renders with
            // permissionsToView left unset.
            logger.LogError($"[ERROR] /borrowstats err: {x.Message}");
        }
        
    }
}
