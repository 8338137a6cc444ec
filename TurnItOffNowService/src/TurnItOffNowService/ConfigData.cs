/*
 * Shapes the settings that are stored encrypted on disk and exchanged as JSON with the settings
 * endpoint, including a list of per-app or per-computer schedules.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TurnItOffNowService
{
    public class ConfigData
    {
        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }
        [JsonProperty("updated_at")]
        public string UpdatedAt { get; set; }
        public string QrCode { get; set; }
        public bool IsLinked { get; set; }
        public bool IsBlocked { get; set; }
        public string IsBlockedMessage { get; set; }
        public bool IsShutdown { get; set; }
        public string IsShutdownMessage { get; set; }
        [JsonProperty("schedule")]
        public List<Schedule> Schedules { get; set; }
    }


    public class Schedule
    {
        /// <summary>
        /// Summary text only; JsonIgnore keeps it out of both the saved and the fetched JSON.
        /// </summary>
        [JsonIgnore]
        public string displayProperty => $"{appname} | {day}: {onTime} - {offTime}";

        /// <summary>
        /// Holds an action key such as computeraction:lock or appaction:name, which the service
        /// reads case-insensitively.
        /// </summary>
        public string appname { get; set; }
        public string day { get; set; }
        public string onTime { get; set; }
        public string offTime { get; set; }
        public int periodHours { get; set; }
        public int periodMinutes { get; set; }
        public string mode { get; set; } // "Time" or "Period"
    }
}
