namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>Thrown when a scan cannot reach, authorize to, or read a usable schema from Milvus.</summary>
public class MilvusScanException(string message, Exception inner = null) : Exception(message, inner);

/// <summary>
/// An HTTP 4xx or non-transient 5xx from the Milvus REST API, already carrying a user-facing message that names the most likely
/// cause.
/// </summary>
public class MilvusApiException(string message, int httpStatus = 0) : MilvusScanException(message)
{
    /// <summary>
    /// 0 when the failure came without an HTTP status; MilvusEndpointMissingException always sets
    /// 404.
    /// </summary>
    public int HttpStatus { get; } = httpStatus;
}

/// <summary>
/// HTTP 404 on a path: the endpoint does not exist on this server version, which the caller treats as "feature absent" rather
/// than a failure. Deliberately NOT mapped onto "authentication failed".
/// </summary>
public sealed class MilvusEndpointMissingException(string path) : MilvusApiException($"{path}: HTTP 404 -- endpoint not available on this server version", 404);
