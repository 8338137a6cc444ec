/*
 * Shows a message box on the interactive console session from the service by calling Terminal
 * Services functions through P/Invoke, and reports the outcome only to console output.
 */
using System;
using System.Runtime.InteropServices;

namespace TurnItOffNowService
{
    public class MessageSender
    {
        /// <summary>
        /// Message box style flags passed as the style argument; MB_OK is zero, so an icon flag
        /// alone gives an OK box with that icon.
        /// </summary>
        public const int MB_OK = 0x00000000;
        public const int MB_ICONINFORMATION = 0x00000040;
        public const int MB_ICONWARNING = 0x00000030;
        public const int MB_ICONERROR = 0x00000010;

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WTSSendMessage(
            IntPtr hServer,
            int sessionId,
            string title,
            int titleLength,
            string message,
            int messageLength,
            int style,
            int timeout,
            out int response,
            bool wait);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Looks up the console session and sends the text without waiting, so the call returns at
        /// once and the box closes after timeout seconds (60 by default). Failures are written to
        /// the console, not thrown.
        /// </summary>
        public static void SendMessage(string title, string message, int style, int timeout = 60)
        {
            // Get the active console session ID
            uint sessionId = WTSGetActiveConsoleSessionId();
            // This value is returned when no session is attached to the physical console, for
            // example during a session switch.
            if (sessionId == uint.MaxValue)
            {
                Console.WriteLine("No active session found.");
                return;
            }

            int response;
            // Lengths are given in bytes because the strings are marshalled as UTF-16, so a
            // 7-character title gives 14.
            bool result = WTSSendMessage(
                IntPtr.Zero, // Current server
                (int)sessionId, // Active session ID
                title, // Title
                title.Length * 2, // Title length in bytes
                message, // Message
                message.Length * 2, // Message length in bytes
                style, // Style (e.g., MB_ICONINFORMATION)
                timeout, // Timeout in seconds
                out response, // Response
                false); // Don't wait for the response

            if (!result)
            {
                int error = Marshal.GetLastWin32Error();
                Console.WriteLine($"Failed to send message. Error code: {error}");
                return;
            }

            Console.WriteLine($"Message sent successfully. Response: {response}");
        }
    }
}
