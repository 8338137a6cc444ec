/*
 * Holds one schedule entry as serialized fields and builds a one-line display text from them. It
 * replaces known computeraction app names with localized text, turns a parseable day into the
 * current culture's day name, and formats the time by mode as "App | Day: time".
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.Windows.ApplicationModel.Resources;

namespace TurnItOffNowConfig;

public class Schedule
{
  [JsonIgnore]
  public string? displayProperty
  {
    get
    {
      // Al fini di compilare la stringa da visualizzare nel pannello, eseguo le
      // trasformazioni che servono ad avere le stringhe corrette
      string strApp = appname!;
      string strDay = day!;
      CultureInfo culture = CultureInfo.CurrentCulture;
      var resLoader = new ResourceLoader();

      switch (appname)
      {
        case "computeraction:lock":
          strApp = resLoader.GetString("ScheduleConfigComputeractionLock"); // "Lock"
          break;

        case "computeraction:shutdown":
          strApp = resLoader.GetString("ScheduleConfigComputeractionShutdown"); // "Shutdown"
          break;
      }

      // The parse ignores case and also accepts numeric strings, so "1" becomes Monday;
      // unparseable days are shown unchanged.
      if (Enum.TryParse<DayOfWeek>(day, true, out var dayOfWeek))
      {
        strDay = culture.DateTimeFormat.GetDayName(dayOfWeek);
      }

      string strTime = "";
      if (mode == "period")
      {
        // Example: 2 hours and 5 minutes give "2:05h".
        strTime = periodHours.ToString() + ":" + periodMinutes.ToString("00") + "h";
      }
      else
      {
        // Any mode other than "period" shows the pair as a tuple string, e.g. "(08:00, 22:00)";
        // null times give "(, )".
        strTime = (onTime, offTime).ToString();
      }

      return $"{strApp} | {strDay}: {strTime}";
    }
  }
  public string? appname { get; set; }
  public string? day { get; set; }
  public string? onTime { get; set; }
  public string? offTime { get; set; }
  public int periodHours { get; set; }
  public int periodMinutes { get; set; }
  public string? mode { get; set; }
}
