/*
 * Renders, through a hand-built render tree, a page where a user holding the ViewTokens permission
 * browses NFTs and fungible tokens from the control-panel backend and sends a chosen set to one
 * receiver address. Each grid pulls one page of rows through its LoadData callback, which reads
 * the backend URL from configuration, adds the ID token as a bearer header and asks for a page by
 * offset and size. Choices live on the row objects themselves: the NFT checkbox writes IsSelected
 * and the amount box writes Amount. The send button gathers those values into TokenDto entries,
 * posts them with the receiver, and reports the outcome in a Radzen alert dialog.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net.Http.Headers;
using DalveNia.Helpers;
using CantinaRoyale_ControlPanel.Sevices;
using CantinaRoyale_ControlPanel.Shared;
using CantinaRoyale_ControlPanel.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.IdentityModel.Tokens;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Radzen;
using Radzen.Blazor;
using VerkoSdk.ApiModels;
using VerkoSdk.ApiModels.SendTokensDto;
using static Common.Dto.Tokens.TokensDto;
using Task = System.Threading.Tasks.Task;

namespace DalveNia.Pages;
[Route("/stage-tokens")]
public class Tokens : ComponentBase
{
    #region System properties


    /// <summary>
    /// Permission flags read in OnInitializedAsync. Until that await finishes, the field holds the
    /// enum's default value, so a render that runs earlier shows the guarded area only if that
    /// default already includes ViewTokens.
    /// </summary>
    private Common.ControlPanelPermission permissionsToView;

    [Inject] DialogService DialogService { get; set; }
    [Inject] ILogger<Tokens> logger { get; set; }

    [Inject] PermissionService PermissionService { get; set; }
    [Inject] TokenService TokenService { get; set; }

    [Inject] private IConfiguration Configuration { get; set; }
    #endregion

    #region Data load
    /// <summary>
    /// Each loader sets its flag to true at its start and back to false in its finally block. The
    /// NFT flag also disables the receiver box and the send button while NFT rows load.
    /// </summary>
    bool IsNFTDataLoading { get; set; } = false;
    bool IsTokenDataLoading { get; set; } = false;
    RadzenDataGrid<NFT> NFTDataGrid;

    RadzenDataGrid<FTokens> TokenDataGrid;

   
    IEnumerable<FTokens> tokens;
    
    #endregion

    /// <summary>
    /// One instance feeds both ResultMessageComponents, so both show the same text. Each loader
    /// clears it first, so an error from one grid's load is wiped when the other grid loads after
    /// it.
    /// </summary>
    private ActionMessageResultStrings Messages = new ActionMessageResultStrings();
    private IEnumerable<NFT> nfts;

    /// <summary>
    /// Passed to the grids as their total row count. Both loaders set these to 100 whatever the
    /// response holds.
    /// </summary>
    private int nftCount;
    private int tokenCount;

    /// <summary>
    /// Receiver address bound to the text box and sent as DestinationAddress. It stays null until
    /// the user types.
    /// </summary>
    private string NFTsReceiver { get; set; }

    private string CountTokensToMint { get; set; }



    /// <summary>
    /// Sequence numbers are literal constants tied to each source position. The renderer's diff
    /// uses them to match frames between renders, so they must not be computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tokens")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<h3>Tokens</h3>\n");
        builder.OpenComponent<AuthorizeView>(5);
        // AuthorizeView calls this fragment only for an authenticated user. The
        // AuthenticationState context is ignored, and the ViewTokens check happens inside
        // BuildAuthorizedContent.
        builder.AddAttribute(6, "ChildContent", (RenderFragment<AuthenticationState>)(context => authorized => BuildAuthorizedContent(authorized)));
        builder.CloseComponent();
    }

    private void BuildAuthorizedContent(RenderTreeBuilder builder)
    {
        // Without ViewTokens nothing at all renders here, not even a message.
        if (permissionsToView.HasFlag(Common.ControlPanelPermission.ViewTokens))
        {
            builder.OpenComponent<ResultMessageComponent>(7);
            builder.AddAttribute(8, "Messages", Messages);
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\n        ");
            builder.OpenComponent<RadzenDataGrid<NFT>>(10);
            builder.AddAttribute(11, "IsLoading", IsNFTDataLoading);
            builder.AddAttribute(12, "Count", nftCount);
            builder.AddAttribute(13, "Data", nfts);
            // The grid calls LoadNFTData on first display and again on each page, sort or filter
            // change. The result replaces nfts wholesale.
            builder.AddAttribute(14, "LoadData", EventCallback.Factory.Create<LoadDataArgs>(this, LoadNFTData));
            // With Count fixed at 100, the pager offers ceil(100/15) = 7 pages.
            builder.AddAttribute(15, "PageSize", 15);
            builder.AddAttribute(16, "AllowColumnResize", true);
            builder.AddAttribute(17, "AllowFiltering", true);
            builder.AddAttribute(18, "FilterMode", FilterMode.SimpleWithMenu);
            builder.AddAttribute(19, "AllowPaging", true);
            builder.AddAttribute(20, "AllowSorting", true);
            builder.AddAttribute(21, "class", "mb-3");
            builder.AddAttribute(22, "Columns", (RenderFragment)BuildNFTColumns);
            builder.AddComponentReferenceCapture(61, grid => NFTDataGrid = (RadzenDataGrid<NFT>)grid);
            builder.CloseComponent();

            builder.OpenComponent<ResultMessageComponent>(62);
            builder.AddAttribute(63, "Messages", Messages);
            builder.CloseComponent();
            builder.AddMarkupContent(64, "\n        ");
            builder.OpenComponent<RadzenDataGrid<FTokens>>(65);
            builder.AddAttribute(66, "IsLoading", IsTokenDataLoading);
            builder.AddAttribute(67, "Count", tokenCount);
            builder.AddAttribute(68, "Data", tokens);
            builder.AddAttribute(69, "LoadData", EventCallback.Factory.Create<LoadDataArgs>(this, LoadTokenData));
            // With Count fixed at 100 and three rows a page, the pager offers 34 pages.
            builder.AddAttribute(70, "PageSize", 3);
            builder.AddAttribute(71, "AllowColumnResize", true);
            builder.AddAttribute(72, "AllowFiltering", true);
            builder.AddAttribute(73, "FilterMode", FilterMode.SimpleWithMenu);
            builder.AddAttribute(74, "AllowPaging", true);
            builder.AddAttribute(75, "AllowSorting", true);
            builder.AddAttribute(76, "Columns", (RenderFragment)BuildTokenColumns);
            builder.AddComponentReferenceCapture(102, grid => TokenDataGrid = (RadzenDataGrid<FTokens>)grid);
            builder.CloseComponent();

            builder.OpenComponent<RadzenCard>(103);
            builder.AddAttribute(104, "class", "mt-3");
            builder.AddAttribute(105, "ChildContent", (RenderFragment)BuildSendCard);
            builder.CloseComponent();
            builder.AddMarkupContent(128, "\n        ");
            // DialogService needs a RadzenDialog host in the tree to display the alerts that
            // ShowModal opens.
            builder.OpenComponent<RadzenDialog>(129);
            builder.CloseComponent();
        }
    }

    private void BuildNFTColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenDataGridColumn<NFT>>(23);
        builder.AddAttribute(24, "Property", "selected");
        builder.AddAttribute(25, "Title", "Select");
        builder.AddAttribute(26, "Width", "100px");
        // Draws a checkbox bound two-way to nft.IsSelected. onchange writes the new value onto the
        // row object, and onclick passes the same row to HandleSelection.
        builder.AddAttribute(27, "Template", (RenderFragment<NFT>)(nft => cell =>
        {
            cell.OpenElement(28, "input");
            cell.AddAttribute(29, "type", "checkbox");
            cell.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleSelection(nft)));
            cell.AddAttribute(31, "checked", BindConverter.FormatValue(nft.IsSelected, null));
            cell.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => nft.IsSelected = value, nft.IsSelected, null));
            // Marks checked as an attribute the browser changes by itself, the same way the @bind
            // form of this markup does, so the diff treats it as updated by the user.
            cell.SetUpdatesAttributeName("checked");
            cell.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(33, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<NFT>>(34);
        builder.AddAttribute(35, "Property", "Identifier");
        builder.AddAttribute(36, "Title", "ID");
        builder.AddAttribute(37, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(38, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<NFT>>(39);
        builder.AddAttribute(40, "Property", "Name");
        builder.AddAttribute(41, "Title", "Name");
        builder.AddAttribute(42, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<NFT>>(44);
        builder.AddAttribute(45, "Property", "Rarity");
        builder.AddAttribute(46, "Title", "Rarity");
        builder.AddAttribute(47, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(48, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<NFT>>(49);
        builder.AddAttribute(50, "Property", "Level");
        builder.AddAttribute(51, "Title", "Level");
        builder.AddAttribute(52, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<NFT>>(54);
        builder.AddAttribute(55, "Title", "Link");
        builder.AddAttribute(56, "Width", "100px");
        // Each row gets a link to its NFT page on the explorer.
        builder.AddAttribute(57, "Template", (RenderFragment<NFT>)(nft => cell =>
        {
            cell.OpenComponent<RadzenLink>(58);
            // The link is the configured explorer domain plus "/nfts/" plus the identifier, e.g.
            // domain + "/nfts/ABC-1a2b-01". explorerDomain is only set once ViewTokens is granted,
            // and it stays null until OnInitializedAsync has read it.
            cell.AddAttribute(59, "Path", explorerDomain + "/nfts/" + nft.Identifier);
            cell.AddAttribute(60, "Text", "URL");
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildTokenColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenDataGridColumn<FTokens>>(77);
        builder.AddAttribute(78, "Property", "Identifier");
        builder.AddAttribute(79, "Title", "ID");
        builder.AddAttribute(80, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(81, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<FTokens>>(82);
        builder.AddAttribute(83, "Property", "Balance");
        builder.AddAttribute(84, "Title", "Balance");
        builder.AddAttribute(85, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(86, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<FTokens>>(87);
        builder.AddAttribute(88, "Property", "Type");
        builder.AddAttribute(89, "Title", "Type");
        builder.AddAttribute(90, "Width", "100px");
        builder.CloseComponent();
        builder.AddMarkupContent(91, "\n                ");
        builder.OpenComponent<RadzenDataGridColumn<FTokens>>(92);
        builder.AddAttribute(93, "Property", "selected");
        builder.AddAttribute(94, "Title", "Amount");
        builder.AddAttribute(95, "Width", "100px");
        // Binds the row's integer Amount with invariant culture. The min of 0 is enforced only by
        // the browser's number input. SendNFTs later skips any row whose Amount is still 0.
        builder.AddAttribute(96, "Template", (RenderFragment<FTokens>)(ft => cell =>
        {
            cell.OpenElement(97, "input");
            cell.AddAttribute(98, "type", "number");
            cell.AddAttribute(99, "min", "0");
            cell.AddAttribute(100, "value", BindConverter.FormatValue(ft.Amount, CultureInfo.InvariantCulture));
            cell.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => ft.Amount = value, ft.Amount, CultureInfo.InvariantCulture));
            cell.SetUpdatesAttributeName("value");
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildSendCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "d-flex row mb-3");
        builder.OpenComponent<RadzenText>(108);
        builder.AddAttribute(109, "TextStyle", TextStyle.Subtitle2);
        builder.AddAttribute(110, "TagName", TagName.H3);
        builder.AddAttribute(111, "ChildContent", (RenderFragment)(text => text.AddContent(112, "Enter token receiver:")));
        builder.CloseComponent();
        builder.AddMarkupContent(113, "\n                ");
        builder.OpenComponent<RadzenTextBox>(114);
        // Both the box and the button are disabled while NFT rows load, so a send cannot start
        // against a page that is being replaced.
        builder.AddAttribute(115, "Disabled", IsNFTDataLoading);
        builder.AddAttribute(116, "Placeholder", "Receiver");
        builder.AddAttribute(117, "Value", NFTsReceiver);
        builder.AddAttribute(118, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => NFTsReceiver = value));
        builder.AddAttribute(119, "Class", "mb-3");
        builder.CloseComponent();
        builder.AddMarkupContent(120, "\n \n                ");
        builder.OpenComponent<RadzenButton>(121);
        builder.AddAttribute(122, "Disabled", IsNFTDataLoading);
        builder.AddAttribute(123, "ButtonType", ButtonType.Button);
        builder.AddAttribute(124, "style", "display: inline-block;  margin-right: 10px;");
        builder.AddAttribute(125, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SendNFTs));
        builder.AddAttribute(126, "Text", "Send or mint NFTs");
        builder.AddAttribute(127, "ButtonStyle", ButtonStyle.Success);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Reads the permissions first. Only with ViewTokens does it clear the messages and read
    /// Domains:Multiversx as the explorer domain, which the NFT links and the success dialog both
    /// use.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        permissionsToView = await PermissionService.GetPermissions();

        if (permissionsToView.HasFlag(Common.ControlPanelPermission.ViewTokens))
        {
            Messages.ClearResultMsgs();
           
            explorerDomain = Configuration.GetSection("Domains").GetValue<string>("Multiversx");
        }

        StateHasChanged();
    }

    /// <summary>
    /// Copies the row's IsSelected flag, as it stands when the click is handled, into
    /// selectedItems: true adds the row and anything else removes it. Add does not check for
    /// duplicates, and Remove leaves the list unchanged when the row is absent.
    /// </summary>
    private void HandleSelection(NFT nft)
    {
        if (nft.IsSelected == true)
        {
            selectedItems.Add(nft);
        } 
        else
        {
            selectedItems.Remove(nft);
        }
    }

    private string explorerDomain;
    List<NFT> selectedItems = new List<NFT>();
    /// <summary>
    /// Request payload, rebuilt on every send.
    /// </summary>
    List<TokenDto> selectedTokens = new List<TokenDto>();
    private async Task SendNFTs()
    {
        // The list is a field reused across clicks. Clearing it first keeps a second send from
        // repeating the items of the first. A grid that has not loaded adds nothing.
        selectedTokens.Clear();
        // Each checked NFT becomes one entry of type "nft" carrying its Collection as Token and
        // its Nonce, with no amount set.
        selectedTokens.AddRange((nfts ?? new List<NFT>()).Where(t => t.IsSelected).Select(t => new TokenDto() 
        {
            Token = t.Collection,
            Type = "nft",
            Nonce = t.Nonce
        }));

        // Each fungible row with a non-zero Amount becomes an "ft" entry carrying its Identifier
        // and Amount. For example, rows A=5, B=0 and C=2 give two entries, A and C. Only rows held
        // in the fields at click time are read, and a page change replaces them.
        selectedTokens.AddRange((tokens ?? new List<FTokens>()).Where(t => t.Amount != 0).Select(t => new TokenDto()
        {
            Token = t.Identifier,
            Type = "ft",
            Amount = t.Amount
        }));

        // Newtonsoft writes the anonymous type's property names as the JSON keys, so the backend
        // receives SendTokens and DestinationAddress. A receiver left empty is sent as null.
        var postData = new
        {
            SendTokens = selectedTokens,
            DestinationAddress = NFTsReceiver
        };

        // Joined to the endpoint by string interpolation, so any path on the configured base URL
        // is kept. The Uri joins in the loaders drop such a path.
        var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

       
        try
        {
            var getToken = await TokenService.ReadIdToken();

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", getToken);
                var content = new StringContent(JsonConvert.SerializeObject(postData),
                    System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await httpClient.PostAsync($"{serverUrl}/Tokens/send-tokens", content);
                var result = await response.ReadAsync<SendTokenResultDto>();

                // Success needs both a 2xx status and a non-empty hash. The status is checked
                // first, so the hash is read only on success. If the body reads as null at that
                // point, the exception goes to the catch below.
                if (response.IsSuccessStatusCode && !result.hash.IsNullOrEmpty())
                {
                    var explorerUrl = $"{explorerDomain}/transactions/{result.hash}";
                    // The hash is placed into HTML markup, which ShowModal renders as markup.
                    var transactionLink = $"Transaction successful! <a href='{explorerUrl}' target='_blank'>Click here</a> to view the transaction on the explorer.";


                    await ShowModal("Success", transactionLink);
                } 
                else
                {
                    await ShowModal("Error", "Something went wrong. Try again later");
                }
            }
        }
        catch (Exception ex)
        {
            // An unreachable backend or an unreadable answer gets the same error dialog.
            logger.LogError("[ERROR] /Tokens/send-tokens err: " + ex.Message);
            await ShowModal("Error", "Something went wrong. Try again later");
        }

    }

    private async Task ShowModal(string title, string msg)
    {
        // Sets the alert's close button text and black text colour. The awaited Alert returns once
        // the dialog closes.
        var dialogOptionsBase = new AlertOptions() { OkButtonText = "Close" };
        dialogOptionsBase.Style = "color:black";
        // The message is given as markup, so that the success link renders as a link.
        await DialogService.Alert(builder => builder.AddMarkupContent(0, msg), title, dialogOptionsBase);
    }

    /// <summary>
    /// Fetches one page of NFTs for the grid. Any failure is logged and shown in Messages, and the
    /// grid keeps its previous rows.
    /// </summary>
    async Task LoadNFTData(LoadDataArgs args)
    {
        try
        {
            IsNFTDataLoading = true;
            Messages.ClearResultMsgs();
            var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");


            var getToken = await TokenService.ReadIdToken();

            using (var cli = new HttpClient())
            {
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", getToken);
                var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
                // The grid's Skip and Top become from and size. Page 3 at 15 rows gives
                // from=30&size=15, and a null value gives an empty parameter.
                query["from"] = args.Skip.ToString();
                query["size"] = args.Top.ToString();
                // The relative path starts with '/', so it replaces any path on the base URL: a
                // base ending in /api loses /api here.
                var getUri = new Uri(new Uri(serverUrl), $"/Tokens/get-nfts?{query}");

                var getReq = new HttpRequestMessage(HttpMethod.Get, getUri);
                var getresp = await cli.SendAsync(getReq);

                nfts = (await getresp.ReadAsync<IEnumerable<NFT>>());
                // Fixed total, not taken from the response.
                nftCount = 100;
            }

        }
        catch (Exception ex)
        {

            logger.LogError("[ERROR] /Tokens/get-nfts err: " + ex.Message);
            // The exception text goes to the shared Messages, so it shows above both grids.
            Messages.NegativeMessage = ex.Message;
        }
        finally
        {
            IsNFTDataLoading = false;
            // Runs after success and after failure alike, so the loading indicator always clears
            // and the new state renders.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Same flow as LoadNFTData, against the fungible-token endpoint, storing rows in tokens and
    /// clearing IsTokenDataLoading.
    /// </summary>
    async Task LoadTokenData(LoadDataArgs args)
    {
        try
        {
            IsTokenDataLoading = true;
            Messages.ClearResultMsgs();
            var serverUrl = Configuration.GetSection("Domains").GetValue<string>("Control_Panel_Backend_Url");

            var getToken = await TokenService.ReadIdToken();

            using (var cli = new HttpClient())
            {
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", getToken);
                var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
                query["from"] = args.Skip.ToString();
                query["size"] = args.Top.ToString();

                // The same leading '/' rule applies: any path on the base URL is dropped.
                var getUri = new Uri(new Uri(serverUrl), $"/Tokens/get-fungibles?{query}");
                var getReq = new HttpRequestMessage(HttpMethod.Get, getUri);


                var getresp = await cli.SendAsync(getReq);
                

                // New row objects replace the old ones, so Amount values typed on the previous
                // page are gone.
                tokens = (await getresp.ReadAsync<IEnumerable<FTokens>>());
                tokenCount = 100;

            }

        }
        catch (Exception ex)
        {

            logger.LogError("[ERROR] /Tokens/get-fungibles err: " + ex.Message);
            // Shown in the shared Messages next to any NFT error, unless a later load clears it.
            Messages.NegativeMessage = ex.Message;
        }
        finally
        {
            IsTokenDataLoading = false;
            StateHasChanged();
        }
    }
}
