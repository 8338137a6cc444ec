using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TurnItOffNowConfig
{
    [JsonSerializable(typeof(ConfigData))]
    [JsonSerializable(typeof(Schedule))]
    [JsonSerializable(typeof(List<Schedule>))]
    [JsonSerializable(typeof(Dictionary<string, System.Text.Json.JsonElement>))]
    public partial class ConfigSerializationContext : JsonSerializerContext
    {
    }
}
