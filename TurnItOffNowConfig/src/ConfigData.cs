using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TurnItOffNowConfig;

public class ConfigData
{
  // The names TurnItOffNowService reads and writes in the shared config file.
  [JsonPropertyName("created_at")]
  public string? CreatedAt { get; set; }
  [JsonPropertyName("updated_at")]
  public string? UpdatedAt { get; set; }
  public string? QrCode { get; set; }
  public bool IsLinked { get; set; }
  public bool IsBlocked { get; set; } // BLOCK/UNBLOCK
  public string? IsBlockedMessage { get; set; }
  public bool IsShutdown { get; set; } // POWER OFF NOW/CANCEL
  public string? IsShutdownMessage { get; set; }
  [JsonPropertyName("schedule")]
  public List<Schedule>? Schedules { get; set; }
}
