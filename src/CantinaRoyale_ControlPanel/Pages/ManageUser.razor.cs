using System.Collections.Generic;
using Common;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CantinaRoyale_ControlPanel.Pages
{
	[Route("/manageUsers/{AccountId}")]
	public partial class ManageUser : ComponentBase
	{
		private ControlPanelPermission PermissionsToView;
		/// <summary>
		/// Kept as a pair sequence rather than a dictionary, so order holds and keys may repeat.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> CloneAccountTemplates;
	}
}
