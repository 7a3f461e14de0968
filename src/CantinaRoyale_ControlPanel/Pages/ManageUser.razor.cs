/*
 * Adds one private field to the partial Blazor component class ManageUser, holding
 * CloneAccountTemplates as a sequence of string key/value pairs.
 */
using System.Collections.Generic;
using Common;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using Common.Dto.ControPanel;
using CantinaRoyale_ControlPanel.Helpers;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Microsoft.Extensions.Logging;
using BattlePassCPCloudData = Common.Dto.ControPanel.BattlePassCPCloudData;

namespace CantinaRoyale_ControlPanel.Pages
{
	public partial class ManageUser : ComponentBase
	{
		/// <summary>
		/// With no initializer the field starts as null, so any code that enumerates it before a
		/// value is assigned must handle that case.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> CloneAccountTemplates;
	}
}
