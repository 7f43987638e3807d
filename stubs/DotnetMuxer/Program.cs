// Stand-in for dotnet.exe, the Windows .NET muxer, which no package registry serves.
// Setup's bundle carries it as dotnet\dotnet.exe when the building SDK is not a Windows one.
// It writes the command line it was given to standard output and exits 0.
internal static class Program
{
    private static int Main()
    {
        System.Console.WriteLine(System.Environment.CommandLine);
        return 0;
    }
}
