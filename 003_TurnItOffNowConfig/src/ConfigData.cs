using System.Collections.Generic;

namespace TurnItOffNowConfig;

public class ConfigData
{
  public string? CreatedAt { get; set; }
  public string? UpdatedAt { get; set; }
  public string? QrCode { get; set; }
  public bool IsLinked { get; set; }
  public bool IsBlocked { get; set; } // BLOCK/UNBLOCK
  public string? IsBlockedMessage { get; set; }
  public bool IsShutdown { get; set; } // POWER OFF NOW/CANCEL
  public string? IsShutdownMessage { get; set; }
  public List<Schedule>? Schedules { get; set; }
}
