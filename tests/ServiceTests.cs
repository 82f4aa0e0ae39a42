using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Exceptionless;
using Exceptionless.Models;
using Xunit;

namespace VelveNia.Tests
{
    /// <summary>
    /// Runs the built VelveNia.exe under mono-service in a temporary copy of the build output, with the
    /// stand-ins from stubs/. The pipe name is one for the whole machine, so these tests stay in this
    /// class, which xunit runs one test after another.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string StubsFolder = Path.GetFullPath(Path.Combine(BuildFolder, "../../../../stubs"));
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "VelveNia.Tests." + Guid.NewGuid().ToString("N"));
        private readonly List<int> _services = new List<int>();

        public ServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "updates"));
            foreach (var name in new[] { "VelveNia.exe", "Stubs.dll", "wyUpdate.exe" })
                File.Copy(Path.Combine(BuildFolder, name), InFolder(name));
            // The print app records its pid and runs until it is ended.
            WriteScript("PdPrinter.exe", "echo $$ >> \"$(dirname \"$0\")/launched.log\"\nwhile :; do sleep 1; done");
        }

        [Fact]
        public void StartLaunchesPdPrinterOnceWhenUpToDate()
        {
            // The wyUpdate stand-in is wrapped so that the test sees each check that it answers.
            File.Move(InFolder("wyUpdate.exe"), InFolder("wyUpdate.real"));
            WriteScript("wyUpdate.exe", "echo \"$@\" >> \"$(dirname \"$0\")/checks.log\"\nexec \"$(dirname \"$0\")/wyUpdate.real\" \"$@\"");
            Start();
            WaitFor(() => Lines("launched.log").Length == 1);

            SendCheck();
            WaitFor(() => Lines("checks.log").Length == 2);
            Thread.Sleep(1000);
            Assert.Single(Lines("launched.log"));
        }

        [Fact]
        public void CheckWithUpdateWaitingEndsPdPrinterInstallsItAndEndsTheService()
        {
            InstallWaitingUpdate(Start());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NextStartReportsTheUpdate(bool stillWaiting)
        {
            InstallWaitingUpdate(Start());
            if (stillWaiting)
                File.WriteAllText(InFolder("updates/Update2.txt"), "newer");

            Start();
            if (stillWaiting)
            {
                WaitFor(() => Lines("exceptionless.log").Any(line => line.Contains("message=Service Updater failed")));
            }
            else
            {
                WaitFor(() => Lines("launched.log").Length == 2);
                Assert.DoesNotContain(Lines("exceptionless.log"), line => line.Contains("Service Updater failed"));
            }
        }

        [Fact]
        public void SocketErrorIsWrittenAsApplicationException()
        {
            var log = Path.Combine(BuildFolder, "exceptionless.log");
            File.Delete(log);
            var handler = (EventHandler<EventSubmittingEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<EventSubmittingEventArgs>),
                typeof(global::VelveNia.VelveNia).GetMethod("OnUnhandledExceptionReporting", BindingFlags.NonPublic | BindingFlags.Static));
            var socketError = new SocketException((int)SocketError.ConnectionRefused);
            ExceptionlessClient.Default.SubmittingEvent += handler;
            try
            {
                socketError.ToExceptionless().Submit();
            }
            finally
            {
                ExceptionlessClient.Default.SubmittingEvent -= handler;
            }

            var written = Assert.Single(File.ReadAllLines(log));
            File.Delete(log);
            Assert.Contains("message=" + socketError.Message + ";", written);
            Assert.Contains("error=System.ApplicationException;", written);
            Assert.Contains("BaseDir=" + BuildFolder, written);
        }

        /// <summary>
        /// Kills the services by the pid in their lock file, and the print apps that they launched.
        /// </summary>
        public void Dispose()
        {
            foreach (var pid in _services.Concat(Lines("launched.log").Select(int.Parse)).Where(Running))
                Process.GetProcessById(pid).Kill();
            WaitFor(() => !_services.Any(Running));
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// With PdPrinter running, puts an update in updates/ and asks for a check: PdPrinter is ended,
        /// the update is installed beside VelveNia.exe and the service ends.
        /// </summary>
        private void InstallWaitingUpdate(int service)
        {
            WaitFor(() => Lines("launched.log").Length > 0);
            var printer = int.Parse(Lines("launched.log").Last());
            File.WriteAllText(InFolder("updates/Update.txt"), "new");

            SendCheck();
            WaitFor(() => !Running(printer) && !Running(service) && File.Exists(InFolder("Update.txt")));
            Assert.Empty(Directory.GetFiles(InFolder("updates")));
        }

        /// <summary>
        /// Starts the service as the README does and returns its pid from the lock file.
        /// </summary>
        private int Start()
        {
            // A service that ended by itself leaves its lock file, which would stop mono-service.
            var lockFile = InFolder("service.lock");
            File.Delete(lockFile);
            var startInfo = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{_folder} {InFolder("VelveNia.exe")}") { UseShellExecute = false };
            startInfo.EnvironmentVariables["PATH"] = StubsFolder + ":" + startInfo.EnvironmentVariables["PATH"];
            Process.Start(startInfo).WaitForExit();
            var pid = 0;
            WaitFor(() => File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid));
            _services.Add(pid);
            return pid;
        }

        private static void SendCheck()
        {
            using (var client = new NamedPipeClientStream(".", "VelveNia", PipeDirection.Out))
            {
                client.Connect(10000);
                var message = Encoding.UTF8.GetBytes("Check");
                client.Write(message, 0, message.Length);
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A process that has ended, even one not yet reaped, has an empty command line.
        /// </summary>
        private static bool Running(int pid)
        {
            var cmdline = "/proc/" + pid + "/cmdline";
            return File.Exists(cmdline) && File.ReadAllText(cmdline).Length > 0;
        }

        private string InFolder(string name)
        {
            return Path.Combine(_folder, name);
        }

        private string[] Lines(string name)
        {
            return File.Exists(InFolder(name)) ? File.ReadAllLines(InFolder(name)) : new string[0];
        }

        private void WriteScript(string name, string body)
        {
            File.WriteAllText(InFolder(name), "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + InFolder(name)).WaitForExit();
        }
    }
}
