/*
 * Shuts down, restarts or logs off the local machine by starting the Windows shutdown command
 * without a console window. With /s and /r, /t 0 sets a zero-second delay so the action happens at
 * once, and /l logs off the current user. Failures to start the process are swallowed, so callers
 * get no signal when the command does not run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BraveRen
{
    public static class PowerHelper
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        public static void Shutdown()
        {
            try
            {
                // UseShellExecute must be false for CreateNoWindow to take effect.
                ProcessStartInfo procInfo = new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/s /t 0",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(procInfo);
            }
            catch { }
        }

        public static void Restart()
        {
            try
            {
                ProcessStartInfo procInfo = new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 0",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(procInfo);
            }
            catch { }
        }

        public static void LogoffLocalUser()
        {
            try
            {
                ProcessStartInfo procInfo = new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/l",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(procInfo);
            }
            catch { }
        }
    }
}
