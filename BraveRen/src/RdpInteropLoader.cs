/*
 * Supplies the Remote Desktop interop assembly from an embedded resource instead of a file.
 * Initialize hooks AssemblyResolve. When the runtime asks for Interop.MSTSCLib, the resource is
 * copied into memory and loaded once through Lazy. Every other name is left to normal resolution.
 */
using System;
using System.IO;
using System.Reflection;

namespace BraveRen
{
    public static class RdpInteropLoader
    {
        private static readonly Lazy<Assembly> Interop = new Lazy<Assembly>(() =>
        {
            using (Stream manifest = typeof(RdpInteropLoader).Assembly.GetManifestResourceStream("TELRIREL.RdpInterop.dll"))
            using (MemoryStream data = new MemoryStream())
            {
                if (manifest == null) throw new InvalidOperationException("The built-in Remote Desktop component is missing.");
                manifest.CopyTo(data);
                return Assembly.Load(data.ToArray());
            }
        });

        public static void Initialize()
        {
            // Removing the handler first keeps repeated Initialize calls from registering it
            // twice.
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            return new AssemblyName(args.Name).Name == "Interop.MSTSCLib" ? Interop.Value : null;
        }
    }
}
