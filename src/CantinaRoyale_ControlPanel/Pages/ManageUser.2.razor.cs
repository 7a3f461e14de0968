using System.Linq.Expressions;
using Common;
using Common.Dto.ControPanel;
using CantinaRoyale_ControlPanel.Helpers;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Microsoft.Extensions.Logging;
using BattlePassCPCloudData = Common.Dto.ControPanel.BattlePassCPCloudData;

namespace CantinaRoyale_ControlPanel.Pages;

public partial class ManageUser
{
}
