using System.Net.WebSockets;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>Classifies Engine failures by their error code and exception kind.</summary>
internal static class QlikEngineFailure
{
    /// <summary>
    /// These codes are compared only against QlikEngineRequestException.Code. Access denied counts
    /// only for OpenDoc, while the memory codes apply to any method.
    /// </summary>
    private const int AccessDeniedCode = 5;
    private const int OutOfMemoryCode = 6;
    private const int MemoryLimitReachedCode = 19;

    /// <summary>True when opening the app was refused for lack of access.</summary>
    internal static bool IsAppAccessDenied(Exception exception) =>
        exception is QlikEngineRequestException { Method: "OpenDoc", Code: AccessDeniedCode };

    /// <summary>True when the engine ran out of memory or reached its memory limit.</summary>
    internal static bool IsAppOutOfMemory(Exception exception) =>
        exception is QlikEngineRequestException { Code: OutOfMemoryCode or MemoryLimitReachedCode };

    /// <summary>True for transport faults worth retrying; cancellations and engine answers are not.</summary>
    internal static bool IsTransient(Exception exception) => exception switch
    {
        OperationCanceledException => false,
        QlikEngineRequestException => false,
        QlikEngineTransportException => true,
        WebSocketException => true,
        IOException => true,
        TimeoutException => true,
        _ => false,
    };
}
