/*
 * Launches a program in the session of the user at the console from a service. On Windows it gets
 * the active console session's user token and duplicates it as a primary token. It then builds
 * that user's environment block and passes the token and the block to CreateProcessAsUser on the
 * interactive desktop. Check turns each failed native call into a Win32Exception, and the finally
 * block releases whatever was obtained before the throw.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VelveNia
{
    /// <summary>
    /// Starts a process for the user at the console from a service that runs as LocalSystem in session 0.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// These go to DuplicateTokenEx to ask for a primary token at impersonation level.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNewConsole = 0x00000010;
        private const uint CreateNoWindow = 0x08000000;
        /// <summary>
        /// Without this flag CreateProcessAsUser ignores wShowWindow, and the SwShow/SwHide choice
        /// would have no effect.
        /// </summary>
        private const int StartfUseShowWindow = 0x00000001;
        private const short SwHide = 0;
        private const short SwShow = 5;

        /// <summary>
        /// The field order and types must match the native STARTUPINFOW, and CharSet.Unicode
        /// marshals its strings as wide to suit the Unicode CreateProcessAsUser import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        /// <summary>
        /// CreateProcessAsUser fills this, and the caller owns both handles, which the finally
        /// block closes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        /// <summary>
        /// With inherit false the block holds only the user's own variables. Its Unicode layout is
        /// why CreateUnicodeEnvironment is passed.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
            string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts appPath in the console user's session with that user's token and environment, and
        /// returns true; throws when it could not. Off Windows there is no console session to reach,
        /// so the user that runs the service stands for the console user.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool visible = true)
        {
            // A non-Windows system takes this path. Disposing the Process only releases the
            // handle, and the started program keeps running.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Process.Start(new ProcessStartInfo(appPath, cmdLine ?? "")
                {
                    UseShellExecute = false,
                    WorkingDirectory = workDir ?? "",
                    CreateNoWindow = !visible
                }).Dispose();
                return true;
            }

            // Every handle starts at zero so the finally block can tell which ones were actually
            // obtained when an earlier step throws.
            IntPtr sessionToken = IntPtr.Zero, userToken = IntPtr.Zero, environment = IntPtr.Zero;
            var processInfo = new PROCESS_INFORMATION();
            try
            {
                Check(WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out sessionToken), "WTSQueryUserToken");
                // A desired access of 0 requests the same access that the session token has.
                Check(DuplicateTokenEx(sessionToken, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken), "DuplicateTokenEx");
                Check(CreateEnvironmentBlock(out environment, userToken, false), "CreateEnvironmentBlock");
                // cb must be the marshalled size of the struct, and winsta0\default puts the
                // program's windows on the interactive desktop.
                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = StartfUseShowWindow,
                    wShowWindow = visible ? SwShow : SwHide
                };
                // The command line goes as a StringBuilder because the Unicode CreateProcess
                // functions may write into that buffer.
                Check(CreateProcessAsUser(userToken, appPath, cmdLine == null ? null : new StringBuilder(cmdLine), IntPtr.Zero, IntPtr.Zero,
                    false, CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow), environment, workDir,
                    ref startupInfo, out processInfo), "CreateProcessAsUser");
                return true;
            }
            finally
            {
                // Closing these handles does not end the started process; the closes only release
                // this method's references.
                foreach (var handle in new[] { sessionToken, userToken, processInfo.hThread, processInfo.hProcess })
                {
                    if (handle != IntPtr.Zero)
                        CloseHandle(handle);
                }
                if (environment != IntPtr.Zero)
                    DestroyEnvironmentBlock(environment);
            }
        }

        /// <summary>
        /// The error code must be read straight after the failed call, and it only holds a value
        /// for imports that declare SetLastError = true.
        /// </summary>
        private static void Check(bool succeeded, string call)
        {
            if (!succeeded)
                throw new Win32Exception(Marshal.GetLastWin32Error(), call + " failed");
        }
    }
}
