/*
 * Runs TurnItOffNowService inside the test process against the shared StandIns fixture and calls
 * its non-public members by reflection. A typical test writes a paired config the way the config
 * app does, sets what the settings API answers for the pairing code and runs one timer tick. It
 * then checks the fixture's state files, the event log and the reloaded encrypted config. Paired
 * must come before the first Tick, and ServerSays must come before each Tick it should affect.
 * Saved settings are polled for with WaitForSavedConfig rather than read once after the tick.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using TurnItOffNowService;
using Xunit;
using Service = TurnItOffNowService.TurnItOffNowService;

namespace TurnItOffNow.Tests
{
    [Collection("stand-ins")]
    public class TurnItOffNowServiceTests : IDisposable
    {
        const string QrCode = "PAIRTEST42";
        readonly StandIns standIns;
        readonly Service service;

        public TurnItOffNowServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
            // The fixture is shared by every test in the collection, so its state, event log and
            // config folder are emptied before this test's service is created.
            standIns.Reset();
            // One session, id 1, logged on now; period rules are measured against this logon time,
            // so the period test replaces this row.
            standIns.Sessions($"1 0 {StandIns.UnixTime(DateTime.Now)} Console");
            service = new Service();
        }

        public void Dispose() => service.Dispose();

        /// <summary>
        /// Finds a non-public instance method by name and passes args as its parameter list, so a
        /// single array argument must be wrapped in object[] or it is spread into that list.
        /// </summary>
        object Call(string method, params object[] args) =>
            typeof(Service).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);

        /// <summary>
        /// Runs the timer handler once with a null sender and null event args, instead of waiting
        /// for the timer to fire.
        /// </summary>
        void Tick() => Call("TimerElapsed", null, null);

        /// <summary>
        /// The answer's updated_at in UTC to the second, shifted by hoursFromNow from the moment of
        /// the call, so an answer with more hours is newer than an earlier one.
        /// </summary>
        static string ServerTime(double hoursFromNow) => DateTime.UtcNow.AddHours(hoursFromNow).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// The messages are pasted into the JSON unescaped, so callers escape quotes themselves;
        /// the doubled braces become literal braces of the interpolated string.
        /// </summary>
        void Paired(string blockedMessage = "", string shutdownMessage = "") =>
            StandIns.WriteConfigAsTheAppDoes($"{{\"QrCode\":\"{QrCode}\",\"IsLinked\":true,\"IsBlocked\":false,\"IsBlockedMessage\":\"{blockedMessage}\",\"IsShutdown\":false,\"IsShutdownMessage\":\"{shutdownMessage}\",\"schedule\":null}}");

        /// <summary>
        /// created_at is fixed so that a test can check it is copied as it stands; the bools are
        /// lowercased to make JSON true and false.
        /// </summary>
        void ServerSays(bool isBlocked, bool isShutdown, double hoursFromNow, string schedule = "[]") =>
            standIns.Answer(QrCode, $"{{\"isBlocked\":{isBlocked.ToString().ToLower()},\"isShutdown\":{isShutdown.ToString().ToLower()},\"schedule\":{schedule},\"created_at\":\"2026-01-02 03:04:05\",\"updated_at\":\"{ServerTime(hoursFromNow)}\"}}");

        static ConfigData WaitForSavedConfig(Func<ConfigData, bool> saved)
        {
            ConfigData config = null;
            // The lambda stores each loaded config in the local, so the config that satisfied the
            // predicate is the one returned; the wait gives up after 20 seconds.
            StandIns.WaitFor(() => saved(config = new ConfigFileHandler().LoadConfig()), "the config to be saved");
            return config;
        }

        static string TimeRule(string appname, TimeSpan onTime, TimeSpan offTime) =>
            $"{{\"appname\":\"{appname}\",\"day\":\"{DateTime.Now.DayOfWeek}\",\"onTime\":\"{Clock(onTime)}\",\"offTime\":\"{Clock(offTime)}\",\"periodHours\":0,\"periodMinutes\":0,\"mode\":\"time\"}}";

        /// <summary>
        /// Wraps any offset into one day by adding a day of ticks and taking the remainder:
        /// -00:00:30 becomes 23:59:30 and 24:30:00 becomes 00:30:00, so rules built near midnight
        /// keep valid clock times.
        /// </summary>
        static string Clock(TimeSpan time) => TimeSpan.FromTicks((time.Ticks + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay).ToString(@"hh\:mm\:ss");

        static string PeriodRule(string appname, int hours) =>
            $"{{\"appname\":\"{appname}\",\"day\":\"\",\"onTime\":\"\",\"offTime\":\"\",\"periodHours\":{hours},\"periodMinutes\":0,\"mode\":\"period\"}}";

        [Fact]
        public void StartWithoutConfigStartsTheTimer()
        {
            // The empty string[] is wrapped so that it reaches OnStart as its one args parameter.
            Call("OnStart", new object[] { new string[0] });

            var timer = (System.Timers.Timer)typeof(Service).GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
            Assert.True(timer.Enabled);
            Assert.Contains("TurnItOffNowService started successfully.", standIns.EventLog());
            // Stops the timer before Dispose runs.
            Call("OnStop");
        }

        [Fact]
        public void TickSavesNewerServerSettingsIntoTheEncryptedConfig()
        {
            Paired(blockedMessage: "Homework first");
            // The rule names tomorrow's weekday, so the test checks only what is saved.
            string tomorrow = DateTime.Now.AddDays(1).DayOfWeek.ToString();
            ServerSays(false, false, 1, $"[{{\"appname\":\"appaction:notepad\",\"day\":\"{tomorrow}\",\"onTime\":\"08:00\",\"offTime\":\"20:00\",\"periodHours\":0,\"periodMinutes\":0,\"mode\":\"time\"}}]");

            Tick();

            ConfigData saved = WaitForSavedConfig(config => config.Schedules != null);
            Assert.Equal("appaction:notepad", Assert.Single(saved.Schedules).appname);
            // Server fields are merged in while the local pairing fields checked below are kept,
            // although the answer carries neither QrCode nor messages.
            Assert.Equal("2026-01-02 03:04:05", saved.CreatedAt);
            Assert.False(string.IsNullOrEmpty(saved.UpdatedAt));
            Assert.Equal(QrCode, saved.QrCode);
            Assert.Equal("Homework first", saved.IsBlockedMessage);
            Assert.True(saved.IsLinked);
        }

        [Fact]
        public void BlockingWarnsTheConsoleSessionAndANewerClearCancelsTheCountdown()
        {
            Paired(blockedMessage: "Time for bed");
            ServerSays(true, false, 1);

            Tick();

            // Session 1 is the only row in the table, and the tab-separated line carries the
            // blocked message from the local config.
            Assert.Contains("1\tWARNUNG\tTime for bed", standIns.StateFile("messages"));
            WaitForSavedConfig(config => config.IsBlocked);

            // Two hours ahead makes this answer newer than the blocking one.
            ServerSays(false, false, 2);
            Tick();

            StandIns.WaitFor(() => standIns.EventLog().Contains("Logoff command was canceled."), "the lock to be cancelled");
            // Session 1 still reads state 0, so the cancelled countdown did not lock it.
            Assert.Contains("1 0 ", standIns.StateFile("sessions"));
            WaitForSavedConfig(config => !config.IsBlocked);
        }

        [Fact]
        public void LockDisconnectsEveryActiveSession()
        {
            standIns.Sessions("2 4 1700000000 Services", "5 0 1700000000 Console", "6 0 1700000000 RDP-Tcp#0");

            SessionManager.LockAllUserSessions();

            Assert.Equal(new[] { "2 4 1700000000 Services", "5 4 1700000000 Console", "6 4 1700000000 RDP-Tcp#0" }, File.ReadAllLines(Path.Combine(standIns.State, "sessions")));
        }

        [Fact]
        public void ShutdownIsScheduledAndAbortedWhenTheServerStopsSayingSo()
        {
            // In the C# literal this is Say \"good night\", which the JSON decodes to Say "good
            // night"; the recorded shutdown call below expects the quotes as single quotes.
            Paired(shutdownMessage: "Say \\\"good night\\\"");
            ServerSays(false, true, 1);

            Tick();

            StandIns.WaitFor(() => standIns.StateFile("shutdown.pending") != "", "the shutdown");
            Assert.Equal("/s /t 300 -c Say 'good night'\n", standIns.StateFile("shutdown.pending"));
            WaitForSavedConfig(config => config.IsShutdown);

            ServerSays(false, false, 2);
            Tick();

            // The shutdown stand-in records the call before it acts on it.
            StandIns.WaitFor(() => !File.Exists(Path.Combine(standIns.State, "shutdown.pending")), "the shutdown to be aborted");
            // The last recorded call is the abort.
            Assert.EndsWith("/a\n", standIns.StateFile("shutdown.log"));
            WaitForSavedConfig(config => !config.IsShutdown);
        }

        [Fact]
        public void TimeRuleKillsTheAppOutsideItsRangeOnly()
        {
            // A sleep copy under a name no other process has, so killing by that name reaches only
            // this process.
            Process app = standIns.StartProcessNamed("tiontimerule");
            try
            {
                Paired();
                TimeSpan now = DateTime.Now.TimeOfDay;
                // Allowed from a minute ago across midnight until two minutes ago: now is inside.
                ServerSays(false, false, 1, $"[{TimeRule("appaction:tiontimerule", now.Add(TimeSpan.FromMinutes(-1)), now.Add(TimeSpan.FromMinutes(-2)))}]");
                Tick();
                // Still running after one second: inside the range nothing is killed and no
                // message is written.
                Assert.False(app.WaitForExit(1000));
                Assert.DoesNotContain("tiontimerule", standIns.StateFile("messages"));
                WaitForSavedConfig(config => config.Schedules != null);

                // Allowed only from one to two hours from now, so now is outside; the rule's name
                // differs in case from the process name, and the kill is still expected.
                ServerSays(false, false, 1, $"[{TimeRule("appaction:TionTimeRule", now.Add(TimeSpan.FromHours(1)), now.Add(TimeSpan.FromHours(2)))}]");
                Tick();
                Assert.True(app.WaitForExit(10000));
                Assert.Contains("The application 'tiontimerule' will be terminated due to the schedule.", standIns.StateFile("messages"));
                WaitForSavedConfig(config => config.Schedules?[0].appname == "appaction:TionTimeRule");
            }
            finally
            {
                // The copy sleeps for 600 seconds and would outlive a failed test.
                if (!app.HasExited) app.Kill();
            }
        }

        [Fact]
        public void PeriodRuleFiresOnceTheSessionIsOlderThanThePeriod()
        {
            // Logged on two hours ago: the 1-hour period has passed and the 3-hour period has not,
            // so only tionperiodone should be killed.
            standIns.Sessions($"1 0 {StandIns.UnixTime(DateTime.Now.AddHours(-2))} Console");
            Process longer = standIns.StartProcessNamed("tionperiodone");
            Process shorter = standIns.StartProcessNamed("tionperiodthree");
            try
            {
                Paired();
                ServerSays(false, false, 1, $"[{PeriodRule("appaction:tionperiodone", 1)},{PeriodRule("appaction:tionperiodthree", 3)}]");

                Tick();

                Assert.True(longer.WaitForExit(10000));
                Assert.False(shorter.WaitForExit(1000));
                WaitForSavedConfig(config => config.Schedules != null);
            }
            finally
            {
                foreach (Process app in new[] { longer, shorter }) if (!app.HasExited) app.Kill();
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CorruptConfigLoadsTheBackup()
        {
            var handler = new ConfigFileHandler();
            await handler.SaveConfigAsync(new ConfigData { QrCode = "FIRST", IsLinked = true });
            Assert.Equal("FIRST", handler.LoadConfig().QrCode);
            // After the second save the test expects the backup to hold the first config.
            await handler.SaveConfigAsync(new ConfigData { QrCode = "SECOND", IsLinked = true });

            // Three bytes cannot be decrypted as the config, so loading has to fall back to the
            // backup, FIRST.
            File.WriteAllBytes(Path.Combine(StandIns.ConfigDirectory, "config.enc"), new byte[] { 1, 2, 3 });

            Assert.Equal("FIRST", handler.LoadConfig().QrCode);
        }
    }
}
