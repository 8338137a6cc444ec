/*
 * Wraps two session operations for the service: one reads through WMI how long the interactive
 * logon has lasted, and the other walks the Terminal Services session list and disconnects every
 * active session. Both are static and hold no state, and the native list from WTSEnumerateSessions
 * is freed in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Management;

namespace TurnItOffNowService
{
    public class SessionManager
    {
        // Constants for WTS API
        private const int WTS_CURRENT_SERVER_HANDLE = 0;
        private const int WTS_CONSOLE_CONNECT = 1; // Reconnect session to the console
        private const int WTS_ACTIVE = 0; // Active State

        /// <summary>
        /// The layout must match the native session record so PtrToStructure reads each array entry
        /// correctly; the name is read as an ANSI string, matching the default character set of
        /// these imports.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string WinStationName;
            public int State;
        }

        #region P/Invoke Declarations

        [DllImport("Wtsapi32.dll")]
        static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            int Reserved,
            int Version,
            out IntPtr ppSessionInfo,
            out int pCount);

        [DllImport("Wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool wait);

        #endregion

        /// <summary>
        /// Takes the first interactive logon session (LogonType 2) that reports a StartTime and
        /// returns now minus that start; a start at 09:00 read at 10:30 gives 90 minutes. Returns
        /// zero on any error or when no such session is found, which the period schedules read as
        /// not yet exceeded.
        /// </summary>
        public static TimeSpan GetActiveSessionDuration()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT LogonId, StartTime FROM Win32_LogonSession WHERE LogonType = 2"))
                {
                    foreach (ManagementObject result in searcher.Get())
                    {
                        string startTime = result["StartTime"]?.ToString();
                        if (!string.IsNullOrEmpty(startTime))
                        {
                            DateTime sessionStart = ManagementDateTimeConverter.ToDateTime(startTime);
                            return DateTime.Now - sessionStart;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving session duration: " + ex.Message);
            }

            return TimeSpan.Zero;
        }

        public static void LockAllUserSessions()
        {
            IntPtr ppSessionInfo = IntPtr.Zero;
            int count = 0;

            try
            {
                // Reserved 0 and Version 1 are the values this API requires.
                if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out ppSessionInfo, out count))
                {
                    var sessionInfoSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    IntPtr current = ppSessionInfo;

                    for (int i = 0; i < count; i++)
                    {
                        var sessionInfo = Marshal.PtrToStructure<WTS_SESSION_INFO>(current);

                        // Only sessions in the active state are disconnected; the programs in a
                        // disconnected session keep running.
                        if (sessionInfo.State == WTS_ACTIVE)
                        {
                            Console.WriteLine($"Locking session {sessionInfo.SessionId}...");
                            if (!WTSDisconnectSession(IntPtr.Zero, sessionInfo.SessionId, false))
                            {
                                Console.WriteLine($"Failed to lock session {sessionInfo.SessionId}. Error: {Marshal.GetLastWin32Error()}");
                            }
                        }

                        // Entries are laid out back to back, so stepping by the struct size
                        // reaches the next one.
                        current = IntPtr.Add(current, sessionInfoSize);
                    }
                }
            }
            finally
            {
                if (ppSessionInfo != IntPtr.Zero)
                {
                    WTSFreeMemory(ppSessionInfo);
                }
            }
        }
    }
}
