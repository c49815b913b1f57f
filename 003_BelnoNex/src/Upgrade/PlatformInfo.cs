using System.Diagnostics;

namespace BelnoNex.Upgrade;

/// <summary>
/// Windows keeps the portable framework-dependent package and the self-contained one as two separate archives;
/// the installed package tells which one is in use.
/// Linux and macOS use a single portable package.
/// </summary>
internal sealed record PlatformInfo(bool IsWindows, bool IsLinux, bool IsMacOS = false)
{
    public const string WindowsPackage = "integration-runtime-windows.zip";
    public const string WindowsSelfContainedPackage = "integration-runtime-windows-self-contained.zip";
    public const string LinuxPackage = "integration-runtime-linux.zip";

    /// <summary>
    /// File name of the native apphost, without extension.
    /// </summary>
    public const string ApphostBaseName = "BelnoNex";

    /// <summary>
    /// Linux and macOS report the DLL here; the Linux apphost is named by ApphostBaseName instead.
    /// </summary>
    public string EntryFile =>
        IsWindows
            ? "BelnoNex.exe"
            : "BelnoNex.dll";

    /// <summary>
    /// Sets the executable and arguments for starting the runtime.
    /// On Windows it starts the executable directly.
    /// On macOS it runs the DLL through the dotnet host, taking the path from the running process when it is the dotnet host.
    /// On Linux it prefers the native apphost next to the DLL, otherwise it runs the DLL through dotnet.
    /// </summary>
    public void ConfigureEntry(ProcessStartInfo startInfo, string folder)
    {
        if (IsWindows)
        {
            startInfo.FileName = Path.Combine(folder, EntryFile);
            return;
        }

        if (IsMacOS)
        {
            // On macOS the DLL always goes through the dotnet host; the apphost is never tried.
            startInfo.FileName = DotnetHost(Environment.ProcessPath);
            startInfo.ArgumentList.Add(Path.Combine(folder, EntryFile));
            return;
        }

        // Linux: prefer the native apphost sitting next to the DLL
        var apphost = Path.Combine(folder, ApphostBaseName);
        if (File.Exists(apphost))
        {
            startInfo.FileName = apphost;
            return;
        }

        // A bare "dotnet" is resolved through PATH when the process starts.
        startInfo.FileName = "dotnet";
        startInfo.ArgumentList.Add(Path.Combine(folder, EntryFile));
    }

    /// <summary>Uses the path of the running dotnet host when it exists, otherwise leaves the lookup to PATH.</summary>
    public static string DotnetHost(string? processPath)
        => processPath is not null && Path.GetFileName(processPath) == "dotnet"
            ? processPath
            : "dotnet";

    public static PlatformInfo Detect() =>
        new(OperatingSystem.IsWindows(), OperatingSystem.IsLinux(), OperatingSystem.IsMacOS());

    /// <summary>
    /// On Windows the installed package name is reused only when it is one of the two known
    /// archives. A missing or unknown name falls back to the framework-dependent package.
    /// </summary>
    public string SelectPackage(InstalledPackage? installed) =>
        IsLinux || IsMacOS
            ? LinuxPackage
            : installed?.Package is WindowsPackage or WindowsSelfContainedPackage
                ? installed.Package
                : WindowsPackage;
}
