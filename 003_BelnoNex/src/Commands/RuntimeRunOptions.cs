namespace BelnoNex.Commands;

/// <summary>
/// The run parameters taken from the command line and the config file at startup: restart,
/// cron schedule, whether to run immediately, and the config path.
/// </summary>
internal sealed record RuntimeRunOptions(bool Restart, string Cron, bool RunImmediately, string ConfigPath);
