/*
 * Hosts the system Remote Desktop ActiveX control in a form and turns one connection into a task.
 * RunAsync shows the form and connects, while OnDisconnected and OnFatalError end in Finish.
 * Finish closes the form and completes the task, and the finished flag lets only the first outcome
 * count. Fullscreen takes two steps: the borderless container is first sized to fullScreenBounds,
 * and after connecting the control itself switches to fullscreen.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MSTSCLib;

namespace BraveRen
{
    public sealed partial class EmbeddedRdpSession : Form
    {
        private readonly RdpHost host = new RdpHost();
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting RunAsync from running inline inside
        /// TrySetResult, which is called from the close callback.
        /// </summary>
        private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private IMsRdpClient9 client;
        private IMsTscAxEvents_Event events;
        private bool connected, finished, startFullScreen;
        private Rectangle fullScreenBounds, windowedBounds;
        private bool containerFullScreen;
        private Action started;

        public EmbeddedRdpSession()
        {
            Text = "TELRIREL Cloud Desktop";
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(EmbeddedRdpSession).Assembly.Location);
            host.Dock = DockStyle.Fill;
            Controls.Add(host);
        }

        /// <summary>
        /// Stores onStarted for OnConnected. Entering container fullscreen before Show means the
        /// form first appears already at fullScreenBounds.
        /// </summary>
        public Task RunAsync(Action onStarted)
        {
            started = onStarted;
            if (startFullScreen) EnterContainerFullScreen();
            Show();
            client.Connect();
            return completion.Task;
        }

        private void OnConnected()
        {
            connected = true;
            if (startFullScreen)
            {
                // Deferred with BeginInvoke so the switch runs after this event returns. The guard
                // checks again because the session may have finished or dropped in the meantime.
                BeginInvoke(new Action(() =>
                {
                    if (finished || IsDisposed || client.Connected == 0) return;
                    try
                    {
                        // Enter fullscreen only after the native surface exists and
                        // use the client application's normal fullscreen automation.
                        EnterContainerFullScreen();
                        client.FullScreen = true;
                    }
                    catch (System.Runtime.InteropServices.COMException exception)
                    {
                        AppLogger.Error("Could not enter native RDP fullscreen", exception);
                        Finish(new InvalidOperationException("Remote Desktop could not enter fullscreen. Please reconnect with fullscreen disabled.", exception));
                    }
                }));
            }
            // The callback is cleared before it runs, so it fires at most once per RunAsync. Its
            // exceptions are logged rather than escaping the connection event.
            if (started != null) { var callback = started; started = null; try { callback(); } catch (Exception exception) { AppLogger.Error("Session-start UI callback failed", exception); } }
        }

        private void OnMinimize()
        {
            WindowState = FormWindowState.Minimized;
        }

        private void EnterContainerFullScreen()
        {
            if (containerFullScreen || finished) return;
            // RestoreBounds is the container's actual window size even while the
            // native RDP surface occupies its client area. Preserve only a normal
            // size/location; never cache a maximized workspace as the restore size.
            windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            containerFullScreen = true;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            // Capping MaximumSize at the fullscreen size keeps the borderless window from growing
            // past it.
            MaximumSize = fullScreenBounds.Size;
            Bounds = fullScreenBounds;
            PerformLayout();
        }

        private void LeaveContainerFullScreen()
        {
            if (!containerFullScreen || finished) return;
            containerFullScreen = false;
            WindowState = FormWindowState.Normal;
            MaximumSize = Size.Empty;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = windowedBounds;
            PerformLayout();
        }

        private void OnDisconnected(int reason)
        {
            Exception error = null;
            // Once connected, every disconnect reason ends the task normally; before that, only
            // reason 1 does.
            if (!connected && reason != 1)
            {
                // Report pre-login resets as ordinary connection failures
                // instead of native COM errors.
                error = new InvalidOperationException(
                    "Remote Desktop could not connect (code " + reason + "). Check your account and connection, then try again.");
            }
            Finish(error);
        }

        private void OnFatalError(int code)
        {
            Finish(new InvalidOperationException("Remote Desktop encountered an error (code " + code + ")."));
        }

        private void Finish(Exception error)
        {
            if (finished) return;
            finished = true;
            // Close and completion go through BeginInvoke, so they run after the current control
            // event has returned.
            BeginInvoke(new Action(() =>
            {
                Close();
                if (error == null) completion.TrySetResult(true);
                else completion.TrySetException(error);
            }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Skipped when Finish already ran. Otherwise a manual close disconnects a live
            // connection, ignores COM failures and ends the task as successful.
            if (!finished)
            {
                if (client != null && client.Connected != 0)
                {
                    try { client.Disconnect(); }
                    catch (System.Runtime.InteropServices.COMException) { }
                }
                finished = true;
                completion.TrySetResult(true);
            }
            base.OnFormClosing(e);
        }

        // AxHost is required to host the system RDP ActiveX control inside the launcher.
        private sealed class RdpHost : AxHost
        {
            /// <summary>
            /// The string is the class id that AxHost uses to create the control; Client returns
            /// the created control through GetOcx.
            /// </summary>
            public RdpHost() : base("8b918b82-7985-4c24-89df-c33ad2bbfbcd") { }
            public object Client => GetOcx();
        }
    }
}
