using System;
using EventStore.Client;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
/// Per-subscription overrides applied on top of the global EventStoreDB config.
/// Pass an instance to SubscribeToStream; every property
/// is opt-in via init-only setters and null/false leaves the global config as-is.
/// </summary>
public sealed class EventStoreSubscriptionOptions
{
    /// <summary>
    /// Credentials left null keep the global credentials; only a non-null value overrides them.
    /// </summary>
    public UserCredentials? Credentials { get; init; }
    public bool ResolveLinkTos { get; init; }
    public Action<EventStoreClientOperationOptions>? ConfigureOperation { get; init; }
}
