/*
 * Checks the credentials and the server name, then runs one embedded remote desktop session while
 * holding the shared session flag. LaunchSessionAsync validates the password, builds a
 * domain-qualified username, trims the host, claims DesktopActivity, then shows, configures and
 * awaits the session form. onEnded runs after the form is disposed and before the flag is
 * released, whether the session ended normally or threw.
 */
using System;
using System.Threading.Tasks;

namespace BraveRen
{
    public class RdpSessionManager
    {
        public static bool IsSessionActive
        {
            get { return DesktopActivity.IsSessionActive; }
        }

        public static string FormatFullUsername(string domain, string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return string.Empty;
            }

            username = username.Trim();
            ValidateRdpText(username, "username", 256);
            if (username.Contains("\\") || username.Contains("@"))
            {
                return username;
            }

            if (string.IsNullOrWhiteSpace(domain))
            {
                return username;
            }

            domain = domain.Trim().TrimEnd('\\');
            ValidateRdpText(domain, "domain", 64);
            return domain + "\\" + username;
        }

        public static async Task LaunchSessionAsync(AppSettings settings, string username, string password, Action onStarted, Action onEnded)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("A password is required.");
            }
            if (password.Length > 256)
            {
                throw new InvalidOperationException("The password is too long for Windows Remote Desktop.");
            }
            ValidateRdpText(password, "password", 256);

            string fullUsername = FormatFullUsername(settings.Domain, username);
            // Trailing dots are removed before CheckHostName, which returns Unknown for empty or
            // malformed names.
            string host = (settings.ServerHost ?? string.Empty).Trim().TrimEnd('.');
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                throw new InvalidOperationException("The configured remote desktop server name is invalid.");
            }

            // BeginSession throws if a session or update is already running, before any window
            // opens.
            using (DesktopActivity.BeginSession())
            {
                try
                {
                    using (EmbeddedRdpSession session = new EmbeddedRdpSession())
                    {
                        session.Show();
                        session.Configure(settings, host, fullUsername, password);
                        // The local reference is cleared once the form holds the password, and
                        // cleared again in finally in case Configure throws.
                        password = null;
                        await session.RunAsync(onStarted);
                    }
                }
                finally
                {
                    password = null;
                    if (onEnded != null)
                    {
                        try
                        {
                            onEnded();
                        }
                        catch (Exception exception)
                        {
                            AppLogger.Error("Session-end UI callback failed", exception);
                        }
                    }
                }
            }
        }

        private static void ValidateRdpText(string value, string fieldName, int maximumLength)
        {
            // Rejects null text, text longer than the limit and any control character such as a
            // tab or newline, naming the field in the message.
            if (value == null || value.Length > maximumLength)
            {
                throw new InvalidOperationException("The " + fieldName + " is too long.");
            }

            foreach (char character in value)
            {
                if (char.IsControl(character))
                {
                    throw new InvalidOperationException("The " + fieldName + " contains unsupported characters.");
                }
            }
        }
    }
}
