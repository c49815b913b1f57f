using System.Reflection;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Compiles the tenant's own pattern settings when the definition is saved, instead of at run
///     time. A regex no scan has to run to meet - <c>^$==^$==...</c>, a few characters for an
///     exponential blow-up - is rejected here, where the caller can still be told about it
/// </summary>
public static class TenantPatternValidator
{
    /// <summary>
    /// Checked before compiling, so an oversized pattern is refused without ever reaching the regex
    /// engine.
    /// </summary>
    private const int MaxPatternLength = 2000;

    /// <summary>
    ///     Compiles every supported pattern held by the settings instance. No-op for a provider
    ///     without a settings type, for settings the type cannot hold, and for non-pattern settings
    /// </summary>
    public static void Validate(string providerKey, string? settingsJson)
    {
        // Empty settings and unknown providers are accepted here; this check only refuses patterns
        // it can actually compile.
        if (string.IsNullOrWhiteSpace(settingsJson))
        {
            return;
        }

        var settingsType = ProviderMapper.GetSettingsType(providerKey);
        if (settingsType == null)
        {
            return;
        }

        // JSON that does not fit the settings type is not refused here, so a malformed body is
        // passed on to the checks that follow.
        var settings = Deserialize(settingsJson, settingsType);
        if (settings == null)
        {
            return;
        }

        foreach (var property in settingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Only properties marked with TenantPatternAttribute are compiled; every other setting
            // is ignored.
            var kind = property.GetCustomAttribute<TenantPatternAttribute>()?.Kind;
            if (kind == null)
            {
                continue;
            }

            // Validation stops at the first bad pattern, and the error names its property so the
            // caller can point at that field.
            foreach (var pattern in Patterns(property.GetValue(settings)))
            {
                Compile(kind.Value, pattern, property.Name);
            }
        }
    }

    /// <summary>Null rather than a failure: a body the serializer chokes on is the next settings check's problem</summary>
    private static object? Deserialize(string settingsJson, Type settingsType)
    {
        try
        {
            return JsonConvert.DeserializeObject(settingsJson, settingsType);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Pattern lists and lone patterns; absent, empty and blank entries are omitted</summary>
    private static IEnumerable<string> Patterns(object? value) =>
        value switch
        {
            string text when !string.IsNullOrWhiteSpace(text) => [text],
            IEnumerable<string> list => list.Where(pattern => !string.IsNullOrWhiteSpace(pattern)),
            _ => []
        };

    private static void Compile(TenantPatternKind kind, string pattern, string settingName)
    {
        if (pattern.Length > MaxPatternLength)
        {
            throw new BadRequestException(
                $"Setting '{settingName}' is longer than {MaxPatternLength} characters.",
                new Dictionary<string, string> { ["setting"] = settingName });
        }

        try
        {
            switch (kind)
            {
                case TenantPatternKind.SqlLike:
                case TenantPatternKind.PowerBiWorkspaceExpression:
                case TenantPatternKind.Lenient:
                    TenantPattern.CompileSqlLike(pattern);
                    break;
                case TenantPatternKind.Glob:
                case TenantPatternKind.Wildcard:
                    TenantPattern.CompileGlob(pattern);
                    break;
                default:
                    TenantPattern.Compile(pattern);
                    break;
            }
        }
        catch (RegexParseException ex)
        {
            throw new BadRequestException(
                $"Setting '{settingName}' is not a valid pattern: {ex.Message}",
                new Dictionary<string, string> { ["setting"] = settingName });
        }
    }
}
