/*
 * Lists other running copies of the runtime belonging to an install folder and stops them on
 * macOS. For each process except the current one, the executable path is read with proc_pidpath.
 * When the path is readable, UnixProcessMatcher matches it against the folder, and a match is
 * listed with its start time. When the path cannot be read, a name that looks like the runtime is
 * enough to list the process as not inspectable. Terminate hands the pid to UnixTermination
 * together with libc kill and RuntimeProcessLocator.IsAlive.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BelnoNex.Upgrade;

/// <summary>
/// Finds running copies of the runtime on macOS. The executable path comes from <c>proc_pidpath()</c>;
/// a process whose path cannot be read is recognised by name only and reported as not inspectable.
/// </summary>
internal sealed class MacRuntimeProcessLocator : IRuntimeProcessLocator
{
    private const int ProcPidPathInfoMaxSize = 4096;

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    [DllImport("libproc", EntryPoint = "proc_pidpath", SetLastError = true)]
    private static extern int proc_pidpath(int pid, byte[] buffer, uint bufferSize);

    public IReadOnlyList<RuntimeProcess> FindOthers(string installFolder)
    {
        var found = new List<RuntimeProcess>();

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId)
                    continue;

                var exe = TryReadPath(process.Id);
                if (exe is null)
                {
                    if (UnixProcessMatcher.LooksLikeRuntime(TryName(process)))
                        found.Add(new RuntimeProcess(process.Id, null, "(cannot be inspected)", CanInspect: false));

                    continue;
                }

                if (!UnixProcessMatcher.Matches(exe, [], installFolder))
                    continue;

                found.Add(new RuntimeProcess(process.Id, UnixTermination.TryStartTime(process.Id), exe));
            }
        }

        return found;
    }

    public string? Terminate(RuntimeProcess process) =>
        UnixTermination.Terminate(process.Pid, kill, RuntimeProcessLocator.IsAlive);

    private static string? TryReadPath(int pid)
    {
        var buffer = new byte[ProcPidPathInfoMaxSize];
        // proc_pidpath returns the number of bytes written; zero or less means no path, and only
        // that many bytes are decoded as UTF-8.
        var length = proc_pidpath(pid, buffer, (uint)buffer.Length);
        return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
    }

    private static string? TryName(Process process)
    {
        try
        {
            // ProcessName throws InvalidOperationException when the process has already exited;
            // null is then passed to LooksLikeRuntime.
            return process.ProcessName;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
