using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BelnoNex.Upgrade;

/// <summary>
/// Decides whether a process is one of our own, and stops one that is not, on Linux and macOS.
/// </summary>
internal static class UnixProcessMatcher
{
    /// <summary>
    /// True when <paramref name="exe"/> — the executable path from <c>/proc/&lt;pid&gt;/exe</c> or from
    /// <c>proc_pidpath()</c> — is the runtime apphost in <paramref name="installFolder"/>, or when the
    /// arguments name the runtime in that folder. Kept apart from reading <c>/proc</c> so this part is
    /// testable on any host.
    /// </summary>
    public static bool Matches(string? exe, IReadOnlyList<string> arguments, string installFolder, string? cwd = null)
    {
        // the native apphost, e.g. /runtime/BelnoNex
        if (exe is not null
            && Path.GetFileName(exe) == "BelnoNex"
            && RuntimeProcessLocator.SameFolder(Path.GetDirectoryName(exe), installFolder))
        {
            // The apphost is named exactly "BelnoNex", with no extension, and must sit directly in
            // the install folder. A copy with the same name in a subfolder does not match.
            return true;
        }

        // The executable could not be read: argv[0] still names the apphost.
        if (exe is null && arguments.Count > 0 && IsInFolder(arguments[0], "BelnoNex", installFolder, cwd))
        {
            // This is only tried when the executable path was unreadable. A readable path that
            // fails the check above is not overridden by argv[0].
            return true;
        }

        // dotnet /runtime/BelnoNex.dll ... — the portable host, with the dll among the arguments.
        var dll = "BelnoNex.dll";
        // Any argument may be the dll, so option arguments before it do not stop a match under the
        // portable host.
        return arguments.Any(a => IsInFolder(a, dll, installFolder, cwd));
    }

    /// <summary>True for a process worth inspecting — the apphost itself or dotnet, which can run it.</summary>
    public static bool LooksLikeRuntime(string? name) =>
        name is not null && (name.StartsWith("BelnoNex", StringComparison.Ordinal)
                             || name.StartsWith("dotnet", StringComparison.Ordinal));

    /// <summary>
    /// True when <paramref name="path"/> is <paramref name="fileName"/> in the install folder. A
    /// relative path is not rare: a <c>&lt;WorkingDirectory&gt;</c> in the unit or the plist makes dotnet
    /// receive the dll by the name it was given, and the process cwd says where that is.
    /// </summary>
    private static bool IsInFolder(string path, string fileName, string installFolder, string? cwd)
    {
        // The file name is compared ordinally and case-sensitively before any path work. A
        // different name never reaches the folder check.
        if (Path.GetFileName(path) != fileName)
        {
            return false;
        }

        // A relative path is resolved against the process cwd. With no cwd known it is used as
        // given, so it is compared relative to this helper's own directory.
        var full = Path.IsPathRooted(path) || cwd is null ? path : Path.Combine(cwd, path);
        return RuntimeProcessLocator.SameFolder(Path.GetDirectoryName(full), installFolder);
    }
}

/// <summary>
/// Stops a process and nothing else.
/// </summary>
/// <remarks>
/// Sends SIGTERM by pid and waits a grace period for the process to go; one that is still running
/// after that is killed.
/// </remarks>
internal static class UnixTermination
{
    private const int SigTerm = 15;
    /// <summary>
    /// Any other error is reported as text, not thrown, so one failure does not stop the caller
    /// from trying the remaining processes.
    /// </summary>
    private const int NoSuchProcess = 3; // ESRCH — said to have died between the scan and the signal, which is the outcome wanted
    private static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>Signals <paramref name="pid"/> and waits for it to go. Null once it has, or its message.</summary>
    public static string? Terminate(int pid, Func<int, int, int> kill, Func<int, bool> isAlive)
    {
        var rc = kill(pid, SigTerm);
        if (rc != 0)
        {
            // The errno from the failed kill call is read here, before any other call can
            // overwrite it.
            var error = Marshal.GetLastWin32Error();
            return error == NoSuchProcess ? null : new Win32Exception(error).Message;
        }

        // The grace period is polled every 200 ms, so a process that exits quickly is noticed
        // within that step, not after the full 10 s.
        var deadline = DateTime.UtcNow + GracePeriod;
        while (DateTime.UtcNow < deadline)
        {
            if (!isAlive(pid))
            {
                return null;
            }

            Thread.Sleep(200);
        }

        // The process is looked up again by pid, because it may have exited between the last
        // liveness check and this point.
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill();
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // ArgumentException means the pid no longer exists, and InvalidOperationException
            // means the process has already exited. Either way it is gone, which counts as
            // success.
            return null;
        }
        catch (Win32Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// When the process started, in UTC, or null when it is gone or cannot be read.
    /// </summary>
    public static DateTime? TryStartTime(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The start time is converted to UTC so it can be compared and printed in the same
            // form as the other UTC times here.
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null; // it is gone, or it cannot be read
        }
    }
}
