/*
 * Polls an HTTPS JSON manifest on one fixed host and compares its version with the running entry
 * assembly. When the manifest version is newer, it records that edition's download details and
 * raises UpdateFound. StartHourlyCheck arms a one-shot timer, and each timer callback runs a check
 * and then re-arms the timer. A generation counter under TimerLock lets Stop or a restart end that
 * cycle. Installing downloads a size-capped, SHA-256-verified file and checks its file version. It
 * then either hands the file to a PowerShell replacement script or, when the install folder is not
 * writable, launches a setup EXE or an elevated MSI, and exits the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraveRen
{
    public static class AutoUpdater
    {
        /// <summary>
        /// Base delay for the non-kiosk edition: each cycle waits this plus up to five minutes of
        /// jitter, so 60 to 65 minutes.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Used without jitter while a desktop session is active, so the check is retried about 20
        /// seconds later.
        /// </summary>
        private static readonly TimeSpan SessionRetryInterval = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Used after a check that ends with an ErrorMessage or throws.
        /// </summary>
        private static readonly TimeSpan ErrorRetryInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Each check appends a fresh ticks query to this URL before downloading it.
        /// </summary>
        public const string ManifestUrl = "https://updates.cloud-desktop.example/version.json";
        /// <summary>
        /// 256 KiB. It is enforced twice: against the declared Content-Length and against the bytes
        /// actually read.
        /// </summary>
        private const int MaximumManifestBytes = 256 * 1024;
        /// <summary>
        /// Cap for the application binary. Setup and MSI packages use the larger cap below.
        /// </summary>
        private const long MaximumApplicationBytes = 64L * 1024 * 1024;
        private const long MaximumInstallerBytes = 192L * 1024 * 1024;
        /// <summary>
        /// TryGetTrustedUpdateUri accepts only this host, for the manifest, every download and
        /// every response's request URI.
        /// </summary>
        private const string TrustedUpdateHost = "updates.cloud-desktop.example";
        /// <summary>
        /// CheckLock serializes CheckForUpdateAsync and UpdateLock serializes installs. With
        /// autoApply, UpdateLock is taken while CheckLock is held, so the order is CheckLock then
        /// UpdateLock.
        /// </summary>
        private static readonly SemaphoreSlim CheckLock = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim UpdateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A single shared client for all requests. Per-request timeouts come from cancellation
        /// tokens, not from the client.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();
        /// <summary>
        /// Guards _updateTimer and _timerGeneration, and is held when _isKioskEdition is written.
        /// </summary>
        private static readonly object TimerLock = new object();
        /// <summary>
        /// Random is not thread-safe, so AddJitter locks on this instance.
        /// </summary>
        private static readonly Random RetryJitter = new Random();
        private static System.Threading.Timer _updateTimer;
        private static bool _isKioskEdition;
        /// <summary>
        /// Bumped by every StartHourlyCheck and Stop. Each callback carries the generation it was
        /// armed with, and ScheduleCheck ignores a stale one. Example: a start sets 1 and Stop sets
        /// 2, so a callback already running with 1 finishes its check but arms no new timer.
        /// </summary>
        private static int _timerGeneration;
        
        /// <summary>
        /// Raised on the thread doing the check while CheckLock is held. An exception thrown by a
        /// subscriber is caught and discarded.
        /// </summary>
        public static event Action<UpdateCheckResult> UpdateFound;
        /// <summary>
        /// These Latest* values are set when a newer version is found and cleared when the remote
        /// version is not newer. On error paths they keep their previous values.
        /// </summary>
        public static string LatestAvailableVersion { get; private set; }
        public static string LatestDownloadUrl { get; private set; }
        public static string LatestSha256 { get; private set; }
        /// <summary>
        /// The setup and MSI URLs are stored as the manifest gives them and their hashes only
        /// normalized. They are validated only when an install actually uses them.
        /// </summary>
        public static string LatestSetupUrl { get; private set; }
        public static string LatestSetupSha256 { get; private set; }
        public static string LatestMsiUrl { get; private set; }
        public static string LatestMsiSha256 { get; private set; }

        private static HttpClient CreateHttpClient()
        {
            // Adds TLS 1.2 to the process-wide protocol set. Any failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }

            // With redirects off, a 3xx reply is not followed, and EnsureSuccessStatusCode then
            // throws because it is not a 2xx status.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            // An infinite client timeout lets each request's own token govern both the header wait
            // and the body reads: 20 seconds for the manifest and 5 minutes per download attempt.
            var client = new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TELRIRELCloudDesktop-Updater/" + version.ToString(3));
            // no-cache and no-store are sent on every request as default headers.
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            return client;
        }

        /// <summary>
        /// May be called again to restart. The new generation and the disposed timer make any
        /// earlier cycle stop rescheduling, and the first check of the new cycle runs about three
        /// seconds later.
        /// </summary>
        public static void StartHourlyCheck(bool isKioskEdition)
        {
            int generation;
            lock (TimerLock)
            {
                _isKioskEdition = isKioskEdition;
                generation = ++_timerGeneration;
                DisposeTimerLocked();
            }
            // Runs outside TimerLock because it does file I/O. Its failures are swallowed inside.
            CleanupStaleUpdateFiles();
            ScheduleCheck(generation, TimeSpan.FromSeconds(3));
        }

        public static void Stop()
        {
            lock (TimerLock)
            {
                // Bumping the generation turns the reschedule of any callback already in flight
                // into a no-op.
                _timerGeneration++;
                DisposeTimerLocked();
            }
        }

        /// <summary>
        /// Caller must hold TimerLock.
        /// </summary>
        private static void DisposeTimerLocked()
        {
            if (_updateTimer == null) return;
            _updateTimer.Dispose();
            _updateTimer = null;
        }

        /// <summary>
        /// The timer is one-shot with an infinite period, so the next check is armed only after the
        /// current one finishes and checks never overlap. The callback discards the returned Task,
        /// so RunScheduledCheckAsync handles its own exceptions.
        /// </summary>
        private static void ScheduleCheck(int generation, TimeSpan delay)
        {
            lock (TimerLock)
            {
                // A stale generation means Stop or a restart happened, so no timer is armed.
                if (generation != _timerGeneration) return;
                DisposeTimerLocked();
                _updateTimer = new System.Threading.Timer(
                    state => RunScheduledCheckAsync((int)state),
                    generation,
                    delay,
                    Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// The next delay is picked up front and then overridden by the session or error cases. The
        /// finally block re-arms even after the early return.
        /// </summary>
        private static async Task RunScheduledCheckAsync(int generation)
        {
            // Kiosk cycles take 5:00 to 5:30. Others take 60 to 65 minutes, for example a jitter
            // draw of 0.4 gives 62 minutes.
            var interval = _isKioskEdition
                ? AddJitter(TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30))
                : AddJitter(CheckInterval, TimeSpan.FromMinutes(5));
            try
            {
                // While a desktop session is active, the check is skipped entirely and the
                // interval becomes 20 seconds.
                if (RdpSessionManager.IsSessionActive)
                {
                    interval = SessionRetryInterval;
                    return;
                }

                // For kiosks autoApply is true, so a found update is installed within this call,
                // and a successful install ends the process.
                var result = await CheckForUpdateAsync(_isKioskEdition, autoApply: _isKioskEdition);
                // Only a non-blank ErrorMessage shortens the wait. "No update" and a skipped check
                // keep the normal interval.
                if (result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage))
                    interval = ErrorRetryInterval;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Scheduled update check failed", ex);
                interval = ErrorRetryInterval;
            }
            finally
            {
                ScheduleCheck(generation, interval);
            }
        }

        /// <summary>
        /// NextDouble is in [0, 1), so the result is in [interval, interval + maximumJitter).
        /// Example: 60 minutes with 5 minutes of jitter and a draw of 0.5 gives 62.5 minutes.
        /// </summary>
        private static TimeSpan AddJitter(TimeSpan interval, TimeSpan maximumJitter)
        {
            lock (RetryJitter)
            {
                var jitterMilliseconds = RetryJitter.NextDouble() * maximumJitter.TotalMilliseconds;
                return interval + TimeSpan.FromMilliseconds(jitterMilliseconds);
            }
        }

        /// <summary>
        /// Checks the remote manifest for a newer version.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(bool isKioskEdition, bool autoApply = false)
        {
            // Starts with no update and no error. Callers read a null ErrorMessage as "checked (or
            // skipped), nothing to report".
            var result = new UpdateCheckResult();
            await CheckLock.WaitAsync();
            try
            {
                // An active session returns the empty result without an error, so the scheduler
                // keeps its normal interval.
                if (RdpSessionManager.IsSessionActive)
                    return result;

                // Use a per-check ticks query alongside explicit no-cache headers so caches, proxies and reverse proxies all revalidate the manifest.
                string versionUrl = ManifestUrl + "?t=" + DateTime.UtcNow.Ticks;
                // Throws for an untrusted URL, an oversized body, a non-2xx status or a timeout.
                // The catch clauses below turn these into ErrorMessage.
                string json = await DownloadManifestAsync(versionUrl);
                var manifest = UpdateManifest.FromJson(json);
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    result.ErrorMessage = "The update server returned an invalid manifest.";
                    return result;
                }

                Version remote, local;
                // Version.TryParse needs two to four numeric parts, so "2.5.1" parses but "v2.5.1"
                // does not. Surrounding whitespace is trimmed first.
                if (!Version.TryParse(manifest.Version.Trim(), out remote))
                {
                    result.ErrorMessage = "The update server returned an invalid version: " + manifest.Version; 
                    return result; 
                }
                local = Assembly.GetEntryAssembly().GetName().Version;
                // Clearing the cached values keeps the public PerformUpdateAsync overload from
                // installing an entry that is no longer newer.
                if (remote <= local) { ClearLatestUpdate(); return result; }

                // The edition picks which URL and hash pair is used. Only that pair is validated
                // here, and the setup and MSI fields are checked later, during an install.
                string downloadUrl = isKioskEdition ? manifest.KioskUrl : manifest.RemoteUrl;
                string downloadSha256 = isKioskEdition ? manifest.KioskSha256 : manifest.RemoteSha256;
                Uri trustedDownloadUri;
                if (!TryGetTrustedUpdateUri(downloadUrl, out trustedDownloadUri))
                {
                    result.ErrorMessage = "The update manifest does not contain a secure download URL for this edition.";
                    return result;
                }
                if (!IsValidSha256(downloadSha256))
                {
                    result.ErrorMessage = "The update manifest does not contain a valid integrity hash for this edition.";
                    return result;
                }

                result.HasUpdate = true;
                result.RemoteVersion = remote.ToString(3);
                result.DownloadUrl = trustedDownloadUri.AbsoluteUri;
                result.Sha256 = NormalizeHash(downloadSha256);
                result.ReleaseNotes = manifest.ReleaseNotes;
                // These values mirror the result so the public PerformUpdateAsync(string) overload
                // can install later without a new check.
                LatestAvailableVersion = result.RemoteVersion;
                LatestDownloadUrl = result.DownloadUrl;
                LatestSha256 = result.Sha256;
                LatestSetupUrl = manifest.SetupUrl;
                LatestSetupSha256 = NormalizeHash(manifest.SetupSha256);
                LatestMsiUrl = manifest.MsiUrl;
                LatestMsiSha256 = NormalizeHash(manifest.MsiSha256);
                
                // Copying the delegate first means an unsubscribe between the null test and the
                // call cannot cause a null invocation.
                var handler = UpdateFound;
                if (handler != null)
                {
                    try { handler(result); }
                    catch (Exception) { }
                }

                // Passes the raw setup and MSI values, which the install methods normalize and
                // validate. A successful install calls Environment.Exit inside this await, and an
                // install failure lands in the catch below as ErrorMessage.
                if (autoApply)
                    await PerformUpdateAsync(
                        result.DownloadUrl,
                        result.Sha256,
                        remote,
                        manifest.SetupUrl,
                        manifest.SetupSha256,
                        manifest.MsiUrl,
                        manifest.MsiSha256);
            }
            catch (TaskCanceledException) { result.ErrorMessage = "The update server did not respond in time."; }
            catch (Exception ex) { result.ErrorMessage = ex.Message; }
            finally
            {
                CheckLock.Release();
            }
            return result;
        }

        /// <summary>
        /// Reads headers first so the declared length can be rejected before any body is read. The
        /// body is then streamed with its own byte cap.
        /// </summary>
        private static async Task<string> DownloadManifestAsync(string url)
        {
            Uri uri;
            if (!TryGetTrustedUpdateUri(url, out uri)) throw new InvalidDataException("The update manifest URL is not trusted.");
            // One 20-second token covers the request and every body read.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            using (var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                response.EnsureSuccessStatusCode();
                // Rechecks the host of the request the response belongs to, so a response tied to
                // another location is refused.
                EnsureTrustedResponse(response);
                var declaredLength = response.Content.Headers.ContentLength;
                // Content-Length may be absent, for example with chunked transfer, so the loop
                // below enforces the cap on its own.
                if (declaredLength.HasValue && declaredLength.Value > MaximumManifestBytes)
                    throw new InvalidDataException("The update manifest is unexpectedly large.");

                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (timeout.Token.Register(source.Dispose))
                using (MemoryStream result = new MemoryStream())
                {
                    var buffer = new byte[16 * 1024];
                    int bytesRead;
                    int totalBytes = 0;
                    while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                    {
                        totalBytes += bytesRead;
                        // Example: with a 262144-byte cap, the read that pushes the total past it
                        // throws before its bytes are written.
                        if (totalBytes > MaximumManifestBytes)
                            throw new InvalidDataException("The update manifest is unexpectedly large.");
                        result.Write(buffer, 0, bytesRead);
                    }
                    return Encoding.UTF8.GetString(result.ToArray());
                }
            }
        }

        /// <summary>
        /// Deletes temp files with the update prefixes whose last write is more than two days old,
        /// so files from a current attempt stay. A file that cannot be deleted is skipped, and a
        /// failure listing the folder ends the sweep silently.
        /// </summary>
        private static void CleanupStaleUpdateFiles()
        {
            try
            {
                var temporaryPath = Path.GetTempPath();
                var cutoff = DateTime.UtcNow.AddDays(-2);
                // These match the names built for the staged binary, the setup and MSI packages,
                // and the replacement script.
                var patterns = new[] { "TELRIREL_Update_*", "TELRIREL_Setup_*", "TELRIREL_Apply_*" };
                foreach (var pattern in patterns)
                foreach (var path in Directory.GetFiles(temporaryPath, pattern))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(path) < cutoff) File.Delete(path);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the values cached by the last successful check. If none are cached, expectedVersion
        /// stays null and the null LatestSha256 makes the install throw before any download.
        /// </summary>
        public static Task PerformUpdateAsync(string downloadUrl)
        {
            Version expectedVersion;
            Version.TryParse(LatestAvailableVersion, out expectedVersion);
            return PerformUpdateAsync(downloadUrl, LatestSha256, expectedVersion, LatestSetupUrl, LatestSetupSha256, LatestMsiUrl, LatestMsiSha256);
        }

        private static async Task PerformUpdateAsync(string downloadUrl, string expectedSha256, Version expectedVersion, string setupUrl, string setupSha256, string msiUrl, string msiSha256)
        {
            // Serializes installs. The wait is not time-limited.
            await UpdateLock.WaitAsync();
            IDisposable sessionUpdateHold = null;
            try
            {
                // The activity hold is taken before the session check so a session
                // cannot start between the check and the swap. It is disposed in finally.
                sessionUpdateHold = DesktopActivity.BeginUpdate();
                if (RdpSessionManager.IsSessionActive)
                    throw new InvalidOperationException("Finish the current desktop session before installing an update.");
                // The hash is checked before any path is built or any file is downloaded.
                if (!IsValidSha256(expectedSha256))
                    throw new InvalidDataException("A verified update hash is required.");

                var currentExePath = Assembly.GetEntryAssembly().Location;
                // One id is shared by every temp file of this attempt: the staged binary, the
                // installer and the script.
                var updateId = Guid.NewGuid().ToString("N");
                string newExePath = Path.Combine(Path.GetTempPath(), "TELRIREL_Update_" + updateId + ".exe");
                
                // A normal mapped account needs Modify rights on its TELRIREL launcher folder.
                // Machine-wide Program Files installations instead use their administrator setup package with one UAC prompt.
                if (!CanWriteInstallDirectory(currentExePath))
                {
                    // A kiosk never falls back to an installer, so the install fails with a
                    // permission message instead.
                    if (_isKioskEdition)
                        throw new UnauthorizedAccessException("The kiosk account needs Modify permission on its TELRIREL launcher folder for automatic updates. The desktop installer will not be launched for a kiosk.");

                    // Installs under Program Files get the elevated MSI, and all other unwritable
                    // folders get the setup EXE.
                    if (IsMachineWideInstallation(currentExePath))
                        await LaunchMsiUpdateAsync(msiUrl, msiSha256, expectedVersion, updateId);
                    else
                        await LaunchSetupUpdateAsync(setupUrl, setupSha256, expectedVersion, updateId);
                    // Exits right after the installer starts, without waiting for it. Finally
                    // blocks of this thread do not run on Environment.Exit, so the process ends
                    // still holding the hold and the lock.
                    Environment.Exit(0);
                }

                try
                {
                    // Capped at 64 MiB. The download is retried up to three times and must match
                    // expectedSha256 exactly.
                    await DownloadVerifiedFileAsync(downloadUrl, newExePath, expectedSha256, MaximumApplicationBytes);
                    var fileInfo = new FileInfo(newExePath);
                    // A minimum of 50 KiB is required even after the hash has matched.
                    if (!fileInfo.Exists || fileInfo.Length < 50 * 1024)
                        throw new InvalidDataException("The downloaded update was incomplete.");
                    ValidateExecutableVersion(newExePath, expectedVersion, "application binary");

                    // The script receives the current process id, both paths and the expected
                    // hash, and the process exits as soon as the script has started.
                    LaunchReplacement(currentExePath, newExePath, updateId, expectedSha256);
                    Environment.Exit(0);
                }
                catch
                {
                    // Any failure removes the staged binary and rethrows the original exception.
                    try { if (File.Exists(newExePath)) File.Delete(newExePath); } catch { }
                    throw;
                }
            }
            finally
            {
                if (sessionUpdateHold != null)
                    sessionUpdateHold.Dispose();
                UpdateLock.Release();
            }
        }

        /// <summary>
        /// Probes write access by creating a randomly named zero-length file that is deleted on
        /// close. Only access, I/O and security exceptions count as "not writable"; any other
        /// exception propagates.
        /// </summary>
        private static bool CanWriteInstallDirectory(string currentExePath)
        {
            var installDirectory = Path.GetDirectoryName(currentExePath);
            var probePath = Path.Combine(installDirectory, ".telrirel-update-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (File.Create(probePath, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        private static bool IsMachineWideInstallation(string executablePath)
        {
            // Each root gets exactly one trailing separator, e.g. C:\Program Files becomes
            // C:\Program Files\. That keeps a sibling such as C:\Program Files Extra\ from
            // matching. The match ignores case.
            var fullExecutablePath = Path.GetFullPath(executablePath);
            foreach (var candidate in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                // A folder that does not resolve to a path is skipped.
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var root = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (fullExecutablePath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Needs a trusted setup URL and a valid hash. It downloads the package under the 192 MiB
        /// cap, requires at least 100 KiB and a file version at least the expected one, then starts
        /// it with /silent without waiting.
        /// </summary>
        private static async Task LaunchSetupUpdateAsync(string setupUrl, string setupSha256, Version expectedVersion, string updateId)
        {
            Uri setupUri;
            if (!TryGetTrustedUpdateUri(setupUrl, out setupUri))
                throw new UnauthorizedAccessException("This installation needs the latest setup package before it can update automatically.");
            var setupPath = Path.Combine(Path.GetTempPath(), "TELRIREL_Setup_" + updateId + ".exe");
            if (!IsValidSha256(setupSha256)) throw new InvalidDataException("A verified setup hash is required for this installation.");

            await DownloadVerifiedFileAsync(setupUri.AbsoluteUri, setupPath, setupSha256, MaximumInstallerBytes);
            var fileInfo = new FileInfo(setupPath);
            if (fileInfo.Length < 100 * 1024) throw new InvalidDataException("The downloaded setup package was incomplete.");
            ValidateExecutableVersion(setupPath, expectedVersion, "setup package");
            Process.Start(new ProcessStartInfo { FileName = setupPath, Arguments = "/silent", UseShellExecute = true });
        }

        /// <summary>
        /// Needs a trusted URL and a valid hash. Unlike the setup EXE, the MSI is checked only for
        /// hash and minimum size, not file version.
        /// </summary>
        private static async Task LaunchMsiUpdateAsync(string msiUrl, string msiSha256, Version expectedVersion, string updateId)
        {
            Uri msiUri;
            if (!TryGetTrustedUpdateUri(msiUrl, out msiUri) || !IsValidSha256(msiSha256))
                throw new UnauthorizedAccessException("This machine-wide installation needs a verified MSI package before it can update automatically.");

            var msiPath = Path.Combine(Path.GetTempPath(), "TELRIREL_Setup_" + updateId + ".msi");
            await DownloadVerifiedFileAsync(msiUri.AbsoluteUri, msiPath, msiSha256, MaximumInstallerBytes);
            var fileInfo = new FileInfo(msiPath);
            if (fileInfo.Length < 100 * 1024) throw new InvalidDataException("The downloaded MSI package was incomplete.");
            // Runs msiexec with /i to install, /qn for no UI and /norestart. The runas verb asks
            // for elevation, which needs UseShellExecute. Quotes are stripped from the path so the
            // quoted argument stays intact.
            Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i \"" + msiPath.Replace("\"", "") + "\" /qn /norestart",
                UseShellExecute = true,
                Verb = "runas"
            });
        }

        private static void ValidateExecutableVersion(string path, Version expectedVersion, string description)
        {
            Version actualVersion;
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out actualVersion) || (expectedVersion != null && actualVersion < expectedVersion))
                throw new InvalidDataException("The update server returned an older or invalid " + description + ".");
        }

        private static void LaunchReplacement(string currentExePath, string stagedPath, string updateId, string expectedSha256)
        {
            // The script is written to temp under the shared update id so the stale-file sweep can
            // later remove it.
            string scriptPath = Path.Combine(Path.GetTempPath(), "TELRIREL_Apply_" + updateId + ".ps1");
            // Use a PowerShell replacement script for update installation.
            using (var scriptStream = typeof(AutoUpdater).Assembly.GetManifestResourceStream("TELRIREL.UpdateReplacement.ps1"))
            using (var scriptReader = new StreamReader(scriptStream))
                File.WriteAllText(scriptPath, scriptReader.ReadToEnd());
            // Paths go to the script as Base64 of their UTF-8 bytes, so spaces, quotes or
            // non-ASCII characters in a path need no command-line escaping.
            Func<string, string> encode = value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            // The expected hash holds only hex digits here, because PerformUpdateAsync checked it,
            // so it is appended unquoted. The script runs hidden and is not waited on.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\" -ParentId " + Process.GetCurrentProcess().Id + " -TargetBase64 " + encode(currentExePath) + " -StageBase64 " + encode(stagedPath) + " -ExpectedHash " + expectedSha256,
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        /// <summary>
        /// Removes dashes, trims and lowercases, e.g. "AB-CD " becomes "abcd". Null or blank input
        /// gives null.
        /// </summary>
        private static string NormalizeHash(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Replace("-", "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Valid means exactly 64 hex digits after normalizing, e.g. a dashed uppercase 64-digit
        /// hash passes and a 63-digit one fails.
        /// </summary>
        private static bool IsValidSha256(string value)
        {
            var hash = NormalizeHash(value);
            if (string.IsNullOrEmpty(hash) || hash.Length != 64) return false;
            foreach (var character in hash)
                if (!Uri.IsHexDigit(character)) return false;
            return true;
        }

        /// <summary>
        /// Makes up to three attempts. Each attempt deletes the destination, streams the body into
        /// a new file while hashing it, and deletes the file on any error or hash mismatch. After
        /// the third failure an IOException wraps the last error.
        /// </summary>
        private static async Task DownloadVerifiedFileAsync(string url, string destinationPath, string expectedSha256, long maximumBytes)
        {
            Uri uri;
            if (!TryGetTrustedUpdateUri(url, out uri)) throw new InvalidDataException("The update download URL is not trusted.");
            if (!IsValidSha256(expectedSha256)) throw new InvalidDataException("A verified update hash is required.");

            Exception lastError = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    if (File.Exists(destinationPath)) File.Delete(destinationPath);
                    var cacheBustedUri = new UriBuilder(uri);
                    // UriBuilder.Query returns a leading '?' and adds one when set, so it is
                    // trimmed first. Example: ?a=1 becomes a=1&t=<ticks>, and an empty query
                    // becomes t=<ticks>.
                    cacheBustedUri.Query = string.IsNullOrEmpty(cacheBustedUri.Query)
                        ? "t=" + DateTime.UtcNow.Ticks
                        : cacheBustedUri.Query.TrimStart('?') + "&t=" + DateTime.UtcNow.Ticks;
                    // A fresh five-minute token per attempt covers headers and every body read.
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                    using (var response = await HttpClient.GetAsync(cacheBustedUri.Uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        EnsureTrustedResponse(response);
                        var declaredLength = response.Content.Headers.ContentLength;
                        if (declaredLength.HasValue && declaredLength.Value > maximumBytes)
                            throw new InvalidDataException("The update package is unexpectedly large.");

                        using (Stream source = await response.Content.ReadAsStreamAsync())
                        using (timeout.Token.Register(source.Dispose))
                        using (FileStream destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        using (SHA256 hasher = SHA256.Create())
                        {
                            var buffer = new byte[81920];
                            long totalBytes = 0;
                            int bytesRead;
                            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                            {
                                totalBytes += bytesRead;
                                if (totalBytes > maximumBytes) throw new InvalidDataException("The update package is unexpectedly large.");
                                await destination.WriteAsync(buffer, 0, bytesRead, timeout.Token);
                                // With a null output buffer the call only feeds the hash.
                                hasher.TransformBlock(buffer, 0, bytesRead, null, 0);
                            }
                            // Finalizing with an empty block is required before hasher.Hash can be
                            // read.
                            hasher.TransformFinalBlock(new byte[0], 0, 0);
                            await destination.FlushAsync();
                            // Produces 64 lowercase hex digits, compared ordinally with the
                            // normalized expected hash.
                            var actualSha256 = BitConverter.ToString(hasher.Hash).Replace("-", "").ToLowerInvariant();
                            if (!string.Equals(actualSha256, NormalizeHash(expectedSha256), StringComparison.Ordinal))
                                throw new InvalidDataException("The downloaded update failed its integrity check.");
                        }
                    }
                    // On success the verified file is left at destinationPath for the caller.
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
                }
                // Waits one second after the first failure and two seconds after the second. There
                // is no wait after the third.
                if (attempt < 3) await Task.Delay(attempt * 1000);
            }
            throw new IOException("The update could not be downloaded after three attempts.", lastError);
        }

        /// <summary>
        /// Accepts only an absolute https URI whose host equals TrustedUpdateHost exactly, on port
        /// 443, with no user info. Example: a subdomain of that host, an http URL or port 8443 are
        /// all rejected.
        /// </summary>
        private static bool TryGetTrustedUpdateUri(string value, out Uri uri)
        {
            uri = null;
            Uri candidate;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out candidate)) return false;
            if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(candidate.Host, TrustedUpdateHost, StringComparison.OrdinalIgnoreCase)) return false;
            if (!candidate.IsDefaultPort && candidate.Port != 443) return false;
            if (!string.IsNullOrEmpty(candidate.UserInfo)) return false;
            uri = candidate;
            return true;
        }

        /// <summary>
        /// Throws if the response has no request URI or that URI fails TryGetTrustedUpdateUri.
        /// </summary>
        private static void EnsureTrustedResponse(HttpResponseMessage response)
        {
            var requestUri = response.RequestMessage == null ? null : response.RequestMessage.RequestUri;
            Uri trustedUri;
            if (requestUri == null || !TryGetTrustedUpdateUri(requestUri.AbsoluteUri, out trustedUri)) throw new InvalidDataException("The update server redirected to an untrusted location.");
        }

        /// <summary>
        /// Clears all seven cached values, so a later PerformUpdateAsync(string) finds no hash and
        /// refuses to install.
        /// </summary>
        private static void ClearLatestUpdate()
        {
            LatestAvailableVersion = null; LatestDownloadUrl = null; LatestSha256 = null;
            LatestSetupUrl = null; LatestSetupSha256 = null; LatestMsiUrl = null; LatestMsiSha256 = null;
        }

        /// <summary>
        /// Doubles percent signs and removes double quotes, e.g. 50%"x becomes 50%%x.
        /// </summary>
        private static string EscapeBatchPath(string value)
        {
            return value.Replace("%", "%%").Replace("\"", "");
        }
    }
}
