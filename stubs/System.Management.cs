// Stand-in for WMI (System.Management), compiled into TurnItOffNowService off Windows only, where
// Mono's System.Management throws NotImplementedException. It holds just the members that
// SessionManager calls and answers the Win32_LogonSession query from the session table that the
// WTS stand-in (wtsapi32.c) works on: $STUB_STATE/sessions, a line a session
// "id state logon-time(unix seconds) station". Every session there counts as interactive.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out var value) ? value : null; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (queryString.IndexOf("Win32_LogonSession", StringComparison.OrdinalIgnoreCase) < 0)
                throw new NotSupportedException("Only Win32_LogonSession is answered here: " + queryString);

            var sessions = new List<ManagementObject>();
            string table = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE") ?? ".", "sessions");
            foreach (string line in File.Exists(table) ? File.ReadAllLines(table) : new string[0])
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3) continue;
                DateTime logon = DateTimeOffset.FromUnixTimeSeconds(long.Parse(fields[2])).LocalDateTime;
                var session = new ManagementObject();
                session["LogonId"] = fields[0];
                session["StartTime"] = ManagementDateTimeConverter.ToDmtfDateTime(logon);
                sessions.Add(session);
            }
            return new ManagementObjectCollection(sessions);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// DMTF datetime: yyyyMMddHHmmss.ffffff followed by the offset from UTC in minutes (+060).
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }

        internal static string ToDmtfDateTime(DateTime date)
        {
            int offsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + offsetMinutes.ToString("+000;-000", CultureInfo.InvariantCulture);
        }
    }
}
