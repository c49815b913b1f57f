using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>Type-checked member access on a <see cref="JToken" />; absence is null, never a cast fault</summary>
internal static class SafeJson
{
    /// <summary>The object when the token is one; null when it is absent or another token type</summary>
    internal static JObject? Obj(JToken? token) => token as JObject;

    /// <summary>The value as T when the token holds one that converts; null when it is absent, null or of another kind</summary>
    internal static T? Val<T>(this JToken? token) where T : struct
    {
        if (token is not JValue { Value: not null } value) return null;
        try { return value.Value<T>(); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }
}
