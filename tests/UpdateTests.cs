using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BraveRen.Tests
{
    /// <summary>
    /// Runs against stubs/update-server (started by .ci/run) and the pwsh behind stubs/powershell.
    /// </summary>
    public class UpdateTests
    {
        private const string Server = "https://updates.cloud-desktop.example/";
        private const string Hash = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";

        private static void Publish(string json)
        {
            string folder = Path.Combine(Repo.Root, "stubs", "update-server", "www");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "version.json"), json);
        }

        private static string Manifest(Version version, string remoteUrl, string remoteSha256)
        {
            return "{\"version\": \"" + version + "\", \"remote_url\": \"" + remoteUrl + "\", \"remote_sha256\": \"" + remoteSha256 +
                "\", \"kiosk_url\": \"" + Server + "kiosk.exe\", \"setup_url\": \"" + Server + "setup.exe\", \"releaseNotes\": \"Faster sign-in\"}";
        }

        [Fact]
        public async Task CheckOffersOnlyANewerVerifiedBuild()
        {
            // Under the test host the entry assembly is the host, so versions are set relative to it.
            Version local = Assembly.GetEntryAssembly().GetName().Version;
            var newer = new Version(local.Major + 1, 0, 0);
            Publish(Manifest(newer, Server + "BraveRen.exe", Hash));

            UpdateCheckResult result = await AutoUpdater.CheckForUpdateAsync(false);
            Assert.Null(result.ErrorMessage);
            Assert.True(result.HasUpdate);
            Assert.Equal(newer.ToString(3), result.RemoteVersion);
            Assert.Equal(Server + "BraveRen.exe", result.DownloadUrl);
            Assert.Equal(Hash.ToLowerInvariant(), result.Sha256);
            Assert.Equal("Faster sign-in", result.ReleaseNotes);
            Assert.Equal(newer.ToString(3), AutoUpdater.LatestAvailableVersion);
            Assert.Equal(result.DownloadUrl, AutoUpdater.LatestDownloadUrl);
            Assert.Equal(result.Sha256, AutoUpdater.LatestSha256);
            Assert.Equal(Server + "setup.exe", AutoUpdater.LatestSetupUrl);

            Publish(Manifest(local, Server + "BraveRen.exe", Hash));
            result = await AutoUpdater.CheckForUpdateAsync(false);
            Assert.False(result.HasUpdate);
            Assert.Null(result.ErrorMessage);
            Assert.Null(AutoUpdater.LatestDownloadUrl);
            Assert.Null(AutoUpdater.LatestSha256);

            // With the stored hash cleared, an install is refused before anything is downloaded.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => AutoUpdater.PerformUpdateAsync(Server + "BraveRen.exe"));
            Assert.Equal("A verified update hash is required.", error.Message);
        }

        [Fact]
        public async Task CheckRefusesAManifestWithoutTrustedUrlOrHash()
        {
            var newer = new Version(Assembly.GetEntryAssembly().GetName().Version.Major + 1, 0, 0);
            Publish(Manifest(newer, "http://updates.cloud-desktop.example/BraveRen.exe", Hash));
            Assert.Equal("The update manifest does not contain a secure download URL for this edition.", (await AutoUpdater.CheckForUpdateAsync(false)).ErrorMessage);
            Publish(Manifest(newer, "https://elsewhere.example/BraveRen.exe", Hash));
            Assert.Equal("The update manifest does not contain a secure download URL for this edition.", (await AutoUpdater.CheckForUpdateAsync(false)).ErrorMessage);
            Publish(Manifest(newer, Server + "BraveRen.exe", "not-a-hash"));
            Assert.Equal("The update manifest does not contain a valid integrity hash for this edition.", (await AutoUpdater.CheckForUpdateAsync(false)).ErrorMessage);
            // The kiosk edition reads its own entries, which carry no hash here.
            Publish(Manifest(newer, Server + "BraveRen.exe", Hash));
            Assert.Equal("The update manifest does not contain a valid integrity hash for this edition.", (await AutoUpdater.CheckForUpdateAsync(true)).ErrorMessage);
        }

        [Fact]
        public void ReplacementScriptSwapsOnlyAVerifiedBuild()
        {
            string folder = Path.Combine(Path.GetTempPath(), "telrirel update " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "apply.ps1");
            using (var resource = typeof(AutoUpdater).Assembly.GetManifestResourceStream("TELRIREL.UpdateReplacement.ps1"))
            using (var file = File.Create(script)) resource.CopyTo(file);
            string target = Path.Combine(folder, "Brave Ren.exe"), stage = Path.Combine(folder, "staged.exe");
            File.WriteAllText(target, "old build");

            File.WriteAllText(stage, "tampered build");
            Assert.NotEqual(0, RunScript(script, target, stage, Sha256("new build")));
            Assert.Equal("old build", File.ReadAllText(target));

            File.WriteAllText(stage, "new build");
            Assert.Equal(0, RunScript(script, target, stage, Sha256("new build")));
            Assert.Equal("new build", File.ReadAllText(target));
            Assert.False(File.Exists(stage));
            Directory.Delete(folder, true);
        }

        private static int RunScript(string script, string target, string stage, string hash)
        {
            // The parent has already exited, as the launcher has when the script gets to work.
            Process parent = Process.Start("true");
            parent.WaitForExit();
            Func<string, string> encode = value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            var start = new ProcessStartInfo(Path.Combine(Repo.Root, "stubs", "powershell"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -ParentId " + parent.Id +
                " -TargetBase64 " + encode(target) + " -StageBase64 " + encode(stage) + " -ExpectedHash " + hash) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Sha256(string text)
        {
            using (SHA256 hasher = SHA256.Create())
                return BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}
