/*
 * Event class registered as health_report; because Timestamp is required, every object initializer
 * must set it.
 */
using System;
using Torlatro.Ingestion.Communication.Core.Interfaces;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("health_report", true)]
public sealed class HealthReportEvent : IEvent
{
    public required DateTime Timestamp { get; init; }
}
