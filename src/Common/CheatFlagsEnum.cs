using System.ComponentModel.DataAnnotations;

namespace Common;

/// <summary>
/// What the client's checks found on a home-screen impression; a value is the sum of its flags.
/// </summary>
[Flags]
public enum CheatFlagsEnum
{
    [Display(Description = "Checked")]
    Checked = 1,
    [Display(Description = "Rooted device")]
    Rooted = 2,
    [Display(Description = "Emulator")]
    Emulator = 4,
    [Display(Description = "Debugger attached")]
    Debugger = 8,
    [Display(Description = "Installed outside the store")]
    SideLoaded = 16,
    [Display(Description = "Speed hack")]
    SpeedHack = 32,
}
