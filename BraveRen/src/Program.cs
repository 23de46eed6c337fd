using System;
using System.Windows.Forms;

namespace BraveRen
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered before any type that touches MSTSCLib is loaded.
            RdpInteropLoader.Initialize();
            bool kiosk = Array.Exists(args, argument => string.Equals(argument, "/kiosk", StringComparison.OrdinalIgnoreCase));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AutoUpdater.StartHourlyCheck(kiosk);
            try
            {
                Application.Run(new MainForm(kiosk));
            }
            finally
            {
                AutoUpdater.Stop();
            }
        }
    }
}
