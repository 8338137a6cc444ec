using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TurnItOffNowConfig
{
    // Define a class to represent the JSON structure
    public class Schedule
    {
        public string? appname { get; set; }
        public string? day { get; set; }
        public string? onTime { get; set; }
        public string? offTime { get; set; }
        public int periodHours { get; set; }
        public int periodMinutes { get; set; }
        public string? mode { get; set; }

        /// <summary>
        /// Excluded from JSON, so it is never written to or read from the config file and stays
        /// null after deserialization unless set in code.
        /// </summary>
        [JsonIgnore]
        public string displayProperty { get; set; }
    }

    /// <summary>
    /// Property names map directly to JSON keys; renaming a property changes the stored key.
    /// </summary>
    public sealed class ConfigData
    {
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public string? QrCode { get; set; }
        public bool IsLinked { get; set; }
        public bool IsBlocked { get; set; }
        public string? IsBlockedMessage { get; set; }
        public bool IsShutdown { get; set; }
        public string? IsShutdownMessage { get; set; }
        public List<Schedule>? Schedules { get; set; }
    }
}
