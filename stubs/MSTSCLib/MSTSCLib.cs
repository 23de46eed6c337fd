// Stand-in for Interop.MSTSCLib, the interop assembly that Windows generates for its Remote Desktop
// ActiveX control (mstscax.dll). It holds only the types and members that the launcher calls, so the
// launcher builds and loads here; the control itself exists only on Windows.
namespace MSTSCLib
{
    public interface IMsRdpClient9
    {
        string Server { get; set; }
        string UserName { get; set; }
        bool FullScreen { get; set; }
        short Connected { get; }
        IMsRdpClientAdvancedSettings8 AdvancedSettings9 { get; }
        IMsRdpClientSecuredSettings2 SecuredSettings3 { get; }
        void Connect();
        void Disconnect();
    }

    public interface IMsRdpClientAdvancedSettings8
    {
        string ClearTextPassword { set; }
        bool RedirectPrinters { get; set; }
        bool RedirectClipboard { get; set; }
        bool RedirectDrives { get; set; }
        int ContainerHandledFullScreen { get; set; }
    }

    public interface IMsRdpClientSecuredSettings2
    {
        int AudioRedirectionMode { get; set; }
    }

    public interface IMsRdpClientNonScriptable5
    {
        bool UseMultimon { get; set; }
    }

    public delegate void IMsTscAxEvents_OnConnectedEventHandler();
    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(int discReason);
    public delegate void IMsTscAxEvents_OnFatalErrorEventHandler(int errorCode);
    public delegate void IMsTscAxEvents_OnRequestContainerMinimizeEventHandler();
    public delegate void IMsTscAxEvents_OnRequestGoFullScreenEventHandler();
    public delegate void IMsTscAxEvents_OnRequestLeaveFullScreenEventHandler();

    public interface IMsTscAxEvents_Event
    {
        event IMsTscAxEvents_OnConnectedEventHandler OnConnected;
        event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;
        event IMsTscAxEvents_OnFatalErrorEventHandler OnFatalError;
        event IMsTscAxEvents_OnRequestContainerMinimizeEventHandler OnRequestContainerMinimize;
        event IMsTscAxEvents_OnRequestGoFullScreenEventHandler OnRequestGoFullScreen;
        event IMsTscAxEvents_OnRequestLeaveFullScreenEventHandler OnRequestLeaveFullScreen;
    }
}
