namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Marks a property whose value is a credential - a password, a key, a client secret - so it
///     is treated as sensitive and masked wherever the settings are shown
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SensitiveInfoAttribute : Attribute;
