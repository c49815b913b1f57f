/*
 * Finds other running copies of the runtime that belong to a given install folder and stops them,
 * with one IRuntimeProcessLocator per operating system chosen by Create. The Windows locator lists
 * processes by name, keeps those whose main module lies in the install folder, and reads their
 * command line through WMI. The Linux locator walks the numeric entries under /proc and hands the
 * exe link, arguments and working directory to UnixProcessMatcher. A process whose details cannot
 * be read is still returned with CanInspect false rather than dropped. Terminate returns null when
 * there is nothing to report and an error message otherwise.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BelnoNex.Upgrade;

/// <summary>One running runtime process: the pid plus the command it was started with.</summary>
internal sealed record RuntimeProcess(
    int Pid,
    DateTime? StartTimeUtc,
    string CommandLine,
    bool CanInspect = true);

/// <summary>
/// Finds running copies of the runtime.
/// A process name alone is not an identity, so each match is checked against the install folder.
/// </summary>
internal static class RuntimeProcessLocator
{
    /// <summary>
    /// The implementation follows the running operating system; any other system gets a locator
    /// that finds nothing and terminates nothing.
    /// </summary>
    public static IRuntimeProcessLocator Create()
    {
        if (OperatingSystem.IsWindows())
            return new WindowsRuntimeProcessLocator("BelnoNex");

        if (OperatingSystem.IsLinux())
            return new LinuxRuntimeProcessLocator();

        if (OperatingSystem.IsMacOS())
            return new MacRuntimeProcessLocator();

        return new NoRuntimeProcessLocator();
    }

    /// <summary>
    /// A pid with no process makes GetProcessById throw ArgumentException, and the other listed
    /// exceptions are also treated as not alive, so the method answers false instead of throwing.
    /// </summary>
    public static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    internal static bool SameFolder(string? path, string installFolder)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        // Trailing separators are trimmed after full-path expansion, so /opt/app/ and /opt/app
        // compare equal.
        var candidate = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var install = Path.GetFullPath(installFolder).TrimEnd(Path.DirectorySeparatorChar);

        // On Windows and macOS, C:\App and c:\app count as the same folder; Linux compares
        // ordinally.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        return string.Equals(candidate, install, comparison);
    }

    private sealed class NoRuntimeProcessLocator : IRuntimeProcessLocator
    {
        public IReadOnlyList<RuntimeProcess> FindOthers(string installFolder) => [];
        public string? Terminate(RuntimeProcess process) => null;
    }
}

internal sealed class WindowsRuntimeProcessLocator(string processName) : IRuntimeProcessLocator
{
    public IReadOnlyList<RuntimeProcess> FindOthers(string installFolder)
    {
        var found = new List<RuntimeProcess>();

        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                // The current process is skipped, so the caller never finds itself.
                if (process.Id == Environment.ProcessId)
                    continue;

                string? path;
                try
                {
                    // MainModule requires permission on the process; without it the install
                    // folder cannot be compared, and the process must not be left out silently.
                    path = process.MainModule?.FileName;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    found.Add(new RuntimeProcess(process.Id, TryStartTime(process), "(cannot be inspected)", CanInspect: false));
                    continue;
                }

                // A null path gives a null directory, which SameFolder rejects, so processes
                // without a main module, and same-named processes from other folders, are skipped.
                if (!RuntimeProcessLocator.SameFolder(Path.GetDirectoryName(path), installFolder))
                    continue;

                found.Add(new RuntimeProcess(
                    process.Id,
                    TryStartTime(process),
                    ReadCommandLine(process.Id, path!)));
            }
        }

        return found;
    }

    public string? Terminate(RuntimeProcess process)
    {
        try
        {
            using var handle = Process.GetProcessById(process.Pid);

            handle.Kill();
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // No process has that pid any more, or it already exited, so nothing is left to stop
            // and no error is reported.
            return null;
        }
        catch (Win32Exception ex)
        {
            // Usually Access denied: the service runs as another Windows account.
            return ex.Message;
        }
    }

    private static DateTime? TryStartTime(Process process)
    {
        try
        {
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the command line of the process through WMI.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string QueryCommandLine(int pid)
    {
        using var searcher = new ManagementObjectSearcher(
            $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
        using var results = searcher.Get();
        // Only the first row is used; no row, or a null CommandLine, yields an empty string.
        foreach (var row in results)
        {
            using (row)
                return row["CommandLine"] as string ?? string.Empty;
        }

        return string.Empty;
    }

    private static string ReadCommandLine(int pid, string fallback)
    {
        try
        {
            // The platform check keeps the Windows-only WMI call off other systems; an empty or
            // whitespace result falls back to the main module path.
            var commandLine = OperatingSystem.IsWindows() ? QueryCommandLine(pid) : string.Empty;
            return string.IsNullOrWhiteSpace(commandLine) ? fallback : commandLine;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // WMI failures or denied access also fall back to the module path, so the search does
            // not fail.
            return fallback;
        }
    }
}

internal sealed class LinuxRuntimeProcessLocator : IRuntimeProcessLocator
{
    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public IReadOnlyList<RuntimeProcess> FindOthers(string installFolder)
    {
        var found = new List<RuntimeProcess>();

        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid) || pid == Environment.ProcessId)
                continue;

            var exe = TryReadLink(Path.Combine(directory, "exe"));
            var cwd = TryReadLink(Path.Combine(directory, "cwd"));
            // Each read returns null when the entry cannot be read, for example without permission
            // on that process.
            var args = TryReadArguments(Path.Combine(directory, "cmdline"));

            if (exe is null && args is null)
            {
                // Not inspectable: recognised by name, reported as unverifiable
                if (UnixProcessMatcher.LooksLikeRuntime(TryReadText(Path.Combine(directory, "comm"))))
                    found.Add(new RuntimeProcess(pid, null, "(cannot be inspected)", CanInspect: false));

                continue;
            }

            // An unreadable cmdline becomes an empty argument list, so the matcher still receives
            // the exe link and working directory.
            if (!UnixProcessMatcher.Matches(exe, args ?? [], installFolder, cwd))
                continue;

            found.Add(new RuntimeProcess(
                pid,
                UnixTermination.TryStartTime(pid),
                string.Join(' ', args ?? [exe!])));
        }

        return found;
    }

    /// <summary>
    /// A pid counts as alive for as long as its /proc directory exists.
    /// </summary>
    public string? Terminate(RuntimeProcess process) =>
        UnixTermination.Terminate(
            process.Pid,
            kill,
            static pid => Directory.Exists($"/proc/{pid}"));

    private static string? TryReadLink(string path)
    {
        try
        {
            // With returnFinalTarget false only the first link is read, which for the /proc exe
            // and cwd entries is the target path itself.
            return new FileInfo(path).ResolveLinkTarget(returnFinalTarget: false)?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string[]? TryReadArguments(string path)
    {
        var raw = TryReadText(path);
        // cmdline separates arguments with NUL bytes, and Trim leaves a trailing NUL in place;
        // RemoveEmptyEntries drops it, so dotnet NUL app.dll NUL yields the two arguments dotnet
        // and app.dll.
        return string.IsNullOrEmpty(raw)
            ? null
            : raw.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string? TryReadText(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
