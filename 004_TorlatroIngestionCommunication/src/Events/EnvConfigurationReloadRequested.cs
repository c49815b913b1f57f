/*
 * Event record registered as env_configuration_reload_requested that carries only the time of the
 * request.
 */
using System;
using Torlatro.Ingestion.Communication.Core.Interfaces;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("env_configuration_reload_requested", true)]
public sealed record EnvConfigurationReloadRequested(DateTimeOffset RequestedAt) : IEvent;
