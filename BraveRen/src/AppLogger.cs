using System;
using System.IO;

namespace BraveRen
{
    /// <summary>
    /// Appends errors to %LOCALAPPDATA%\TELRIREL\launcher.log; logging never throws, so it is safe
    /// inside catch blocks and UI callbacks.
    /// </summary>
    public static class AppLogger
    {
        private static readonly object WriteLock = new object();

        public static void Error(string message, Exception exception)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELRIREL");
                Directory.CreateDirectory(folder);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR " + message + ": " + exception + Environment.NewLine;
                // Timer callbacks and the UI thread may log at the same time.
                lock (WriteLock) File.AppendAllText(Path.Combine(folder, "launcher.log"), line);
            }
            catch { }
        }
    }
}
