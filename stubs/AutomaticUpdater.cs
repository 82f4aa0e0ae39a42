// Stand-in for wyDay's AutomaticUpdaterBackend, which no registry here serves. Only the members that
// VelveNia calls. It checks and installs by running the updater program at wyUpdateLocation.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace wyDay.Controls
{
    public enum UpdateType
    {
        Automatic
    }

    public enum UpdateStepOn
    {
        Nothing,
        Checking,
        UpdateDownloaded
    }

    public class SuccessArgs : EventArgs
    {
    }

    public class FailArgs : EventArgs
    {
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AutomaticUpdaterBackend
    {
        private bool _installStarted;

        public string GUID { get; set; }
        public UpdateType UpdateType { get; set; }
        public string wyUpdateLocation { get; set; }
        public string wyUpdateCommandline { get; set; }
        public string ServiceName { get; set; }
        public UpdateStepOn UpdateStepOn { get; private set; }
        public bool ClosingForInstall { get; private set; }

        public event EventHandler CloseAppNow;
        public event EventHandler ReadyToBeInstalled;
        public event EventHandler<SuccessArgs> UpToDate;
        public event EventHandler<SuccessArgs> UpdateSuccessful;
        public event EventHandler<FailArgs> UpdateFailed;
        public event EventHandler<FailArgs> CheckingFailed;

        // Never raised: this stand-in neither downloads nor extracts.
#pragma warning disable 67
        public event EventHandler ClosingAborted;
        public event EventHandler<FailArgs> DownloadingFailed;
        public event EventHandler<FailArgs> ExtractingFailed;
#pragma warning restore 67

        /// <summary>
        /// Records that an install was started, beside the updater program.
        /// </summary>
        private string InstallRecord => Path.Combine(Path.GetDirectoryName(wyUpdateLocation), GUID + ".autoupdate");

        public void Initialize()
        {
            _installStarted = File.Exists(InstallRecord);
        }

        /// <summary>
        /// After an install was started, tells by a new check whether the update went in.
        /// </summary>
        public void AppLoaded()
        {
            if (!_installStarted)
                return;
            File.Delete(InstallRecord);
            string reason;
            if (QuickCheck(out reason) == 0)
                UpdateSuccessful?.Invoke(this, new SuccessArgs());
            else
                UpdateFailed?.Invoke(this, new FailArgs { ErrorTitle = "Update failed", ErrorMessage = reason });
        }

        /// <summary>
        /// Checks on a thread-pool thread: exit 0 is up to date, 2 an update waiting to be installed.
        /// </summary>
        public void ForceCheckForUpdate()
        {
            UpdateStepOn = UpdateStepOn.Checking;
            ThreadPool.QueueUserWorkItem(state =>
            {
                string reason;
                var exitCode = QuickCheck(out reason);
                UpdateStepOn = exitCode == 2 ? UpdateStepOn.UpdateDownloaded : UpdateStepOn.Nothing;
                if (exitCode == 2)
                    ReadyToBeInstalled?.Invoke(this, EventArgs.Empty);
                else if (exitCode == 0)
                    UpToDate?.Invoke(this, new SuccessArgs());
                else
                    CheckingFailed?.Invoke(this, new FailArgs { ErrorTitle = "Checking failed", ErrorMessage = reason });
            });
        }

        public void InstallNow()
        {
            File.WriteAllText(InstallRecord, ServiceName);
            Process.Start(new ProcessStartInfo(wyUpdateLocation, wyUpdateCommandline) { UseShellExecute = false });
            ClosingForInstall = true;
            CloseAppNow?.Invoke(this, EventArgs.Empty);
        }

        private int QuickCheck(out string reason)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(wyUpdateLocation, "/quickcheck /justcheck /noerr") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    reason = "wyUpdate exited with code " + process.ExitCode;
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
                return -1;
            }
        }
    }
}
