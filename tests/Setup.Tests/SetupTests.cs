/*
 * Runs Setup.exe end to end, as a separate process under Mono inside xvfb-run with command-line
 * switches, then checks what it left on disk or printed. Each test instance creates its own
 * temporary folder, installs into the Target subfolder and deletes the whole folder in Dispose.
 * AssertInstalled checks for the app files and the bundled runtime's host, core and desktop
 * framework files. Other tests check exit codes, the client's embedded resource names, the launch
 * command line in the output, and that a target which is a file stays untouched.
 */
using System.Diagnostics;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

public class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("alronix-setup-").FullName;

    private string Target => Path.Combine(folder, "AlroNix Time Clock");

    public void Dispose() => Directory.Delete(folder, true);

    // Setup.exe run as a person runs it here: under Mono, with a virtual display for WinForms.
    private static (int Code, string Output) RunSetup(params string[] args)
    {
        // "-a" lets xvfb-run choose a free display number; ArgumentList passes each argument
        // whole, so the Target path with spaces needs no quoting.
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-a", "mono", Path.Combine(AppContext.BaseDirectory, "Setup.exe") }.Concat(args))
        {
            start.ArgumentList.Add(arg);
        }
        // Asks Mono to map Windows-style paths, such as backslashes and differing letter case,
        // onto the Linux file system.
        start.Environment["MONO_IOMAP"] = "all";
        using var setup = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read to its end, so neither pipe can
        // fill and stall Setup; the result is stdout followed by stderr.
        var error = setup.StandardError.ReadToEndAsync();
        var output = setup.StandardOutput.ReadToEnd() + error.Result;
        setup.WaitForExit();
        return (setup.ExitCode, output);
    }

    private void AssertInstalled()
    {
        foreach (var file in new[] { "AlroNix.TimeClock.exe", "AlroNix.TimeClock.dll", "AlroNix.TimeClock.deps.json",
            "AlroNix.TimeClock.runtimeconfig.json", "dotnet/dotnet.exe", "dotnet/host/fxr/10.0.12/hostfxr.dll",
            "dotnet/shared/Microsoft.NETCore.App/10.0.12/coreclr.dll",
            "dotnet/shared/Microsoft.WindowsDesktop.App/10.0.12/PresentationFramework.dll" })
        {
            Assert.True(File.Exists(Path.Combine(Target, file)), file + " is missing");
        }
    }

    [Fact]
    public void QuietInstallPutsAppAndRuntimeInPlace()
    {
        var (code, output) = RunSetup("/quiet", "/skip-shortcuts", "/target", Target);
        Assert.True(code == 0, output);
        AssertInstalled();
    }

    [Fact]
    public void InstalledClientHoldsTheWindowWhereAppStartupUriLooks()
    {
        var (code, output) = RunSetup("/quiet", "/skip-shortcuts", "/target", Target);
        Assert.True(code == 0, output);
        // Reads only the client's embedded resources (the x64 client does not load here).
        using var client = new PEReader(File.OpenRead(Path.Combine(Target, "AlroNix.TimeClock.dll")));
        var metadata = client.GetMetadataReader();
        var resource = metadata.ManifestResources.Select(metadata.GetManifestResource).Single(r => metadata.GetString(r.Name) == "AlroNix.TimeClock.g.resources");
        // The CLI header's resources directory holds each manifest resource at its Offset,
        // prefixed by a 4-byte length that ReadInt32 reads before ReadBytes takes the .resources
        // data.
        var blob = client.GetSectionData(client.PEHeaders.CorHeader!.ResourcesDirectory.RelativeVirtualAddress).GetReader();
        blob.Offset = (int)resource.Offset;
        using var reader = new ResourceReader(new MemoryStream(blob.ReadBytes(blob.ReadInt32())));
        // App.xaml's StartupUri="MainWindow.xaml" resolves against the application root.
        Assert.Contains("mainwindow.baml", reader.Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key));
    }

    [Fact]
    public void LaunchRunsTheInstalledApp()
    {
        var (code, output) = RunSetup("/quiet", "/skip-shortcuts", "/target", Target, "/launch");
        Assert.True(code == 0, output);
        // The stand-in dotnet.exe prints its command line.
        Assert.Contains($"\"{Target}/dotnet/dotnet.exe\" exec \"{Target}/AlroNix.TimeClock.dll\"", output);
    }

    [Fact]
    public void WaitForPidOfExitedProcessGoesOnAndInstalls()
    {
        // "true" exits at once, so the pid passed below belongs to a process that has already
        // ended.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        var (code, output) = RunSetup("/quiet", "/skip-shortcuts", "/wait-for-pid", exited.Id.ToString(), "/target", Target);
        Assert.True(code == 0, output);
        AssertInstalled();
    }

    [Fact]
    public void TargetThatIsAFileFailsAndInstallsNothing()
    {
        var file = Path.Combine(folder, "taken");
        File.WriteAllText(file, "not a folder");
        var (code, output) = RunSetup("/quiet", "/skip-shortcuts", "/target", file);
        // Exit code 1 is expected, and the folder must still hold only the original file with its
        // text unchanged.
        Assert.True(code == 1, output);
        Assert.Equal(new[] { file }, Directory.GetFileSystemEntries(folder));
        Assert.Equal("not a folder", File.ReadAllText(file));
    }
}
