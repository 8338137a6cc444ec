/*
 * Runs the enforcement loop: on start it loads the stored settings and, if the device is linked,
 * pulls newer ones; then a one-minute timer repeats the cycle. Each tick reloads the encrypted
 * file and fetches the server copy. It cancels a pending lock or shutdown that the server has
 * turned off, saves newer data in the background, and then applies blocking, shutdown and per-app
 * schedules. Locking is a five-minute delayed task tracked by a flag and a cancellation source,
 * while shutdown and its cancel go through shutdown.exe.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;
using Timer = System.Timers.Timer;

namespace TurnItOffNowService
{
    public class TurnItOffNowService : ServiceBase
    {
        private Timer _timer;
        private readonly EventLog _eventLog;
        private readonly ConfigFileHandler _configHandler;
        private ConfigData _configData;
        const string eventSourceName = "TurnItOffNowService";
        /// <summary>
        /// Prevents stacked lock tasks: it is set before the delay starts and cleared when the
        /// delay finishes or is canceled.
        /// </summary>
        private bool _isBlockScheduled = false;
        /// <summary>
        /// Source for the pending lock delay; CancelLocking cancels it and sets it to null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private System.ComponentModel.IContainer components;

        public TurnItOffNowService()
        {
            InitializeComponent();
            _configHandler = new ConfigFileHandler();
            _eventLog = new EventLog
            {
                Source = eventSourceName
            };
        }

        /// <summary>
        /// A linked device fetches settings once at start, and they replace the loaded copy only
        /// when their timestamp is later or the local one is empty. The save is not awaited, so
        /// start-up does not wait on disk. Any exception is logged and stops the service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                _configData = _configHandler.LoadConfig();

                if (_configData == null)
                {
                    _eventLog.WriteEntry("No configuration file found. Service will start without a configuration.", EventLogEntryType.Warning);
                    _configData = new ConfigData();
                }

                if (_configData.IsLinked)
                {
                    ConfigData settings = _configHandler.FetchSettings(_configData);

                    if (settings != null && !string.IsNullOrEmpty(settings.UpdatedAt))
                    {
                        // DateTime.Parse uses the current culture, the same format that ToString
                        // wrote into the saved file.
                        if (string.IsNullOrEmpty(_configData.UpdatedAt) || DateTime.Parse(settings.UpdatedAt) > DateTime.Parse(_configData.UpdatedAt))
                        {
                            _ = _configHandler.SaveConfigAsync(settings);
                            _configData = settings;
                        }
                    }
                }

                // Elapsed fires on a pool thread every 60 seconds and repeats by default; a tick
                // that takes longer than a minute can overlap the next one.
                _timer = new Timer(60000); // Set timer for 1 minute
                _timer.Elapsed += TimerElapsed;
                _timer.Start();

                _eventLog.WriteEntry("TurnItOffNowService started successfully.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Error starting TurnItOffService: {ex.Message}", EventLogEntryType.Error);
                this.Stop();
            }
        }

        /// <summary>
        /// A missing QR code means the device is not paired, so nothing is fetched or enforced. A
        /// failed fetch keeps the freshly loaded file contents in force.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _configData = _configHandler.LoadConfig();

                if (_configData == null || string.IsNullOrEmpty(_configData.QrCode))
                {
                    return;
                }

                // Fetch cloud data
                ConfigData updatedConfig = _configHandler.FetchSettings(_configData);

                if (updatedConfig != null)
                {
                    // Parse DateTime values
                    DateTimeOffset updatedConfigDate = string.IsNullOrEmpty(updatedConfig.UpdatedAt) ? default : DateTimeOffset.Parse(updatedConfig.UpdatedAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    // The server time is read as UTC and the stored one as local time, the form
                    // SaveConfigAsync writes. If the file was saved at 10:00 local in UTC+1 (09:00
                    // UTC), a server stamp of 09:30 counts as newer.
                    DateTimeOffset configDataDate = string.IsNullOrEmpty(_configData.UpdatedAt) ? default : DateTimeOffset.Parse(_configData.UpdatedAt, null, DateTimeStyles.AssumeLocal);

                    // Check and cancel blocking
                    if (_configData.IsBlocked && !string.IsNullOrEmpty(updatedConfig.UpdatedAt) && !string.IsNullOrEmpty(_configData.UpdatedAt) && updatedConfigDate > configDataDate && !updatedConfig.IsBlocked)
                    {
                        CancelLocking();
                    }

                    // Check and cancel shutdown
                    if (_configData.IsShutdown && !string.IsNullOrEmpty(updatedConfig.UpdatedAt) && !string.IsNullOrEmpty(_configData.UpdatedAt) && updatedConfigDate > configDataDate && !updatedConfig.IsShutdown)
                    {
                        CancelShutdown();
                    }

                    // Handle saving config
                    if (!string.IsNullOrEmpty(updatedConfig.UpdatedAt))
                    {
                        if (string.IsNullOrEmpty(_configData.UpdatedAt) || updatedConfigDate > configDataDate)
                        {
                            // Saved on a pool thread so the tick is not held up; the semaphore in
                            // ConfigFileHandler serialises this write with later loads.
                            Task.Run(async () =>
                            {
                                try
                                {
                                    await _configHandler.SaveConfigAsync(updatedConfig);
                                }
                                catch (Exception ex)
                                {
                                    _eventLog.WriteEntry($"Error saving configuration: {ex.Message}", EventLogEntryType.Error);
                                }
                            });
                        }
                    }

                    // Update local config data
                    _configData = updatedConfig;
                }

                // Execute actions based on configuration
                if (_configData.IsBlocked)
                {
                    // Repeats on every tick while blocked, but BlockDevice skips scheduling while
                    // a lock is already pending.
                    BlockDevice();
                }

                // After a successful fetch both names refer to the same object, so this reduces to
                // the server's flag; after a failed fetch no shutdown is started from the stored
                // file.
                if (_configData.IsShutdown && updatedConfig != null && updatedConfig.IsShutdown)
                {
                    ScheduleShutdown();
                }

                if (_configData.Schedules != null && _configData.Schedules.Count > 0)
                {
                    ExecuteSchedules(_configData.Schedules);
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Error in TimerElapsed: {ex.Message}", EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Warns the console user, then disconnects all active sessions after 300 seconds unless
        /// CancelLocking fires first. The continuation clears the flag in both outcomes, so a later
        /// tick can schedule again.
        /// </summary>
        private void BlockDevice()
        {
            if (_isBlockScheduled)
            {
                _eventLog.WriteEntry("Logoff already scheduled. Skipping duplicate scheduling.", EventLogEntryType.Information);
                return;
            }
            _cancellationTokenSource = new CancellationTokenSource();
            _isBlockScheduled = true;
            
            _eventLog.WriteEntry("Blocking the device as per configuration.", EventLogEntryType.Information);
            MessageSender.SendMessage("WARNUNG", !string.IsNullOrEmpty(_configData?.IsBlockedMessage) ? _configData.IsBlockedMessage : "No default message set. Lockoff scheduled.", MessageSender.MB_ICONWARNING, 60);
            // Not awaited, and the continuation runs on a pool thread. A canceled delay arrives as
            // a canceled task, so the lock is skipped.
            Task.Delay(TimeSpan.FromSeconds(300), _cancellationTokenSource.Token)
                .ContinueWith(task =>
                {
                    if (task.IsCanceled)
                    {
                        _eventLog.WriteEntry("Logoff command was canceled.", EventLogEntryType.Information);
                        _isBlockScheduled = false;
                    }
                    else
                    {
                        try
                        {
                            SessionManager.LockAllUserSessions();
                            _eventLog.WriteEntry("Logoff command executed successfully.", EventLogEntryType.Information);
                        }
                        catch (Exception ex)
                        {
                            _eventLog.WriteEntry($"Failed to execute logoff: {ex.Message}", EventLogEntryType.Error);
                        }
                        finally
                        {
                            _isBlockScheduled = false;
                        }
                    }
                });
        }

        private void ScheduleShutdown()
        {
            _eventLog.WriteEntry("Shutting down the device as per configuration.", EventLogEntryType.Information);
            // Double quotes become single quotes so the message cannot end the quoted -c argument
            // early; /t 300 gives a 300-second countdown.
            string shutdownMessage = (!string.IsNullOrEmpty(_configData?.IsShutdownMessage) ? _configData.IsShutdownMessage : "No default Message set. Shutdown scheduled.").Replace("\"", "'");
            Process.Start("shutdown", $"/s /t 300 -c \"{shutdownMessage}\"")?.Dispose();
        }

        private void CancelShutdown()
        {
            _eventLog.WriteEntry("Canceling shutdown the device as per configuration.", EventLogEntryType.Information);
            // /a aborts a pending shutdown countdown; it is only called when the server newly
            // clears the shutdown flag.
            Process.Start("shutdown", "/a")?.Dispose();
        }

        /// <summary>
        /// Cancelling completes the pending delay task as canceled, and its continuation logs this
        /// and resets _isBlockScheduled; with nothing pending this does nothing.
        /// </summary>
        public void CancelLocking()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Runs every schedule on each tick, each in its own try, so a bad entry (an unparsable
        /// time or a null appname) is logged without stopping the rest.
        /// </summary>
        private void ExecuteSchedules(List<Schedule> schedules)
        {
            var now = DateTime.Now;

            foreach (var schedule in schedules)
            {
                try
                {
                    // A null mode stays null and falls through to the unknown-mode warning.
                    string mode = schedule.mode?.ToLower();

                    if (mode == "time")
                    {
                        // Parse OnTime and OffTime
                        var onTime = TimeSpan.Parse(schedule.onTime);
                        // TimeSpan.Parse accepts forms such as "08:00"; a missing or bad value
                        // throws and skips only this schedule.
                        var offTime = TimeSpan.Parse(schedule.offTime);

                        // Check if the current day matches the schedule day
                        bool matchesDay = now.DayOfWeek.ToString().Equals(schedule.day, StringComparison.OrdinalIgnoreCase);

                        // Check if current time is outside of OnTime and OffTime
                        var currentTime = now.TimeOfDay;
                        // Both ends are inclusive allowed time. With onTime 08:00 and offTime
                        // 20:00, 20:01 triggers; a range crossing midnight such as 22:00 to 06:00
                        // allows the time from 22:00 to 06:00 and triggers from 06:01 to 21:59.
                        bool isOutsideTimeRange = onTime <= offTime
                            ? currentTime < onTime || currentTime > offTime
                            : currentTime < onTime && currentTime > offTime;

                        if (matchesDay && isOutsideTimeRange)
                        {
                            PerformAction(schedule.appname);
                        }
                    }
                    else if (mode == "period")
                    {
                        if (schedule.periodHours == 0 && schedule.periodMinutes == 0)
                        {
                            // If period is 0, always execute the action
                            PerformAction(schedule.appname);
                        }
                        else
                        {
                            // Calculate total period in minutes
                            int totalPeriodMinutes = (schedule.periodHours * 60) + schedule.periodMinutes;

                            // Get the active session duration in minutes
                            double activeSessionMinutes = SessionManager.GetActiveSessionDuration().TotalMinutes;

                            // If active session exceeds the configured period, perform the action
                            if (activeSessionMinutes > totalPeriodMinutes)
                            {
                                // For example, 1 hour 30 minutes gives 90, so a logon older than
                                // 90 minutes triggers the action on this and every later tick; a
                                // zero duration from a failed lookup never triggers it.
                                PerformAction(schedule.appname);
                            }
                        }
                    }
                    else
                    {
                        _eventLog.WriteEntry($"Unknown schedule mode '{mode}' in schedule.", EventLogEntryType.Warning);
                    }
                }
                catch (Exception ex)
                {
                    _eventLog.WriteEntry($"Error executing schedule: {ex.Message}", EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Matches the action key case-insensitively: either one of the two computer actions, or an
        /// appaction: prefix whose lower-cased remainder is the process name, so appaction:Notepad
        /// looks up processes named notepad.
        /// </summary>
        private void PerformAction(string appname)
        {
            switch (appname.ToLower())
            {
                case "computeraction:lock":
                    BlockDevice();
                    break;
                case "computeraction:shutdown":
                    ScheduleShutdown();
                    break;
                default:
                    if (appname.ToLower().StartsWith("appaction:"))
                    {
                        string appName = appname.ToLower().Substring("appaction:".Length);
                        KillApplication(appName);
                    }
                    else
                    {
                        _eventLog.WriteEntry($"Unknown action '{appname}' in schedule.", EventLogEntryType.Warning);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the warning even when no matching process is running; each process is killed
        /// separately, so one failure does not stop the others.
        /// </summary>
        private void KillApplication(string appName)
        {
            MessageSender.SendMessage("Application Termination", $"The application '{appName}' will be terminated due to the schedule.", MessageSender.MB_ICONWARNING, 60);

            foreach (var process in Process.GetProcessesByName(appName))
            {
                try
                {
                    process.Kill();
                    _eventLog.WriteEntry($"Application '{appName}' terminated successfully.", EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    _eventLog.WriteEntry($"Failed to terminate application '{appName}': {ex.Message}", EventLogEntryType.Error);
                }
            }
        }

        protected override void OnStop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _eventLog.WriteEntry("TurnItOffService stopped.", EventLogEntryType.Information);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets ServiceName to the same string the installer and the event source use.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = eventSourceName;
        }
    }
}
