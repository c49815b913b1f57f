namespace Torlatro.Ingestion.Core.Provider.Common;

/// <summary>
/// Carries the opt-in flag that enables sensitive (unredacted) logging.
/// </summary>
public sealed record SensitiveLoggingOptions(bool Enabled);
