/*
 * Prefixes event stream names with the running instance's configured name, which is read from the
 * environment configuration on every call.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Core.Services.Configuration;
using Torlatro.Ingestion.Shared.Environment;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed class InstanceEventStreamResolver : IEventStreamNameResolver
{
    private readonly IEnvConfigurationProvider _envConfigurationProvider;

    public InstanceEventStreamResolver(IEnvConfigurationProvider envConfigurationProvider)
    {
        _envConfigurationProvider = envConfigurationProvider;
    }

    public string Get(string streamName)
    {
        var appConfiguration = _envConfigurationProvider.Get<InstanceEnvConfiguration>();

        // With instance name "alpha", "orders" becomes "alpha.orders". "alpha.orders" and even
        // "alphaorders" come back unchanged, since only a plain prefix match is checked.
        if (!streamName.StartsWith(appConfiguration.Name))
        {
            return appConfiguration.Name + "." + streamName;
        }

        return streamName;
    }
}
