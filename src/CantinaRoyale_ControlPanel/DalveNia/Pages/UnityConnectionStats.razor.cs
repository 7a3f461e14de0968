/*
 * A Blazor page, limited to the GameDev role, that shows connection statistics for one platform at
 * a time. On initialization it loads the user's permission flags. Rendering checks the
 * UnityConnectionStats flag and shows either a dropdown of platform names with a StatWidget for
 * the chosen platform, or a red no-permission label. Picking a dropdown entry parses the name back
 * into the enum, stores it and re-renders, so the switch shows the widget whose route serves that
 * platform.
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
using Radzen.Blazor;
using Common;

namespace DalveNia.Pages;

[Authorize(Roles = "GameDev")]
[Route("/unityconnectionstats")]
public class UnityConnectionStats : ComponentBase
{
    [Inject] private ILogger<UnityConnectionStats> logger { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private PermissionService PermissionService { get; set; }
    [Inject] private TokenService TokenService { get; set; }

    /// <summary>
    /// Keeps its default value until OnInitializedAsync assigns it, and stays at that default if
    /// the permission lookup throws.
    /// </summary>
    private ControlPanelPermission permissionsToView;


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Unity Connection Stats")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<AuthorizeView>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(context => content =>
        {
            if (permissionsToView.HasFlag(ControlPanelPermission.UnityConnectionStats))
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "container");
                content.AddMarkupContent(8, "<h4 class=\"mb-4\" style=\"text-align: center\">Welcome on DalveNia</h4>\n            ");

                content.OpenComponent<RadzenDropDown<string>>(9);
                content.AddAttribute(10, "AllowClear", true);
                content.AddAttribute(11, "Class", "w-100");
                content.AddAttribute(12, "Data", statNames);
                // statNames follows the enum's declaration order, so First() is "Android", which
                // matches the initial value of selectedStatWidget.
                content.AddAttribute(13, "SelectedItem", statNames.First());
                content.AddAttribute(14, "SelectedItemsText", statNames.First());
                // OnChange receives the selected item as an object and parses its string form.
                content.AddAttribute(15, "Change", EventCallback.Factory.Create<object>(this, OnChange));
                content.CloseComponent();

                // Each case starts its sequence numbers six apart because RenderStatWidget uses
                // sequence through sequence+5. For example, Windows uses 28 to 33. The ranges end
                // at 45, which leaves 46 onward for the no-permission branch.
                switch (selectedStatWidget)
                {
                    case UnityStats.Android:
                        RenderStatWidget(content, 16, "Android", "/dashboard/GetUnityConnectionAndroidStats");
                        break;
                    case UnityStats.Iphone:
                        RenderStatWidget(content, 22, "Iphone", "/dashboard/GetUnityConnectionIphoneStats");
                        break;
                    case UnityStats.Windows:
                        RenderStatWidget(content, 28, "Windows", "/dashboard/GetUnityConnectionWindowsStats");
                        break;
                    case UnityStats.WebGL:
                        RenderStatWidget(content, 34, "WebGL", "/dashboard/GetUnityConnectionWebGLStats");
                        break;
                    case UnityStats.OSX:
                        RenderStatWidget(content, 40, "OSX", "/dashboard/GetUnityConnectionOSXStats");
                        break;
                }

                content.CloseElement();
                // Returning here keeps the no-permission markup below from rendering for permitted
                // users.
                return;
            }

            content.OpenElement(46, "div");
            content.AddAttribute(47, "class", "row mb-4");
            content.OpenComponent<RadzenLabel>(48);
            content.AddAttribute(49, "Text", "You don't have permission to see this page.");
            content.AddAttribute(50, "style", "text-align:center; font-weight: bold; color: #db1212");
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Opens the StatWidget at sequence and sets its five attributes at sequence+1 to sequence+5,
    /// so each caller must reserve six consecutive numbers.
    /// </summary>
    private static void RenderStatWidget(RenderTreeBuilder builder, int sequence, string title, string route)
    {
        builder.OpenComponent<StatWidget>(sequence);
        builder.AddAttribute(sequence + 1, "Title", title);
        builder.AddAttribute(sequence + 2, "TitleForColumnSeriesOne", "Relayed");
        builder.AddAttribute(sequence + 3, "TitleForColumnSeriesTwo", "Direct");
        builder.AddAttribute(sequence + 4, "TitleForRadzenValueAxis", "Users");
        builder.AddAttribute(sequence + 5, "Route", route);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A failure is only logged, and permissionsToView keeps its default.
            permissionsToView = await PermissionService.GetPermissions();
        }
        catch (Exception e)
        {
            logger.LogError("[ERROR] /unityconnectionstats err: " + e.Message);
        }
    }
    
    private enum UnityStats
    {
        Android,
        Iphone,
        Windows,
        WebGL,
        OSX
    }

    /// <summary>
    /// Yields Android, Iphone, Windows, WebGL and OSX as strings, which OnChange turns back into
    /// enum values.
    /// </summary>
    private IEnumerable<string> statNames = Enum.GetNames(typeof(UnityStats));

    private UnityStats selectedStatWidget = UnityStats.Android;

    private void OnChange(object args)
    {
        try
        {
            // A string that matches no enum value leaves the current selection and the rendered
            // widget unchanged.
            if (Enum.TryParse(typeof(UnityStats), args.ToString(), out var newState))
            {
                selectedStatWidget = (UnityStats)newState;
                // Re-runs BuildRenderTree so the switch renders the widget for the newly selected
                // platform.
                StateHasChanged();
            }
        }
        catch (Exception e)
        {
            // An exception is logged as a warning, and the previous selection stays in place.
            logger.LogWarning("[WARNING] /unityconnectionstats  err: " + e.Message);
        }
    }
    
}
