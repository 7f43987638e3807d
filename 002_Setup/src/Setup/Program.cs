/*
 * Installs the app for the current user by unpacking a zip embedded in this executable into a
 * target folder, then checking that the app and its bundled runtime are present. Main first parses
 * command-line switches into static fields, which the later steps read. The steps then run in a
 * fixed order: wait for a running copy, extract, verify, create optional shortcuts, report, and
 * optionally launch. Any exception in these steps is shown as an error and returns exit code 1;
 * success returns 0.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Setup
{
    /// <summary>
    /// Must match the manifest name of the embedded zip; if no resource has this name,
    /// ExtractBundle throws FileNotFoundException.
    /// </summary>
    private const string ResourceName = "AlroNix.TimeClock.Bundle.zip";
    /// <summary>
    /// Set only by Main's argument loop and read by later steps, so parsing must finish before any
    /// of them runs.
    /// </summary>
    private static bool quiet;
    private static bool skipShortcuts;
    private static string? shortcutRootOverride;
    private static int waitForPid;
    private static bool launchAfterInstall;

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        var target = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "AlroNix Time Clock");

        try
        {
            // Switches are matched case-insensitively and unknown arguments are ignored. A switch
            // that takes a value advances i so its value is not read as a switch. If such a switch
            // is the last argument, it is ignored. When a switch is repeated, the later one wins.
            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "/target", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    target = args[++i];
                    continue;
                }

                if (string.Equals(args[i], "/skip-shortcuts", StringComparison.OrdinalIgnoreCase))
                {
                    skipShortcuts = true;
                    continue;
                }

                if (string.Equals(args[i], "/shortcut-test-root", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    shortcutRootOverride = args[++i];
                    continue;
                }

                if (string.Equals(args[i], "/quiet", StringComparison.OrdinalIgnoreCase))
                {
                    quiet = true;
                    continue;
                }

                if (string.Equals(args[i], "/wait-for-pid", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    // If the value is not a number, TryParse leaves waitForPid at 0, which turns
                    // off the wait.
                    int.TryParse(args[++i], out waitForPid);
                    continue;
                }

                if (string.Equals(args[i], "/launch", StringComparison.OrdinalIgnoreCase))
                {
                    launchAfterInstall = true;
                }
            }

            // This check runs before any folder is created or any file is written.
            if (!Environment.Is64BitOperatingSystem)
            {
                throw new InvalidOperationException("This installer requires 64-bit Windows.");
            }

            // Runs before extraction so the files of a running copy are not overwritten while it
            // is still using them.
            WaitForExistingApp();
            Directory.CreateDirectory(target);
            ExtractBundle(target);
            VerifyInstall(target);
            if (!skipShortcuts)
            {
                CreateShortcuts(target);
            }

            ShowMessage(
                "AlroNix Time Clock is installed. The .NET 10 runtime is included with the app.",
                "Installation complete",
                MessageBoxIcon.Information);

            if (launchAfterInstall)
            {
                LaunchInstalledApp(target);
            }

            return 0;
        }
        catch (Exception exception)
        {
            ShowMessage(
                "The installation did not complete.\r\n\r\n" + exception.Message,
                "Installation error",
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void WaitForExistingApp()
    {
        // A zero or negative id, or this installer's own id, means there is nothing to wait for.
        if (waitForPid <= 0 || waitForPid == Process.GetCurrentProcess().Id)
        {
            return;
        }

        try
        {
            var process = Process.GetProcessById(waitForPid);
            // Waits up to 60 seconds. The TimeoutException propagates to Main, which reports it as
            // an installation error.
            if (!process.WaitForExit(60_000))
            {
                throw new TimeoutException("The running AlroNix Time Clock did not close in time for the update.");
            }
        }
        catch (ArgumentException)
        {
            // The previous process has already exited.
        }
    }

    private static void LaunchInstalledApp(string installRoot)
    {
        // The app is started through the bundled dotnet host with "exec", the same command line
        // the shortcuts use.
        var dotnetPath = Path.Combine(installRoot, "dotnet", "dotnet.exe");
        var appPath = Path.Combine(installRoot, "AlroNix.TimeClock.dll");

        var startInfo = new ProcessStartInfo
        {
            FileName = dotnetPath,
            Arguments = "exec \"" + appPath + "\"",
            WorkingDirectory = installRoot,
            UseShellExecute = false
        };

        // The started process is not awaited; Main returns 0 right after starting it.
        Process.Start(startInfo);
    }

    private static void ExtractBundle(string installRoot)
    {
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        using Stream? resourceStream = executingAssembly.GetManifestResourceStream(ResourceName);
        if (resourceStream is null)
        {
            throw new FileNotFoundException("The application bundle is missing.");
        }

        using var archive = new ZipArchive(resourceStream, ZipArchiveMode.Read);
        // The root is normalised to end with exactly one separator so the prefix check cannot
        // match a sibling folder. For example, with root "C:\P\App\", the entry "..\App2\f"
        // resolves to "C:\P\App2\f" and is rejected.
        var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Both slash styles are converted, so entries written with either separator resolve
            // the same way.
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relative))
            {
                throw new InvalidDataException("The application bundle contains an invalid path.");
            }

            // GetFullPath collapses ".." segments, so the StartsWith check below tests where the
            // file would really land.
            var destination = Path.GetFullPath(Path.Combine(root, relative));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The application bundle contains an unsafe path.");
            }

            // An empty Name means the entry's full name ends in a separator, i.e. it is a folder
            // entry with no file data.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            using var source = entry.Open();
            // FileMode.Create overwrites files from an earlier install. Files that are not in the
            // bundle are left in place.
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            source.CopyTo(output);
        }
    }

    private static void VerifyInstall(string installRoot)
    {
        // These paths name a specific runtime version, so they must match the folder layout inside
        // the bundle, or every install fails here.
        string[] requiredFiles =
        {
            "AlroNix.TimeClock.exe",
            "AlroNix.TimeClock.dll",
            "dotnet\\dotnet.exe",
            "dotnet\\host\\fxr\\10.0.12\\hostfxr.dll",
            "dotnet\\shared\\Microsoft.NETCore.App\\10.0.12\\coreclr.dll",
            "dotnet\\shared\\Microsoft.WindowsDesktop.App\\10.0.12\\PresentationFramework.dll"
        };

        foreach (var relativePath in requiredFiles)
        {
            if (!File.Exists(Path.Combine(installRoot, relativePath)))
            {
                throw new FileNotFoundException("A required app or bundled runtime file is missing: " + relativePath);
            }
        }
    }

    private static void CreateShortcuts(string installRoot)
    {
        string startMenu;
        string desktop;
        // With the test root, shortcuts go to "<root>\Start Menu" and "<root>\Desktop", without
        // the per-app Start Menu subfolder.
        if (!string.IsNullOrEmpty(shortcutRootOverride))
        {
            startMenu = Path.Combine(shortcutRootOverride, "Start Menu");
            desktop = Path.Combine(shortcutRootOverride, "Desktop");
        }
        else
        {
            startMenu = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft",
                "Windows",
                "Start Menu",
                "Programs",
                "AlroNix Time Clock");
            // The desktop folder normally exists already; the CreateDirectory call below does
            // nothing when it does.
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        Directory.CreateDirectory(startMenu);
        Directory.CreateDirectory(desktop);
        CreateShortcut(Path.Combine(startMenu, "AlroNix Time Clock.lnk"), installRoot);
        CreateShortcut(Path.Combine(desktop, "AlroNix Time Clock.lnk"), installRoot);
    }

    private static void CreateShortcut(string shortcutPath, string installRoot)
    {
        // Uses the Windows Script Host shell COM object through late binding, so no interop
        // assembly is needed.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            throw new InvalidOperationException("Windows could not create the app shortcut.");
        }

        object shell = Activator.CreateInstance(shellType)!;
        object? shortcut = null;
        try
        {
            // CreateShortcut only builds the shortcut object in memory; nothing is written to disk
            // until Save is called.
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutPath })!;

            dynamic shortcutScript = shortcut;
            // The shortcut runs the app through the bundled dotnet host, matching
            // LaunchInstalledApp.
            shortcutScript.TargetPath = Path.Combine(installRoot, "dotnet", "dotnet.exe");
            shortcutScript.Arguments = "exec \"" + Path.Combine(installRoot, "AlroNix.TimeClock.dll") + "\"";
            shortcutScript.WorkingDirectory = installRoot;
            // The ",0" suffix selects the first icon resource in the app's exe.
            shortcutScript.IconLocation = Path.Combine(installRoot, "AlroNix.TimeClock.exe") + ",0";
            shortcutScript.Description = "AlroNix Time Clock";
            shortcutScript.Save();
        }
        finally
        {
            // Releasing in finally frees both COM objects even when a property set or Save throws.
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }

            if (Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    private static void ShowMessage(string message, string title, MessageBoxIcon icon)
    {
        // In quiet mode, both success and error messages are suppressed, and only the exit code
        // from Main reports the result.
        if (!quiet)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, icon);
        }
    }
}
