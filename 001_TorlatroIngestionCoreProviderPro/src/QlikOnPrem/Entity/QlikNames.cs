namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// The name written for an entity: a missing name is replaced by a fallback, an overlong one is cut
/// to <see cref="MaxLength"/> characters.
/// </summary>
public static class QlikNames
{
    public const int MaxLength = 200;

    public static bool IsMissing(string? name) => string.IsNullOrWhiteSpace(name);

    public static bool IsOverlong(string? name) => name is { Length: > MaxLength };

    public static string? NameOr(string? name, string? fallback)
    {
        if (IsMissing(name)) return fallback;
        return IsOverlong(name) ? name![..MaxLength] : name;
    }
}
