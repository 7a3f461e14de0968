using System.Linq.Expressions;
using AccountPlatformSdk.Data;
using Common;
using Common.Dto.ControPanel;
using Common.ResultMessageHelper;
using CantinaRoyale_ControlPanel.Helpers;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using FentaraSdk.ApiModel.ControlPanel;
using FentaraSdk;
using Microsoft.Extensions.Logging;
using FentaraSdk.ApiModels.ChangeLog;
using BattlePassCPCloudData = Common.Dto.ControPanel.BattlePassCPCloudData;

namespace CantinaRoyale_ControlPanel.Pages;

public partial class ManageUser
{
}
