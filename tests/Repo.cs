using System.IO;
using Xunit;

// The launcher keeps process-wide state (DesktopActivity, AutoUpdater), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraveRen.Tests
{
    internal static class Repo
    {
        /// <summary>The checkout's root, found from the test output folder upwards.</summary>
        public static string Root
        {
            get
            {
                var folder = new FileInfo(typeof(Repo).Assembly.Location).Directory;
                while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
                return folder.FullName;
            }
        }
    }
}
