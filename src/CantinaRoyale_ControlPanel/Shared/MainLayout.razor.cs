/*
 * Builds the page shell in code with RenderTreeBuilder: a header, a sidebar and a main article
 * that holds the routed Body. Two AuthorizeView components choose content by sign-in state. The
 * header shows either the logo, avatar, user-name link and Logout button, or the logo and a Login
 * button, while the NavMenu sidebar appears only for users in the GameDev role. Header content
 * reads the avatar and userName claims from the current principal and the environment name from
 * configuration.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Configuration;
using Radzen;
using Radzen.Blazor;

namespace CantinaRoyale_ControlPanel.Shared
{
    public class MainLayout : LayoutComponentBase
    {
        [Inject]
        private NavigationManager nav { get; set; }

        [Inject]
        private IConfiguration configuration { get; set; }

        [Inject]
        private SignOutSessionStateManager SignOutManager { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");

            builder.OpenElement(2, "header");
            builder.AddAttribute(3, "class", "px-4");
            builder.OpenComponent<AuthorizeView>(4);
            // The Authorized template passes the state's User on to the helper, so the header code
            // never asks for authentication state itself.
            builder.AddAttribute(5, "Authorized", (RenderFragment<AuthenticationState>)(context => headerBuilder => RenderAuthorizedHeader(headerBuilder, context.User)));
            // The state is ignored here, and the method group is turned into a RenderFragment for
            // the anonymous header.
            builder.AddAttribute(6, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => RenderAnonymousHeader));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "content-wrapper");
            builder.OpenComponent<AuthorizeView>(9);
            // With Roles set, ChildContent renders only for users in the GameDev role. No
            // NotAuthorized template is given, so all other users, signed in or not, get no
            // sidebar at all.
            builder.AddAttribute(10, "Roles", "GameDev");
            builder.AddAttribute(11, "ChildContent", (RenderFragment<AuthenticationState>)(context => sidebarBuilder =>
            {
                // Sequence numbers start again at 0 because this fragment is rendered through its
                // own builder.
                sidebarBuilder.OpenElement(0, "div");
                sidebarBuilder.AddAttribute(1, "class", "sidebar");
                sidebarBuilder.OpenComponent<NavMenu>(2);
                sidebarBuilder.CloseComponent();
                sidebarBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenElement(12, "main");
            builder.OpenElement(13, "article");
            builder.AddAttribute(14, "class", "content px-4");
            builder.AddContent(15, Body);
            builder.CloseElement();
            builder.CloseElement();
            // Closes the content-wrapper div, and the next close ends the outer page div.
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderLogo(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "header-logo");
            builder.AddMarkupContent(2, "<img class=\"logo\" src=\"/images/cantina_logo.svg\" alt=\"logo\">");
            builder.OpenElement(3, "h4");
            builder.AddContent(4, "Control Panel - ");
            // The environment is read from configuration on each render. If the key is missing,
            // the heading ends at "Control Panel - ".
            builder.AddContent(5, env);
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderAuthorizedHeader(RenderTreeBuilder builder, ClaimsPrincipal user)
        {
            builder.OpenElement(0, "div");
            // The region scopes RenderLogo's sequence numbers, which start at 0, so they cannot
            // clash with the numbers used in this method.
            builder.OpenRegion(1);
            RenderLogo(builder);
            builder.CloseRegion();
            builder.CloseElement();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "header-right");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "header-avatar");
            builder.OpenElement(6, "img");
            // GetClaim returns null when the principal has no avatar claim.
            builder.AddAttribute(7, "src", GetClaim(user, "avatar"));
            builder.AddAttribute(8, "alt", "Avatar");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<NavLink>(9);
            builder.AddAttribute(10, "class", "nav-link");
            builder.AddAttribute(11, "href", "/admin");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(labelBuilder =>
            {
                labelBuilder.OpenComponent<RadzenLabel>(0);
                labelBuilder.AddAttribute(1, "Text", GetClaim(user, "userName"));
                labelBuilder.AddAttribute(2, "style", "margin-right: 20px; font-weight: bold;");
                labelBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<RadzenButton>(13);
            builder.AddAttribute(14, "ButtonType", ButtonType.Button);
            // The callback is created with this component as receiver, so the layout re-renders
            // after Logout completes.
            builder.AddAttribute(15, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            builder.AddAttribute(16, "Text", "Logout");
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderAnonymousHeader(RenderTreeBuilder builder)
        {
            // The region keeps RenderLogo's sequence numbers apart from the Login button's numbers
            // that follow.
            builder.OpenRegion(0);
            RenderLogo(builder);
            builder.CloseRegion();

            builder.OpenComponent<RadzenButton>(1);
            builder.AddAttribute(2, "ButtonType", ButtonType.Button);
            builder.AddAttribute(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Login));
            builder.AddAttribute(4, "Text", "Login");
            builder.AddAttribute(5, "ButtonStyle", ButtonStyle.Primary);
            builder.CloseComponent();
        }

        private static string GetClaim(ClaimsPrincipal user, string type)
        {
            // Only the first claim of the given type counts. Later duplicates are ignored, and
            // null is returned when none match.
            return user.Claims.FirstOrDefault(x => x.Type == type)?.Value;
        }

        public async Task Logout()
        {
            // The sign-out state is recorded before navigating, so the logout page that handles
            // the route can find it.
            await SignOutManager.SetSignOutState();
            nav.NavigateTo("authentication/logout");
        }

        public async Task Login()
        {
            // Nothing is awaited, so the navigation runs at once and an already completed task is
            // returned. The relative path resolves against the app's base URI.
            nav.NavigateTo("authentication/login");
        }

        /// <summary>
        /// Read by RenderLogo to label the header with the configured environment name.
        /// </summary>
        public string env
        {
            get
            {
                return configuration.GetValue<string>("environment");
            }
        }
    }
}
