using System;
using Torlatro.Ingestion.Communication.Configuration;
using EventStore.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Communication.Configuration;

/// <summary>
/// Validates <see cref="EventStoreDbConfig"/> bound from the "EventStore" configuration section
/// at host startup, so a missing connection string, an invalid EventStoreDB connection string or a
/// factory-default credential fails the host before any EventStore client is used.
/// </summary>
public sealed class EventStoreDbConfigValidator : IValidateOptions<EventStoreDbConfig>
{
    // EventStoreDB's factory default password. Rejected regardless of the TLS setting.
    private const string FactoryDefaultPassword = "changeit";

    // Upper bound for the configured operation timeout.
    private const int MaxOperationTimeoutSeconds = 600;

    // Upper bound for tolerated consecutive append timeouts on one client before it is reset.
    private const int MaxConsecutiveAppendTimeoutsBeforeReset = 100;

    private readonly ILogger<EventStoreDbConfigValidator> _logger;

    public EventStoreDbConfigValidator(ILogger<EventStoreDbConfigValidator> logger)
    {
        _logger = logger;
    }

    public ValidateOptionsResult Validate(string? name, EventStoreDbConfig options)
    {
        // The checks run in this order and the first failure is the only one reported, so an empty
        // string never reaches the parser.
        if (string.IsNullOrWhiteSpace(options.ConnectionString))
        {
            return ValidateOptionsResult.Fail(
                "Option 'EventStore.ConnectionString' must not be null or empty. Provide it via the EventStore__ConnectionString environment variable or a secret store.");
        }

        EventStoreClientSettings clientSettings;
        try
        {
            // Parsing here rejects malformed strings before any client is built. Only the
            // exception type goes into the message, because the text might echo the connection
            // string and its credentials.
            clientSettings = EventStoreClientSettings.Create(options.ConnectionString);
        }
        catch (Exception ex)
        {
            return ValidateOptionsResult.Fail(
                "Option 'EventStore.ConnectionString' is not a valid EventStoreDB connection string: " + ex.GetType().Name);
        }

        // The credential parsed from the string is what gets checked. A string with no user info
        // gives null credentials and passes.
        if (UsesFactoryDefaultPassword(clientSettings.DefaultCredentials))
        {
            return ValidateOptionsResult.Fail(
                "Option 'EventStore.ConnectionString' uses the EventStoreDB factory default password (admin:changeit / ops:changeit). Use a dedicated credential, or connect without a credential to an insecure local EventStoreDB.");
        }

        // tls=false is only logged. Validation goes on, so an insecure string with a valid
        // password still succeeds.
        if (clientSettings.ConnectivitySettings.Insecure)
        {
            // Acceptable for local development; warn rather than fail.
            _logger.LogWarning(
                "EventStore connection string disables TLS (tls=false); acceptable for local development only");
        }

        // This is an inclusive range of 1 to 600. Zero or a negative value fails rather than
        // meaning "no timeout".
        if (options.OperationTimeoutSeconds <= 0
            || options.OperationTimeoutSeconds > MaxOperationTimeoutSeconds)
        {
            return ValidateOptionsResult.Fail(
                $"Option 'EventStore.OperationTimeoutSeconds' must be between 1 and {MaxOperationTimeoutSeconds} seconds.");
        }

        // The reset threshold must be at least 1. With 1, a single append timeout is enough to
        // reset the client.
        if (options.ConsecutiveAppendTimeoutsBeforeReset < 1
            || options.ConsecutiveAppendTimeoutsBeforeReset > MaxConsecutiveAppendTimeoutsBeforeReset)
        {
            return ValidateOptionsResult.Fail(
                "Option 'EventStore.ConsecutiveAppendTimeoutsBeforeReset' must be between 1 and "
                + $"{MaxConsecutiveAppendTimeoutsBeforeReset}.");
        }

        return ValidateOptionsResult.Success;
    }

    private static bool UsesFactoryDefaultPassword(UserCredentials? credentials)
    {
        // The comparison is ordinal and case-sensitive, so "Changeit" is not rejected. The user
        // name is not checked at all.
        return credentials is not null
               && string.Equals(credentials.Password, FactoryDefaultPassword, StringComparison.Ordinal);
    }
}
