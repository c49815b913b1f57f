using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BelnoNex.Upgrade;

/// <summary>
/// Launches the new build from its own staging folder and holds it at a gate; release is what lets it apply.
/// </summary>
internal static class UpgradeHandOver
{
	private const string GoSignal = "go";

	/// <summary>
	/// Redirects standard input so the gate can be released by writing a `go` to it.
	/// </summary>
	public static ProcessStartInfo CreateStartInfo(HandOverRequest request, PlatformInfo platform)
	{
		var startInfo = new ProcessStartInfo
		{
			WorkingDirectory = request.Staged.StagingFolder,
			RedirectStandardInput = true,
			UseShellExecute = false
		};

		// The platform picks the executable before any arguments are added, so everything below
		// follows its own entry arguments.
		platform.ConfigureEntry(startInfo, request.Staged.StagingFolder);

		var arguments = startInfo.ArgumentList;
		arguments.Add("upgrade-apply");
		arguments.Add("--target");
		arguments.Add(request.InstallFolder);
		arguments.Add("--staging");
		arguments.Add(request.Staged.StagingFolder);
		arguments.Add("--package");
		arguments.Add(request.Staged.Package);
		arguments.Add("--sha1");
		arguments.Add(request.Staged.Sha1);
		arguments.Add("--build");
		// A package with no build identity still passes a value, so the following option isn't
		// taken as the build.
		arguments.Add(request.Staged.NewBuild ?? "none");
		arguments.Add("--old-build");
		arguments.Add(request.OldBuild);
		arguments.Add("--parent-pid");
		// Invariant culture keeps numbers parseable by the new build whatever the current locale.
		arguments.Add(request.ParentPid.ToString(CultureInfo.InvariantCulture));
		arguments.Add("--wait");
		arguments.Add(request.WaitSeconds.ToString(CultureInfo.InvariantCulture));

		if (request.Force)
		{
			arguments.Add("--force");
		}

		if (request.Verbose)
		{
			arguments.Add("--verbose");
		}

		if (request.LogLevel is not null)
		{
			arguments.Add("--log-level");
			arguments.Add(request.LogLevel);
		}

		if (request.LogFormat is not null)
		{
			arguments.Add("--log-format");
			arguments.Add(request.LogFormat);
		}

		return startInfo;
	}

	public static Process Start(ProcessStartInfo startInfo) =>
		Process.Start(startInfo) ?? throw new UpgradeException("The new build could not be started.");

	/// <summary>
	/// Touches everything the release will use - the helper process, its standard input and the
	/// exit-code callback (reporting success for now) - installs the signal shield and prepares the
	/// release code, so that letting the new build go needs nothing more to be loaded.
	/// </summary>
	public static void WarmUp(Process helper, Action<int> setExitCode)
	{
		// A one-millisecond wait and the exit check load the process-wait paths now, not during
		// release.
		helper.WaitForExit(1);
		_ = helper.HasExited;

		// An empty write still creates the input writer, so the gate signal later needs nothing
		// new.
		helper.StandardInput.Write(string.Empty);
		helper.StandardInput.Flush();

		// Zero here only loads the callback; the real code is set after the new build exits.
		setExitCode(0);

		SignalShield.Install();
		PrepareMethods();
	}

	public static int Release(Process helper, string tempFolder, Action<int> setExitCode)
	{
		try
		{
			// The new build waits for this exact word; closing input afterwards ends any read it
			// still has open.
			helper.StandardInput.Write(GoSignal);
			helper.StandardInput.Close();
		}
		catch (IOException)
		{
			// The new build is already gone; its own exit code decides.
		}

		// Waits with no timeout; the exit code is only known once the new build has finished.
		helper.WaitForExit();

		var exitCode = helper.ExitCode;
		setExitCode(exitCode);

		// Cleanup comes after the exit code is recorded, so a failed delete cannot change it.
		TryDelete(tempFolder);

		return exitCode;
	}

	/// <summary>
	/// Removes a temporary folder on a best-effort basis; I/O and access failures are ignored.
	/// </summary>
	internal static void TryDelete(string folder)
	{
		try
		{
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, recursive: true);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}

	/// <summary>
	/// Compiles Release and TryDelete ahead of time, so running them later doesn't pay for JIT compilation.
	/// </summary>
	private static void PrepareMethods()
	{
		foreach (var method in new[] { "Release", "TryDelete" })
		{
			// The names must match the methods above; renaming one makes GetMethod return null and
			// this throw.
			RuntimeHelpers.PrepareMethod(typeof(UpgradeHandOver).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.MethodHandle);
		}
	}
}
