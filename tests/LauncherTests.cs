using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BraveRen.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void InteropIsServedFromTheEmbeddedResource()
        {
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location), "Interop.MSTSCLib.dll")));
            RdpInteropLoader.Initialize();
            Assembly interop = Assembly.Load("Interop.MSTSCLib");
            Assert.NotNull(interop.GetType("MSTSCLib.IMsRdpClient9"));
        }

        [Fact]
        public void FullUsernameRules()
        {
            Assert.Equal("TELRIREL\\alice", RdpSessionManager.FormatFullUsername("TELRIREL", " alice "));
            Assert.Equal("CORP\\alice", RdpSessionManager.FormatFullUsername("CORP\\", "alice"));
            Assert.Equal("OTHER\\bob", RdpSessionManager.FormatFullUsername("CORP", "OTHER\\bob"));
            Assert.Equal("bob@corp.example", RdpSessionManager.FormatFullUsername("CORP", "bob@corp.example"));
            Assert.Equal("alice", RdpSessionManager.FormatFullUsername(" ", "alice"));
            Assert.Equal(string.Empty, RdpSessionManager.FormatFullUsername("CORP", "  "));
            Assert.Throws<InvalidOperationException>(() => RdpSessionManager.FormatFullUsername("CORP", "al\nice"));
            Assert.Throws<InvalidOperationException>(() => RdpSessionManager.FormatFullUsername(new string('D', 65), "alice"));
        }

        [Fact]
        public async Task LaunchRefusesBadInputBeforeAnyWindowOpens()
        {
            var settings = new AppSettings();
            await AssertRefused("A password is required.", settings, "");
            await AssertRefused("The password is too long for Windows Remote Desktop.", settings, new string('p', 257));
            await AssertRefused("The password contains unsupported characters.", settings, "pass\0word");
            await AssertRefused("The configured remote desktop server name is invalid.", new AppSettings { ServerHost = "bad host!" }, "secret");
            using (DesktopActivity.BeginUpdate())
            {
                await AssertRefused("Finish the current session or update before starting another operation.", settings, "secret");
            }
            Assert.Empty(Application.OpenForms);
        }

        private static async Task AssertRefused(string message, AppSettings settings, string password)
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RdpSessionManager.LaunchSessionAsync(settings, "alice", password, null, null));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void ManifestReadsAliasesInAnyKeyCase()
        {
            UpdateManifest manifest = UpdateManifest.FromJson("{\"VERSION\": 2, \"kiosk\": \"k\", \"RemoteUrl\": \"r\", \"remote\": \"ignored\", \"setup_url\": null, \"setup\": \"ignored\", \"Notes\": \"n\"}");
            Assert.Equal("2", manifest.Version);
            Assert.Equal("k", manifest.KioskUrl);
            Assert.Equal("r", manifest.RemoteUrl);
            Assert.Null(manifest.SetupUrl);
            Assert.Equal("n", manifest.ReleaseNotes);
            // An empty body deserializes to null (Mono refuses the literal null, which .NET Framework also maps to null).
            Assert.Null(UpdateManifest.FromJson(""));
        }

        [Fact]
        public async Task ServerStatusOnLoopback()
        {
            var listener = new TcpListener(IPAddress.Loopback, 3389);
            listener.Start();
            try
            {
                ServerStatusResult status = await NetworkHelper.CheckServerStatusAsync(IPAddress.Loopback.ToString());
                Assert.True(status.IsOnline);
                Assert.Equal("Remote desktop online", status.Message);
            }
            finally
            {
                listener.Stop();
            }
            Assert.Equal("No server configured", (await NetworkHelper.CheckServerStatusAsync(" ")).Message);
        }

        [Fact]
        public void ConnectWithoutPasswordShowsTheMessage()
        {
            using (var form = new MainForm(false))
            {
                form.Show();
                Find<Button>(form, "connectButton").PerformClick();
                Assert.Equal("A password is required.", Find<Label>(form, "messageLabel").Text);
                Assert.Empty(form.Controls.Find("restartButton", true));
            }
        }

        [Fact]
        public void KioskRestartRunsShutdown()
        {
            const string log = "/tmp/telrirel-shutdown.log";
            File.Delete(log);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            using (var form = new MainForm(true))
            {
                form.Show();
                Find<Button>(form, "restartButton").PerformClick();
            }
            for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Equal("/r /t 0", File.ReadAllText(log).Trim());
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }
    }
}
