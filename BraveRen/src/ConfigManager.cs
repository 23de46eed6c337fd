/*
 * Holds the connection and redirection defaults for remote desktop sessions in one settings
 * object. The static constructor creates it once and Current exposes it with a private setter, so
 * every caller reads the same instance.
 */
using System.Web.Script.Serialization;

namespace BraveRen
{
    public class AppSettings
    {
        public string ServerHost { get; set; } = "desktop-server.example";
        public string Domain { get; set; } = "TELRIREL";

        public bool UseMultiMon { get; set; } = true;
        public bool FullScreen { get; set; } = true;
        public bool RedirectPrinters { get; set; } = true;
        public bool RedirectClipboard { get; set; } = true;
        public bool RedirectDrives { get; set; } = true;
        public int AudioMode { get; set; } = 0;
    }

    public static class ConfigManager
    {
        public static AppSettings Current { get; private set; }

        static ConfigManager()
        {
            Current = new AppSettings();
        }
    }
}
