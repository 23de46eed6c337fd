using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraveRen
{
    /// <summary>
    /// The launcher's window: server status, sign-in, the update offer and, in the kiosk edition,
    /// the local power buttons.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly Label statusLabel = new Label { Name = "statusLabel", AutoSize = true, Text = "Checking server..." };
        private readonly TextBox userBox = new TextBox { Name = "userBox", Width = 260 };
        private readonly TextBox passwordBox = new TextBox { Name = "passwordBox", Width = 260, UseSystemPasswordChar = true };
        private readonly Button connectButton = new Button { Name = "connectButton", Text = "Connect", AutoSize = true };
        private readonly Label updateLabel = new Label { Name = "updateLabel", AutoSize = true };
        private readonly Button installButton = new Button { Name = "installButton", Text = "Install", AutoSize = true, Visible = false };
        private readonly Label messageLabel = new Label { Name = "messageLabel", AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Color.DarkRed };

        public MainForm(bool kiosk)
        {
            Text = "TELRIREL Cloud Desktop";
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AcceptButton = connectButton;

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16), WrapContents = false };
            layout.Controls.Add(statusLabel);
            layout.Controls.Add(new Label { Text = "User name", AutoSize = true });
            layout.Controls.Add(userBox);
            layout.Controls.Add(new Label { Text = "Password", AutoSize = true });
            layout.Controls.Add(passwordBox);
            layout.Controls.Add(connectButton);
            layout.Controls.Add(messageLabel);
            layout.Controls.Add(updateLabel);
            layout.Controls.Add(installButton);
            if (kiosk)
            {
                var power = new FlowLayoutPanel { AutoSize = true };
                power.Controls.Add(PowerButton("shutdownButton", "Shut down", PowerHelper.Shutdown));
                power.Controls.Add(PowerButton("restartButton", "Restart", PowerHelper.Restart));
                power.Controls.Add(PowerButton("logoffButton", "Log off", PowerHelper.LogoffLocalUser));
                layout.Controls.Add(power);
            }
            Controls.Add(layout);

            connectButton.Click += OnConnectClick;
            installButton.Click += OnInstallClick;
            AutoUpdater.UpdateFound += OnUpdateFound;
        }

        private static Button PowerButton(string name, string text, Action action)
        {
            var button = new Button { Name = name, Text = text, AutoSize = true };
            button.Click += (sender, e) => action();
            return button;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ServerStatusResult status = await NetworkHelper.CheckServerStatusAsync(ConfigManager.Current.ServerHost);
            if (!IsDisposed) statusLabel.Text = status.Message;
        }

        private async void OnConnectClick(object sender, EventArgs e)
        {
            messageLabel.Text = string.Empty;
            connectButton.Enabled = false;
            try
            {
                await RdpSessionManager.LaunchSessionAsync(ConfigManager.Current, userBox.Text, passwordBox.Text, Hide, Show);
            }
            catch (Exception exception)
            {
                messageLabel.Text = exception.Message;
            }
            finally
            {
                connectButton.Enabled = true;
            }
        }

        private void OnUpdateFound(UpdateCheckResult result)
        {
            // Raised on a timer thread; the offer is shown on the UI thread.
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                updateLabel.Text = "Version " + result.RemoteVersion + " is available.";
                installButton.Visible = true;
            }));
        }

        private async void OnInstallClick(object sender, EventArgs e)
        {
            messageLabel.Text = string.Empty;
            installButton.Enabled = false;
            try
            {
                await AutoUpdater.PerformUpdateAsync(AutoUpdater.LatestDownloadUrl);
            }
            catch (Exception exception)
            {
                messageLabel.Text = exception.Message;
            }
            finally
            {
                installButton.Enabled = true;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The event is static: a closed window must not be called again.
            AutoUpdater.UpdateFound -= OnUpdateFound;
            base.OnFormClosed(e);
        }
    }
}
