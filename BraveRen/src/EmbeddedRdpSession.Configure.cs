using System.Windows.Forms;
using MSTSCLib;

namespace BraveRen
{
    public sealed partial class EmbeddedRdpSession
    {
        public void Configure(AppSettings settings, string host, string fullUsername, string password)
        {
            object control = this.host.Client;
            client = (IMsRdpClient9)control;
            events = (IMsTscAxEvents_Event)control;

            client.Server = host;
            client.UserName = fullUsername;
            client.AdvancedSettings9.ClearTextPassword = password;

            ((IMsRdpClientNonScriptable5)control).UseMultimon = settings.UseMultiMon;
            startFullScreen = settings.FullScreen;
            client.AdvancedSettings9.RedirectPrinters = settings.RedirectPrinters;
            client.AdvancedSettings9.RedirectClipboard = settings.RedirectClipboard;
            client.AdvancedSettings9.RedirectDrives = settings.RedirectDrives;
            client.SecuredSettings3.AudioRedirectionMode = settings.AudioMode;

            // The form itself covers the screen(s) on full-screen requests, so the control only
            // asks for it through the events below.
            client.AdvancedSettings9.ContainerHandledFullScreen = 1;
            fullScreenBounds = settings.UseMultiMon ? SystemInformation.VirtualScreen : Screen.FromControl(this).Bounds;

            events.OnConnected += OnConnected;
            events.OnDisconnected += OnDisconnected;
            events.OnFatalError += OnFatalError;
            events.OnRequestContainerMinimize += OnMinimize;
            events.OnRequestGoFullScreen += EnterContainerFullScreen;
            events.OnRequestLeaveFullScreen += LeaveContainerFullScreen;
        }
    }
}
