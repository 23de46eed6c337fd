/*
 * Copies the application icon resource into the install directory under a version-stamped name,
 * then points the Desktop and Start menu shortcuts, plus a taskbar-pinned one if it already
 * exists, at the executable with that icon. InstallIcon returns the icon's full path, which is the
 * iconPath CreateOrRefreshShortcuts expects, so the icon must be installed first. Shortcuts are
 * written through the WScript.Shell COM object, and the shell is notified after each save and once
 * at the end so it redraws the icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Resources;
using System.Runtime.InteropServices;

namespace EvroRel;

internal static class InstallerBranding
{
    /// <summary>
    /// Shell change-notification values used with SHChangeNotify: the path flag marks item1 as a
    /// Unicode path string, while the association event is sent with no items.
    /// </summary>
    private const uint ShcneUpdateItem = 0x00002000;
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x00000000;
    private const uint ShcnfPathW = 0x00000005;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string? item1, IntPtr item2);

    internal static string InstallIcon(string installDirectory)
    {
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        // The version goes into the file name so the shell sees a new icon path on upgrade instead
        // of showing a cached old icon. Build is -1 when the assembly version has only two parts,
        // hence the clamp to 0; version 2.5 becomes "DorreVo-2.5.0.ico".
        string fileName = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "DorreVo-{0}.{1}.{2}.ico",
            version.Major,
            version.Minor,
            Math.Max(0, version.Build));
        string destination = Path.Combine(installDirectory, fileName);
        // The pack URI reads app.ico from the application's own resources; a missing resource
        // yields null here and is reported as an exception.
        StreamResourceInfo? icon = Application.GetResourceStream(new Uri("pack://application:,,,/app.ico", UriKind.Absolute));
        if (icon?.Stream is null)
        {
            throw new InvalidDataException("The TELRIREL application icon resource is missing.");
        }

        // The whole icon is buffered so the resource stream is closed before any file is touched.
        byte[] iconBytes;
        using (Stream stream = icon.Stream)
        using (MemoryStream buffer = new())
        {
            stream.CopyTo(buffer);
            iconBytes = buffer.ToArray();
        }

        // Writing to a uniquely named sibling first means a failed write leaves any existing icon
        // at the destination intact.
        string temporaryDestination = destination + ".new." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporaryDestination, iconBytes);
            if (File.Exists(destination))
            {
                // The old file is deleted because File.Move with two arguments throws when the
                // destination exists.
                File.Delete(destination);
            }

            File.Move(temporaryDestination, destination);
        }
        finally
        {
            // Cleanup only finds a temp file when the move did not happen; its errors are
            // swallowed so they cannot hide the original exception.
            try
            {
                if (File.Exists(temporaryDestination))
                {
                    File.Delete(temporaryDestination);
                }
            }
            catch
            {
            }
        }
        return destination;
    }

    internal static void CreateOrRefreshShortcuts(string executablePath, string installDirectory, string iconPath)
    {
        List<string> shortcuts = new()
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TELRIREL Cloud Desktop.lnk"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "TELRIREL Cloud Desktop.lnk")
        };
        // The pinned taskbar shortcut is refreshed only when it already exists, never created.
        string legacyTaskbarShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\TELRIREL Cloud Desktop.lnk");
        if (File.Exists(legacyTaskbarShortcut))
        {
            shortcuts.Add(legacyTaskbarShortcut);
        }

        // Without a registered WScript.Shell, no shortcuts are written and no notification is
        // sent.
        Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }

        object shell = Activator.CreateInstance(shellType);
        try
        {
            dynamic scriptShell = shell;
            foreach (string shortcutPath in shortcuts)
            {
                // CreateShortcut loads an existing .lnk or starts a new one, and Save overwrites
                // it, so reruns refresh rather than duplicate.
                dynamic shortcut = scriptShell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = executablePath;
                shortcut.WorkingDirectory = installDirectory;
                // The ",0" suffix selects the first icon inside the file.
                shortcut.IconLocation = iconPath + ",0";
                shortcut.Description = "TELRIREL Cloud Desktop Client";
                shortcut.Save();
                SHChangeNotify(ShcneUpdateItem, ShcnfPathW, shortcutPath, IntPtr.Zero);
            }
        }
        finally
        {
            if (shell != null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        SHChangeNotify(ShcneAssocChanged, ShcnfIdList, null, IntPtr.Zero);
    }
}
