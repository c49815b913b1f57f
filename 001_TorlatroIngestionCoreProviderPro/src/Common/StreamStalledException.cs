namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     The peer stopped sending. For an outbound stream a deadline is the tenant's choice and
///     the right thing to surface; on a subscription it would mean reconnecting every quiet
///     five minutes, so the operation timeout is lifted and this signal takes its place when
///     an open connection goes silent. Thrown by the provider's read loop, which owns the
///     stream, so every caller's reconnect handler reads it unrewritten
/// </summary>
public sealed class StreamStalledException(TimeSpan stall)
    : IOException($"No data received for {stall.TotalSeconds:0.###} s; the peer stopped sending.");
