namespace Common.Dto.GameData;

/// <summary>
/// One text of the game in English, by its key.
/// </summary>
public class Localization
{
    public string ID { get; set; }
    public string EN { get; set; }
}

/// <summary>
/// A game event's setup as the game keeps it in Redis.
/// </summary>
public class RedisEventSetupValue
{
    public string EventID { get; set; }
    public string EventSetupID { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime LastUpdated { get; set; }
    public List<EventCalendar.Setup> EventSetups { get; set; }
}

public class EventCalendar
{
    /// <summary>
    /// One goal of an event: a stat and the value to reach.
    /// </summary>
    public class Setup
    {
        public string StatType { get; set; }
        public string StatValue { get; set; }
    }
}
