namespace Common.Orchestration.Models
{
    public enum EnumHostingProvider
    {
        Gameye,
    }

    /// <summary>
    /// A location of a build's game servers: how many servers wait there in standby, how many
    /// should, and how many run sessions.
    /// </summary>
    public class LocationConfiguration
    {
        public string Location { get; set; }
        public int TargetStandbyCount { get; set; }
        public int CurrentStandbyCount { get; set; }
        public int ActiveSessionsCount { get; set; }
    }

    public class GameyeSessionInfo
    {
        public GameyeApiInfo ApiInfo { get; set; }
    }

    public class GameyeApiInfo
    {
        public string Location { get; set; }
    }
}

namespace Common.Services
{
    using System.Text.RegularExpressions;

    public static class GameyeUtilsHelper
    {
        public static List<string> AvailableGameyeLocations { get; } = new() { "europe", "north-america", "south-america", "asia", "oceania" };

        /// <summary>
        /// The configuration's name of a session's location: the hosting provider numbers its
        /// data centres ("Europe-2"), the configuration names only the region ("europe").
        /// </summary>
        public static string NormilizeServerLocationName(string location) =>
            Regex.Replace(location.Trim().ToLowerInvariant(), "-[0-9]+$", "");
    }
}
