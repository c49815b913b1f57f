using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>Type-checked member access on a <see cref="JToken" />; absence is null, never a cast fault</summary>
internal static class SafeJson
{
    /// <summary>The object when the token is one; null when it is absent or another token type</summary>
    internal static JObject? Obj(JToken? token) => token as JObject;
}
