using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>Base for faults raised on the Engine round-trip.</summary>
public abstract class QlikEngineException : Exception
{
    protected QlikEngineException(string message) : base(message) { }
}

/// <summary>
/// A definite Engine answer: the JSON-RPC reply carried an <c>error</c> object, so the request reached
/// the engine and was answered.
/// </summary>
public sealed class QlikEngineRequestException : QlikEngineException
{
    public QlikEngineRequestException(string method, JToken error) : base($"Engine API error in {method}: {error}")
    {
        Method = method;
        Error = error?.ToString();
        // Only an integer code is kept. A missing or non-integer code gives null, so the
        // code-based failure checks return false.
        Code = error is JObject o && o["code"] is { Type: JTokenType.Integer }
            ? o["code"]!.Value<int>() : null;
    }

    public string Method { get; }
    public string? Error { get; }
    public int? Code { get; }
}
