using System.Globalization;
using System.Reflection;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Environment;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Services.Configuration;

/// <summary>
/// Fills every <see cref="IEnvConfiguration"/> class from the environment configuration rows: a
/// property marked with a key takes the row of that key in the class's namespace (or the key's
/// own namespace). Properties without a row keep their defaults.
/// </summary>
public sealed class EnvConfigurationProvider : IEnvConfigurationProvider
{
    private readonly IDbContextFactory<EnvironmentConfigurationContext> _contextFactory;

    private IDictionary<Type, IEnvConfiguration> _envConfigurationByType =
        new Dictionary<Type, IEnvConfiguration>();

    public EnvConfigurationProvider(IDbContextFactory<EnvironmentConfigurationContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public T Get<T>()
        where T : IEnvConfiguration
    {
        // Nothing is found before the first ReloadAsync.
        if (_envConfigurationByType.TryGetValue(typeof(T), out var envConfiguration))
        {
            return (T)envConfiguration;
        }

        throw new NotFoundException($"Cannot find ENV Configuration for Settings [{typeof(T).Name}] in DB");
    }

    /// <summary>
    /// Builds a whole new map and swaps the reference in one assignment, so readers see either the
    /// old set or the new one.
    /// </summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var rows = await db.EnvConfiguration.AsNoTracking().ToListAsync(ct);

        var values = new Dictionary<(string Namespace, string Key), string?>();
        foreach (var row in rows)
        {
            values[(row.Namespace, row.Key)] = row.Value;
        }

        var newConfigs = new Dictionary<Type, IEnvConfiguration>();
        foreach (var type in TypeUtil.TypesImplementingInterface(typeof(IEnvConfiguration)))
        {
            var nameSpace = type.GetCustomAttribute<EnvConfigurationNamespaceAttribute>()?.Name;
            var settings = (IEnvConfiguration)Activator.CreateInstance(type)!;

            foreach (var property in type.GetProperties())
            {
                var key = property.GetCustomAttribute<EnvConfigurationKeyAttribute>();
                if (key is null
                    || !values.TryGetValue((key.NameSpace ?? nameSpace, key.Key), out var value)
                    || value is null)
                {
                    continue;
                }

                // The setters are private; reflection sets them all the same.
                property.SetValue(settings, ConvertValue(value, property.PropertyType));
            }

            newConfigs[type] = settings;
        }

        _envConfigurationByType = newConfigs;
    }

    /// <summary>
    /// Strings are taken as stored, numbers and booleans are parsed, and records are JSON.
    /// </summary>
    private static object? ConvertValue(string value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string))
        {
            return value;
        }

        if (target.IsPrimitive || target == typeof(decimal))
        {
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        return JsonConvert.DeserializeObject(value, type);
    }
}
