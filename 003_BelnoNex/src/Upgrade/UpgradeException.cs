/*
 * Signals a failed upgrade step, optionally wrapping the underlying exception.
 */
namespace BelnoNex.Upgrade;

internal sealed class UpgradeException : Exception
{
	public UpgradeException(string message, Exception? inner = null)
		: base(message, inner)
	{
	}
}
