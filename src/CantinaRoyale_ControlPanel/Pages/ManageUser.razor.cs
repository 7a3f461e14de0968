using System.Collections.Generic;
using Common;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CantinaRoyale_ControlPanel.Pages
{
	public partial class ManageUser : ComponentBase
	{
		/// <summary>
		/// Kept as a pair sequence rather than a dictionary, so order holds and keys may repeat.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> CloneAccountTemplates;
	}
}
