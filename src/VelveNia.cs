/*
 * Runs as a Windows service that keeps an application current through wyUpdate's
 * AutomaticUpdaterBackend and starts that application's desktop program for the signed-in user.
 * Update checks come from an hourly timer, a "Check" message on a named pipe, the network coming
 * back and the machine resuming from sleep, and all of them are skipped until the updater is
 * initialized or while it is already busy. When a download is ready, the service force-kills the
 * running program, installs the update and relaunches the program once the update succeeds. The
 * static updater and the launch flag are shared with the static event handlers. Update failures
 * and dropped network errors are sent to Exceptionless.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Timers;
using Exceptionless;
using Exceptionless.Models;
using wyDay.Controls;

namespace VelveNia
{
    public class VelveNia : ServiceBase
    {
        /// <summary>
        /// Static so the static event handlers can reach it; it stays null until StartUpdateChecker
        /// runs.
        /// </summary>
        private static AutomaticUpdaterBackend _updater;
        private static Timer _updateCheckTimer;
        private PipeServer _pipeServer;

        private bool _isInitialized;
        /// <summary>
        /// Becomes true only when StartProcessAsCurrentUser returns without throwing, so a failed
        /// launch is tried again on the next up-to-date result.
        /// </summary>
        private static bool _appLaunched;

        private System.ComponentModel.IContainer components = null;

        public VelveNia()
        {
            InitializeComponent();            
        }

        protected override void OnStart(string[] args)
        {
            ExceptionlessClient.Default.Startup("YOUR_EXCEPTIONLESS_API_KEY");
            // Every event goes through OnUnhandledExceptionReporting before it is sent.
            ExceptionlessClient.Default.SubmittingEvent += OnUnhandledExceptionReporting;

            _pipeServer = new PipeServer();
            _pipeServer.PipeMessage += _pipeServer_PipeMessage;
            // The pipe name is the same as the service name set in InitializeComponent.
            _pipeServer.Listen("VelveNia");

            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;

            // The network and power handlers are attached before this runs, so they can fire
            // early; CheckForUpdate ignores them until _isInitialized is set.
            StartUpdateChecker();
        }

        /// <summary>
        /// Handle messages fromthe client app
        /// </summary>
        /// <param name="message"></param>
        private void _pipeServer_PipeMessage(string message)
        {
            // Only the field before the first '|' counts, so "Check|anything" gives "Check"; an
            // empty or unknown code falls through the switch and nothing happens.
            string msgCode = message.Split('|')[0];           
            switch (msgCode)
            {
                case "Check": //Check for update
                    if (_isInitialized && _updater.UpdateStepOn == UpdateStepOn.Nothing)
                    {
                        _updater.ForceCheckForUpdate();
                    }
                    break;
            }
        }

        private void StartUpdateChecker()
        {
            // 60 * 60 * 1000 = 3,600,000 ms, one hour; Elapsed is raised on a thread-pool thread.
            _updateCheckTimer = new Timer { Interval = 60 * 60 * 1000};
            _updateCheckTimer.Elapsed += (sender, args) =>
            {
                CheckForUpdate();
            };

            _updater = new AutomaticUpdaterBackend
            {
                GUID = "PdPrinter",
                UpdateType = UpdateType.Automatic,
                wyUpdateLocation =
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wyUpdate.exe"),
                wyUpdateCommandline = @" /fromservice",
                ServiceName = ServiceName,
            };            
            _updater.CloseAppNow += Updater_CloseAppNow;
            _updater.ReadyToBeInstalled += Updater_ReadyToBeInstalled;
            _updater.UpdateSuccessful += Updater_UpdateSuccessful;

            // show errors if they happen
            _updater.UpToDate += _updater_UpToDate;
            _updater.UpdateFailed += _updater_UpdateFailed;
            _updater.DownloadingFailed += _updater_DownloadingFailed;
            _updater.CheckingFailed += _updater_CheckingFailed;
            _updater.ClosingAborted += _updater_ClosingAborted;
            _updater.ExtractingFailed += _updater_ExtractingFailed;

            // Initialize runs before AppLoaded, and the flag is set only after both, so no check
            // can start on a half-set-up updater.
            _updater.Initialize();
            _updater.AppLoaded();
            _isInitialized = true;

            // When the updater is closing the service to install, no check is made and the timer
            // is never started.
            if (_updater.ClosingForInstall)
                return;
            CheckForUpdate();
            _updateCheckTimer.Start();
        }

        private void CheckForUpdate()
        {
            // The timer, the network and power events all come here. Nothing is done before the
            // updater is initialized, and a check, download or install that is already running is
            // left alone.
            if (!_isInitialized || _updater.UpdateStepOn != UpdateStepOn.Nothing)
            {
                return;
            }
            _updater.ForceCheckForUpdate();
        }

        /// <summary>
        /// Launch print app as current UI user
        /// </summary>
        private static void LaunchApp()
        {
            try
            {
                // Any exception is swallowed, which leaves _appLaunched false.
                ProcessExtensions.StartProcessAsCurrentUser(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PdPrinter.exe"), null, null, true);
                _appLaunched = true;
            }
            catch
            { }
        }

        private static void _updater_ExtractingFailed(object sender, FailArgs e)
        {
            LogWarn("Service Updater extract failed", e);
        }

        private static void _updater_ClosingAborted(object sender, EventArgs e)
        {
            LogWarn("Service Updater closing aborted", e);
        }

        /// <summary>
        /// Failed checks are not logged, unlike the other failure events.
        /// </summary>
        private static void _updater_CheckingFailed(object sender, FailArgs e)
        {
        }

        private static void _updater_DownloadingFailed(object sender, FailArgs e)
        {
            LogWarn("Service Updater download failed", e);
        }

        private static void _updater_UpdateFailed(object sender, FailArgs e)
        {
            LogWarn("Service Updater failed", e);
        }

        private static void _updater_UpToDate(object sender, SuccessArgs e)
        {
            // Only the first up-to-date result starts the program; later hourly checks do not
            // start it again.
            if (!_appLaunched)
            {
                LaunchApp();
            }
        }

        // called when an update finishes successfully
        private static void Updater_UpdateSuccessful(object sender, SuccessArgs e)
        {
            // Runs after every successful update, whatever _appLaunched holds.
            LaunchApp();
        }

        // Before the update is applied..
        // called only once you call AutomaticUpdaterBackend.CloseAppNow()
        private void Updater_CloseAppNow(object sender, EventArgs e)
        {
            // Stops the service, waits up to 30 seconds for the Stopped status and then ends the
            // process with code 0; WaitForStatus throws a TimeoutException if the status is not
            // reached in time.
            this.Stop();

            var service = new ServiceController("VelveNia");
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

            Environment.Exit(0);
            // by the time this returns, your app should have closed (otherwise it's bad!)
        }


        // this is called when an update is ready to be installed:
        // 1) an update was downloaded
        // 2) you called ApplyUpdateOnNextLaunch
        // 3) you called AutomaticUpdaterBackend.InstallNow()
        private static void Updater_ReadyToBeInstalled(object sender, EventArgs e)
        {
            // ReadyToBeInstalled can be raised in other steps, and only a finished download leads
            // to killing the program and installing.
            if (_updater.UpdateStepOn == UpdateStepOn.UpdateDownloaded)
            {
                StopApp();
                _updater.InstallNow();
            }
        }

        private static void StopApp()
        {
            // taskkill /f /t force-ends PdPrinter.exe and its child processes; Verb "runas" needs
            // UseShellExecute set to true.
            var startInfo = new ProcessStartInfo("taskkill", @"/im PdPrinter.exe /f /t")
            {
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true
            };

            // Process.Start can return null, which the ?. skips; waiting means the program is gone
            // before InstallNow runs.
            Process.Start(startInfo)?.WaitForExit();
        }

        /// <summary>
        /// Exceptionless Error handling for the service
        /// </summary>        
        private static void OnUnhandledExceptionReporting(object sender, EventSubmittingEventArgs e)
        {
            var error = e.Event.GetError();
            // Socket and web errors are not sent as they are. LogError sends them again as an
            // ApplicationException, which this handler lets through, so the event does not loop
            // back here.
            if (error != null && (error.Type == "System.Net.Sockets.SocketException" || error.Type == "System.Net.WebException"))
            {
                e.Cancel = true; //Cancel the submission                          
                LogError(error.Message, error);
            }
            else
                e.Event.AddObject(AppDomain.CurrentDomain.BaseDirectory, "BaseDir");
        }
        private static void LogError(string errorMessage, object extraValues = null)
        {
            try
            {
                // Throwing and catching gives the exception a stack trace before ToExceptionless
                // turns it into an event.
                throw new ApplicationException(errorMessage);
            }
            catch (Exception exc)
            {
                var eventBuilder = exc.ToExceptionless()
                    .AddObject(exc.Message, "Message")
                    .AddObject(AppDomain.CurrentDomain.BaseDirectory, "BaseDir");
                if (extraValues != null)
                    eventBuilder.AddObject(extraValues, "Details");
                eventBuilder.Submit();
            }
        }
        private static void LogWarn(string errorMessage, object extraValues = null)
        {
            // Sent as a log entry at level "Warn", with typeof(Program) as its source instead of
            // this class.
            var eventBuilder = ExceptionlessClient.Default.CreateLog(typeof(Program).FullName, errorMessage, "Warn")
                .AddObject(AppDomain.CurrentDomain.BaseDirectory, "BaseDir");
            if (extraValues != null)
                eventBuilder.AddObject(extraValues, "Details");
            eventBuilder.Submit();
        }

        #region Power Event

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            //Check for update after network is available
            if (e.IsAvailable) CheckForUpdate();
        }

        private void OnPowerChange(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            //Check for update after restored from sleep
            if (e.Mode == Microsoft.Win32.PowerModes.Resume) CheckForUpdate();
        }

        #endregion

        public new void Dispose()
        {
            // Passes through to ServiceBase.Dispose, which calls the Dispose(bool) override below.
            base.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // NetworkChange and SystemEvents are static, so their handlers would keep this
            // instance alive if they were not removed here.
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChange;

            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "VelveNia";
        }
    }
}
