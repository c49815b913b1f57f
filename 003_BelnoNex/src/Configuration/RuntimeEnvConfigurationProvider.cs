/*
 * Keeps one instance per IEnvConfiguration implementation and hands it out by type. ReloadAsync
 * constructs each type TypeUtil reports as implementing the interface and swaps in the new
 * dictionary; Get<T> reads whichever dictionary is current, so it throws NotFoundException until
 * ReloadAsync has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Environment;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.Extensions.Logging;

namespace BelnoNex.Configuration;

public sealed class RuntimeEnvConfigurationProvider : IEnvConfigurationProvider
{
    private readonly ILogger<RuntimeEnvConfigurationProvider> _logger;

    private IDictionary<Type, IEnvConfiguration> _envConfigurationByType =
        new Dictionary<Type, IEnvConfiguration>();

    public RuntimeEnvConfigurationProvider(ILogger<RuntimeEnvConfigurationProvider> logger)
    {
        _logger = logger;
    }

    public T Get<T>()
        where T : IEnvConfiguration
    {
        var settingsType = typeof(T);

        // A type missing from the last reload ends in the same NotFoundException as a null entry.
        if (_envConfigurationByType.TryGetValue(settingsType, out var envConfiguration))
        {
            if (envConfiguration is null)
            {
                throw new NotFoundException(
                    $"Cannot find ENV Configuration for Settings [{settingsType.Name}] in DB"
                );
            }

            // Each value was created from its own key type, so this cast matches T.
            return (T)envConfiguration;
        }

        throw new NotFoundException($"Cannot find ENV Configuration for Settings [{settingsType.Name}] in DB");
    }

    public Task ReloadAsync(CancellationToken ct)
    {
        var newConfigs = TypeUtil.TypesImplementingInterface(typeof(IEnvConfiguration))
            .Select(x => new { Type = x, Value = CreateInstanceSettings(x) })
            .Where(x => x.Value is IEnvConfiguration)
            .Select(x => new { x.Type, Value = (IEnvConfiguration)x.Value })
            .ToDictionary(x => x.Type, x => x.Value);

        // Replaces the dictionary as a whole; the previous one is left unmodified, and types no
        // longer found disappear.
        _envConfigurationByType = newConfigs;

        return Task.CompletedTask;
    }

    private static object CreateInstanceSettings(Type type) => Activator.CreateInstance(type)!;
}
