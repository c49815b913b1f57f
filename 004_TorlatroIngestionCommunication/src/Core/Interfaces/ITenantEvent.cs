namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using Torlatro.Ingestion.Shared.Common;

/// <summary>
///     Contract for events carrying a <see cref="TenantId" />.
/// </summary>
public interface ITenantEvent : IEvent
{
    /// <summary>
    ///     Tenant the implementing event belongs to.
    /// </summary>
    TenantId Tenant { get; }
}
