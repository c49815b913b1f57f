using System.Runtime.InteropServices;

namespace BelnoNex.Upgrade;

/// <summary>
/// Absorbs console interrupts and termination requests for the rest of the process's life, so a
/// signal during the hand-over doesn't end this build before the new one has finished. The
/// registrations are kept so they stay alive.
/// </summary>
internal static class SignalShield
{
	private static readonly List<PosixSignalRegistration> Registrations = [];
	private static bool _installed;

	public static void Install()
	{
		// Repeated calls would add more handlers; the flag makes installing once enough.
		if (_installed)
		{
			return;
		}

		_installed = true;

		// Ctrl+C is cancelled on top of the POSIX registration for SIGINT, covering both routes.
		Console.CancelKeyPress += (_, e) => e.Cancel = true;

		foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP })
		{
			try
			{
				// Each handler cancels the default ending of the process, so these signals are
				// ignored from here on.
				Registrations.Add(PosixSignalRegistration.Create(signal, context => context.Cancel = true));
			}
			catch (Exception exception) when (exception is PlatformNotSupportedException or ArgumentOutOfRangeException)
			{
			}
		}
	}
}
